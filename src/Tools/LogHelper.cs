/*
 * Appends timestamped lines to a log file for the current day in a log folder beside the program.
 * A static lock serializes writes within the process. Every exception from writing is swallowed,
 * so a failing disk never reaches the caller.
 */
using System;
using System.IO;

namespace AlsaLix.Tools
{
    /// <summary>
    /// 日志, 每天一个文件, 写在程序目录的 log 文件夹
    /// </summary>
    internal static class LogHelper
    {
        private static readonly object Lock = new object();

        public static void Info(string message) => Write("INFO", message);

        public static void Error(string message) => Write("ERROR", message);

        /// <summary>
        /// The exception is concatenated through its ToString, so its type, message and stack trace
        /// go on the lines after the message.
        /// </summary>
        public static void Error(string message, Exception ex) => Write("ERROR", message + Environment.NewLine + ex);

        private static void Write(string level, string message)
        {
            try
            {
                lock (Lock)
                {
                    var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log");
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(Path.Combine(dir, DateTime.Now.ToString("yyyy-MM-dd") + ".log"),
                        $"{DateTime.Now:HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
                }
            }
            catch
            {
            }
        }
    }
}
