using System;
using System.IO;

namespace Logging
{
    /// <summary>
    /// Appends one line an entry (time, level, source, message) to IncidentLog.log in the temp
    /// folder. Entries come from several threads, so writes are serialised.
    /// </summary>
    public static class IncidentLog
    {
        private static readonly object mLock = new object();

        public static void AddError(object source, string format, params object[] args)
        {
            Add("ERROR", source, format, args);
        }

        public static void AddInfo(object source, string format, params object[] args)
        {
            Add("INFO", source, format, args);
        }

        public static void AddVerbose(object source, string format, params object[] args)
        {
            Add("VERBOSE", source, format, args);
        }

        public static void AddException(object source, Exception ex)
        {
            Add("EXCEPTION", source, ex.ToString(), null);
        }

        private static void Add(string level, object source, string format, object[] args)
        {
            // Messages built by interpolation can hold braces, so they are formatted only when
            // arguments are given.
            string message = args != null && args.Length > 0 ? string.Format(format, args) : format;
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff}\t{1}\t{2}\t{3}", DateTime.Now, level, source, message);
            lock (mLock)
            {
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "IncidentLog.log"), line + Environment.NewLine);
            }
        }
    }
}
