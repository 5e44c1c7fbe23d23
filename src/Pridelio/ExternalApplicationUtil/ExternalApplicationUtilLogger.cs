using System;
using System.IO;

namespace Pridelio.ExternalApplicationUtil
{
    internal static class ExternalApplicationUtilLogger
    {
        private static readonly object logLock = new object();

        private static readonly string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExternalApplicationUtil.log");

        /// <summary>
        /// Appends one timestamped line. Socket callbacks call this from pool threads, so writes
        /// take a lock.
        /// </summary>
        public static void WriteLog(string message)
        {
            lock (logLock)
            {
                File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + message + Environment.NewLine);
            }
        }
    }
}
