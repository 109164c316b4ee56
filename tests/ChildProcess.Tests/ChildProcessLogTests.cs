/*
 * Tests ChildProcessLog end to end. It points APPDATA at a fresh temporary folder, logs one line
 * and a progress series, and flushes. It then reads the single log file back to check the message,
 * the pid tag and which progress milestones were written.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ChildProcess.Models;
using Xunit;

namespace ChildProcess.Tests
{
    public class ChildProcessLogTests
    {
        [Fact]
        public void WritesThroughLog4netAndLogsEachProgressMilestoneOnce()
        {
            string appData = Path.Combine(Path.GetTempPath(), "cplog_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(appData);
            // This must come before the first log call, since the test expects the log file to
            // land under this folder.
            Environment.SetEnvironmentVariable("APPDATA", appData);

            ChildProcessLog.Info("Test", "hello log");
            int milestone = -1;
            // Only the crossing of each quarter is logged: 0 logs 0, 25 logs 25, 74.9 logs 50, 99
            // logs 75 and the first 100 logs 100. 10, 24.9, 30, 60 and the second 100 log nothing.
            foreach (double p in new[] { 0, 10, 24.9, 25, 30, 74.9, 60, 99, 100, 100 })
                ChildProcessLog.TryLogProgress("Test", p, ref milestone);
            // Flushing first puts the written lines on disk before the file is read.
            ChildProcessLog.Flush();

            // Single also asserts that exactly one log file was created.
            string log = Directory.GetFiles(appData, "*childprocess_*.log", SearchOption.AllDirectories)
                .Select(File.ReadAllText).Single();
            Assert.Contains("Test - hello log", log);
            Assert.Matches(@"\[pid:\d+\]", log);
            var steps = Regex.Matches(log, @"progress: (\d+)%").Cast<Match>().Select(m => m.Groups[1].Value);
            Assert.Equal(new[] { "0", "25", "50", "75", "100" }, steps);
            Assert.Equal(100, milestone);
        }
    }
}
