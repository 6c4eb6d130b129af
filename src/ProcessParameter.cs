using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Brimerel.Distribution.Helper
{
    /// <summary>
    /// Process description read from XML. Each internal setter keeps only the first non-empty value
    /// it receives, so when both a raw and a Formatted element are given, the first one in document
    /// order wins.
    /// </summary>
    [Serializable]
    public class ProcessParameter : WixBundleActionParameter
    {
        #region Fields

        /// <summary>
        /// Seconds to sleep after the process exits when the XML gives no WaitTime of 0 or more.
        /// </summary>
        private const int DefaultWaitTime = 3;

        private string m_Arguments;
        private string m_Executable;
        private bool? m_LogConsoleOutput;
        private ProcessStartInfo m_ProcessStartInfo;
        private int? m_WaitTime;
        private string m_WorkingDirectory;

        #endregion

        #region Properties

        #region Serialization

        // Arguments to pass to the process that will be started.
        //
        // Unformatted arguments may contain any combination of the following:
        // +) Value of Wix bundle environment variable.
        // +) Wix square bracket token.
        // +) Environment variable token.
        // +) Format placeholders: {0} quote, {1} working directory, {2} temp folder, {3} timestamp.
        [XmlElement(ElementName = "Arguments")]
        public string XmlArguments
        {
            get { return Arguments; }
            // Blank values are ignored, so an empty element never overwrites or clears the
            // arguments.
            set { if (!string.IsNullOrWhiteSpace(value)) { Arguments = ArgumentFormatter.Format(value); } }
        }

        // Path to the process to start.
        //
        // Unformatted executable path may contain any combination of the following:
        // +) Value of Wix bundle environment variable.
        // +) Wix square bracket token.
        // +) Environment variable token.
        // +) Format placeholders: {0} quote, {1} working directory, {2} temp folder, {3} timestamp.
        [XmlElement(ElementName = "Executable")]
        public string XmlExecutable
        {
            get { return Executable; }
            set
            {
                // An empty executable element is rejected outright; the exception aborts
                // deserialization.
                if (string.IsNullOrWhiteSpace(value)) { throw new ArgumentException("value"); }
                Executable = ArgumentFormatter.Format(value);
            }
        }

        // Arguments to pass to the process, used as given without formatting.
        [XmlElement(ElementName = "FormattedArguments")]
        public string XmlFormattedArguments
        {
            // Returns the raw field, which stays null when nothing was set, unlike the Arguments
            // getter that returns an empty string.
            get { return m_Arguments; }
            set { if (!string.IsNullOrWhiteSpace(value)) { Arguments = value; } }
        }

        // Path to the process to start.
        [XmlElement(ElementName = "FormattedExecutable")]
        public string XmlFormattedExecutable
        {
            get { return Executable; }
            set
            {
                if (string.IsNullOrWhiteSpace(value)) { throw new ArgumentException("value"); }
                Executable = value;
            }
        }
        
        // Path to the working directory where the process must be started.
        [XmlElement(ElementName = "FormattedWorkingDirectory")]
        public string XmlFormattedWorkingDirectory
        {
            get { return WorkingDirectory; }
            // Unlike the raw WorkingDirectory element, no formatting or expansion is applied here.
            set { WorkingDirectory = value; }
        }
        
        // Whether to log messages printed to standard output and standard error.
        [XmlElement(ElementName = "LogConsoleOutput")]
        public bool XmlLogConsoleOutput
        {
            get { return LogConsoleOutput; }
            set { LogConsoleOutput = value; }
        }
        
        // Number of seconds to wait after the process has exited.
        [XmlElement(ElementName = "WaitTime")]
        public int XmlWaitTime
        {
            get { return WaitTime; }
            set { WaitTime = value; }
        }
        
        // Path to the working directory where the process must be started.
        //
        // Unformatted working directory path may contain any combination of the following:
        // +) Value of a Wix bundle variable.
        // +) Wix square bracket token.
        // +) Environment variable token.
        // +) Format placeholders: {0} quote, {1} working directory, {2} temp folder, {3} timestamp.
        [XmlElement(ElementName = "WorkingDirectory")]
        public string XmlWorkingDirectory
        {
            get { return WorkingDirectory; }
            set { if (!string.IsNullOrWhiteSpace(value)) { WorkingDirectory = ArgumentFormatter.Format(value); } }
        }

        #endregion

        #region Serialization Internal

        [XmlIgnore]
        internal string Arguments
        {
            get { return m_Arguments ?? (m_Arguments = string.Empty); }
            set
            {
                Logger.Log(LogLevel.Info, "Setting arguments: {0}", value);

                // Write-once: a value is stored only while no value exists yet, and blank input
                // never clears a stored one.
                if (string.IsNullOrWhiteSpace(m_Arguments) && !string.IsNullOrWhiteSpace(value))
                {
                    m_Arguments = value;
                }

                Logger.Log(LogLevel.Info, "Arguments: {0}", m_Arguments);
            }
        }

        [XmlIgnore]
        internal string Executable
        {
            get { return m_Executable ?? (m_Executable = string.Empty); }
            set
            {
                Logger.Log(LogLevel.Info, "Setting executable: {0}", value);

                if (string.IsNullOrWhiteSpace(m_Executable) && !string.IsNullOrWhiteSpace(value))
                {
                    m_Executable = value;
                }

                Logger.Log(LogLevel.Info, "Executable: {0}", m_Executable);
            }
        }
        
        [XmlIgnore]
        internal ProcessStartInfo ProcessStartInfo
        {
            get
            {
                // Built once and cached, so later changes to the properties are not reflected.
                // The output streams are redirected only when ProcessRunner reads them, that is
                // with LogConsoleOutput; redirection requires UseShellExecute to be false.
                return m_ProcessStartInfo ?? (m_ProcessStartInfo = new ProcessStartInfo
                {
                    Arguments = Arguments,
                    CreateNoWindow = true,
                    ErrorDialog = false,
                    FileName = Executable,
                    RedirectStandardError = LogConsoleOutput,
                    RedirectStandardOutput = LogConsoleOutput,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    WorkingDirectory = WorkingDirectory
                });
            }
        }

        [XmlIgnore]
        internal bool LogConsoleOutput
        {
            // Absent or unset in the XML means false.
            get { return m_LogConsoleOutput.HasValue && m_LogConsoleOutput.Value; }
            private set
            {
                Logger.Log(LogLevel.Info, "Setting log console output: {0}", value);

                if (!m_LogConsoleOutput.HasValue)
                {
                    m_LogConsoleOutput = value;
                }

                Logger.Log(LogLevel.Info, "Log console output: {0}", m_LogConsoleOutput);
            }
        }

        [XmlIgnore]
        internal int WaitTime
        {
            // An unset wait time yields DefaultWaitTime (3 seconds).
            get { return m_WaitTime.GetValueOrDefault(DefaultWaitTime); }
            set
            {
                Logger.Log(LogLevel.Info, "Setting wait time: {0}", value);

                // Negative values are ignored and leave the 3-second default; 0 turns the wait off.
                if (!m_WaitTime.HasValue && 0 <= value)
                {
                    m_WaitTime = value;
                }

                Logger.Log(LogLevel.Info, "Wait time: {0}", m_WaitTime);
            }
        }
        
        [XmlIgnore]
        internal string WorkingDirectory
        {
            get
            {
                if (null != m_WorkingDirectory) { return m_WorkingDirectory; }

                // With no explicit directory, the folder of the executable is used, e.g. C:\Tools
                // for C:\Tools\a.exe. A bare file name yields an empty string, meaning the current
                // directory.
                return !string.IsNullOrWhiteSpace(Executable) && !string.IsNullOrWhiteSpace(Path.GetDirectoryName(Executable))
                    /* Use folder of the executable if available */? Path.GetDirectoryName(Executable)
                    /* Use current working path if none provided */: string.Empty;
            }
            private set
            {
                Logger.Log(LogLevel.Info, "Setting working directory: {0}", value);

                // Write-once, like Arguments: only the first non-blank value is stored.
                if (string.IsNullOrWhiteSpace(m_WorkingDirectory) && !string.IsNullOrWhiteSpace(value))
                {
                    m_WorkingDirectory = value;
                }

                Logger.Log(LogLevel.Info, "Working directory: {0}", m_WorkingDirectory);
            }
        }

        #endregion

        #endregion

        #region Methods

        internal bool HasExecutable()
        {
            return !string.IsNullOrWhiteSpace(Executable);
        }

        internal static ProcessParameter Deserialize(string xmlString)
        {
            // Escaping runs before the null check, so null input throws NullReferenceException
            // rather than ArgumentException. It also escapes characters in the markup itself, so
            // the input cannot carry attribute values in quotes or entities.
            xmlString = ArgumentFormatter.EscapeSpecialPathChars(xmlString);
            Logger.Log(LogLevel.Info, "Deserializing: {0}", xmlString);
            if (string.IsNullOrEmpty(xmlString)) { throw new ArgumentException("xmlString"); }

            var xmlSerializer = new XmlSerializer(typeof(ProcessParameter));
            XmlSerializerEvents.InjectEvents(xmlSerializer);

            var stringReader = new StringReader(xmlString);
            // DTDs are prohibited and no resolver is set, so the input cannot pull in external
            // entities.
            var xmlReader = XmlReader.Create(stringReader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
            var deserializedObject = xmlSerializer.Deserialize(xmlReader);
            
            // Yields null if the root element deserializes to another type.
            return deserializedObject as ProcessParameter;
        }

        #endregion
    }
}
