/*
 * Appends timestamped lines to one log file per run, created lazily in the temp folder and named
 * after the executing assembly and the time of first use. Log formats the message and WriteLine
 * prefixes the local time with its offset, then flushes after each line. Every step swallows its
 * own exceptions, so a logging failure never reaches a caller.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace Brimerel.Distribution.Helper
{
    internal static class Logger
    {
        #region Fields

        /// <summary>
        /// The time part has 17 digits, down to milliseconds, so two runs rarely share a file.
        /// </summary>
        private const string LogFileNameFormat = "{0}_{1:yyyyMMddHHmmssfff}.log";
        private const string LogFormat = "[{0}] {1}";
        private const string TimestampFormat = "[yyyy-MM-ddTHH:mm:ss.fffzzz] ";

        /// <summary>
        /// Shared by all callers and never closed here. It is null until the first write and stays
        /// null if opening fails, in which case each later access tries again and lines are dropped
        /// meanwhile.
        /// </summary>
        private static StreamWriter s_Writer;

        #endregion

        #region Properties

        private static StreamWriter Writer
        {
            get
            {
                try
                {
                    if (null == s_Writer)
                    {
                        var assemblyLocation = Assembly.GetExecutingAssembly().Location;
                        var normalPath = Path.GetFullPath(assemblyLocation);
                        var assemblyName = Path.GetFileNameWithoutExtension(normalPath);
                        var startTime = DateTimeOffset.Now;
                        var logFileName = string.Format(CultureInfo.InvariantCulture, LogFileNameFormat, assemblyName, startTime);
                        var logsFolder = Path.GetTempPath();
                        var logsFile = Path.Combine(logsFolder, logFileName);

                        // Passing true appends to a file of that name if it already exists.
                        s_Writer = new StreamWriter(logsFile, true);
                    }
                }
                catch { }

                return s_Writer;
            }
        }

        #endregion

        #region Methods

        internal static void Log(LogLevel level, string message)
        {
            try
            {
                // For example, LogLevel.Warning with message x gives [WARNING] x.
                WriteLine(string.Format(CultureInfo.InvariantCulture, LogFormat, level.ToString().ToUpperInvariant(), message));
            }
            catch { }
        }

        internal static void Log(LogLevel level, string format, params object[] values)
        {
            try
            {
                // A bad format string, or too few values for its placeholders, throws
                // FormatException; the catch means that message is lost.
                Log(level, string.Format(CultureInfo.InvariantCulture, format, values));
            }
            catch { }
        }

        private static void WriteLine(string text)
        {
            try
            {
                // Empty text writes nothing, not even the timestamp.
                if (null == Writer || string.IsNullOrEmpty(text)) { return; }

                Writer.Write(DateTimeOffset.Now.ToString(TimestampFormat));
                Writer.WriteLine(text);
                // Flushing each line keeps the file complete even if the process ends without
                // closing the writer.
                Writer.Flush();
            }
            catch { }
        }

        #endregion
    }
}
