/*
 * Console demo of ProcessLauncher. The shared instance starts ChildProcess.exe with a one-file
 * JSON list and a callback. It then sends three progress strings 100 ms apart and stops the child.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using SolnenexTools.ProcessChild;

namespace Examples
{
    /// <summary>
    /// A host copying one file: it shows the progress window, reports progress, then stops it.
    /// </summary>
    static class LauncherExample
    {
        /// <summary>
        /// A static field keeps the callback delegate reachable while the child may still report.
        /// </summary>
        static readonly FilePasteDelegate OnChildMessage = msg =>
            Console.WriteLine("host: child said " + Marshal.PtrToStringAnsi(msg));

        public static void Run()
        {
            // The child executable is expected beside this program, in its base directory.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ChildProcess.exe");
            var launcher = ProcessLauncher.ShareInstance();
            Console.WriteLine("host: StartProcess");
            launcher.StartProcess(exe, "{\"urls\":[{\"relativePath\":\"DCIM/holiday.mp4\",\"isfolder\":false}]}", OnChildMessage);
            // Each value is sent as a plain string, in this order.
            foreach (var progress in new[] { "0.25", "0.5", "1001" })
            {
                Console.WriteLine("host: SendMessage " + progress);
                launcher.SendMessage(progress);
                Thread.Sleep(100);
            }
            Console.WriteLine("host: StopProcess");
            launcher.StopProcess();
        }
    }
}
