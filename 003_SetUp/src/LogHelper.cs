using System;
using System.IO;

namespace SetUp
{
    public static class LogHelper
    {
        public static string LogFile => Path.Combine(Path.GetTempPath(), ConstDefine.ExeName + "_setup.log");

        /// <summary>
        /// Appends a timestamped line to the log file; a failure to write is ignored.
        /// </summary>
        public static void WriteLog(string text)
        {
            try
            {
                File.AppendAllText(LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + text + Environment.NewLine);
            }
            catch
            {
            }
        }
    }
}
