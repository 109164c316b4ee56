/*
 * Drives the shared ProcessLauncher with an executable path that does not exist and judges its
 * behaviour from what it writes to the console. Run swaps Console.Out for a StringWriter around
 * the action and restores it in finally, so an action that throws cannot leave later tests writing
 * into the capture.
 */
using System;
using System.IO;
using SolnenexTools.ProcessChild;
using Xunit;

namespace SolnenexTools.Tests
{
    public class ProcessLauncherTests
    {
        static string Run(Action<ProcessLauncher> act)
        {
            var original = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                act(ProcessLauncher.ShareInstance());
            }
            finally
            {
                Console.SetOut(original);
            }
            return output.ToString();
        }

        [Theory]
        [InlineData("{\"urls\":[{\"relativePath\":\"Music\",\"isfolder\":true}]}", "files")]
        [InlineData("{\"urls\":[{\"relativePath\":\"DCIM/a.JPG\"}]}", "image")]
        [InlineData("{\"urls\":[{\"relativePath\":\"docs/report.PDF/\"}]}", "pdf")]
        [InlineData("{\"fileMimeType\":\"video/mp4\"}", "video")]
        [InlineData("{\"iconType\":\"Folder\",\"fileName\":\"a.mp3\"}", "files")]
        [InlineData("not json", "default")]
        public void ReportsTheIconTypeOfTheInfoJson(string infoJson, string iconType)
        {
            // The icon type is logged even though the exe is missing. A folder entry gives files,
            // extensions match regardless of case and of a trailing slash, and unparsable input
            // gives default.
            string log = Run(l => l.StartProcess("/no/such/ChildProcess.exe", infoJson, null));
            Assert.Contains("iconType=" + iconType + Environment.NewLine, log);
        }

        [Fact]
        public void MissingExeStartsNoChildAndDropsLaterMessages()
        {
            bool called = false;
            string log = Run(l =>
            {
                l.StartProcess("/no/such/ChildProcess.exe", "{}", _ => called = true);
                l.SendMessage("0.5");
                l.SendMessage("1001");
                l.StopProcess();
            });
            Assert.Contains("exe missing", log);
            Assert.Contains("Start ChildProcess failed", log);
            Assert.DoesNotContain("Start ChildProcess ok", log);
            // No SendLoop line appears, so messages sent after a failed start are dropped rather
            // than sent.
            Assert.DoesNotContain("SendLoop", log);
            Assert.False(called);
        }
    }
}
