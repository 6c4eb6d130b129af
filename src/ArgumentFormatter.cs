/*
 * Expands placeholders in configuration strings taken from XML. Format fills {0} to {3} with a
 * double quote, the folder of the running assembly, the temp folder and a millisecond timestamp.
 * When a percent sign remains after that, it expands %NAME% environment variables.
 * EscapeSpecialPathChars replaces ampersands and both kinds of quote with XML entities before
 * ProcessParameter parses its input.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace Brimerel.Distribution.Helper
{
    internal static class ArgumentFormatter
    {
        #region Fields

        private const string QuoteChar = "\"";
        private const string EnvironmentVariableChar = "%";

        #endregion

        #region Properties

        internal static string TempFolder
        {
            get
            {
                var tempPath = Path.GetTempPath();
                // A trailing backslash is added when missing, so {2} can be joined straight to a
                // file name: C:\Temp becomes C:\Temp\.
                return tempPath + (tempPath.EndsWith("\\") ? string.Empty : "\\");
            }
        }

        /// <summary>
        /// Seventeen digits, from year down to milliseconds, so two calls a millisecond apart give
        /// different values.
        /// </summary>
        internal static string Timestamp { get { return DateTime.Now.ToString("yyyyMMddHHmmssfff"); } }

        internal static string WorkingDirectory
        {
            get
            {
                var assemblyLocation = Assembly.GetExecutingAssembly().Location;
                var normalPath = Path.GetFullPath(assemblyLocation);
                var folder = Path.GetDirectoryName(normalPath);
                return folder + (folder.EndsWith("\\") ? string.Empty : "\\");
            }
        }

        #endregion

        #region Methods

        internal static string EscapeSpecialPathChars(string argument)
        {
            // The ampersand is replaced first; doing it after the quotes would turn each new
            // &quot; into &amp;quot;.
            argument = argument.Replace("&", "&amp;");
            argument = argument.Replace("\"", "&quot;");
            argument = argument.Replace("'", "&apos;");
            return argument;
        }

        internal static string Format(string argument)
        {
            Logger.Log(LogLevel.Info, "Formatting: {0}", argument);

            // Null, empty and whitespace input is returned unchanged and never reaches
            // string.Format.
            if (string.IsNullOrWhiteSpace(argument)) { return argument; }

            // Literal braces in the argument must be doubled, and an index above 3 is not allowed;
            // either mistake makes string.Format throw FormatException. Example:
            // {0}{1}setup.exe{0} becomes the quoted path of setup.exe beside this assembly.
            var result = string.Format(CultureInfo.InvariantCulture, argument,
                QuoteChar, WorkingDirectory, TempFolder, Timestamp);

            if (result.Contains(EnvironmentVariableChar))
            {
                Logger.Log(LogLevel.Info, "Expanding environment variables");
                // Expansion runs after formatting, so text inserted by the placeholders is
                // expanded too; unknown variable names are left as written.
                result = Environment.ExpandEnvironmentVariables(result);
            }

            Logger.Log(LogLevel.Info, "Formatted: {0}", result);
            return result;
        }

        #endregion
    }
}
