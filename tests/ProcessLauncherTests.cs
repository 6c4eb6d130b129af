/*
 * Runs the launcher end to end with real /bin/sh scripts. Each test builds ProcessParameter XML,
 * passes it to the private static Execute through a delegate bound once by reflection, and checks
 * the exit code, the files the script wrote, or the shared log file. xUnit creates a new instance
 * for each test, so every test gets its own temp folder as the working directory, and Dispose
 * deletes it. Tests that set the static ProcessRunner handlers clear them in a finally block, so
 * later tests see no handlers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Brimerel.Distribution.Helper;
using Xunit;

namespace Brimerel.Process.Launcher.Tests
{
    /// <summary>
    /// Drives the launcher's own Execute, the executor that Main hands to SingletonExecutor, with
    /// real XML that runs /bin/sh. All tests stand in one class, so they never run in parallel over
    /// the static Logger and ProcessRunner handlers.
    /// </summary>
    public class ProcessLauncherTests : IDisposable
    {
        #region Fields

        /// <summary>
        /// Bound once in the static constructor and shared by all tests; it takes the command-line
        /// arguments and returns the exit code Execute chose.
        /// </summary>
        private static readonly Func<string[], int> s_Execute;
        private readonly string m_Folder;

        #endregion

        #region Constructors

        static ProcessLauncherTests()
        {
            // Registered as SingletonExecutor does, since BootstrapperCore is not beside the tests.
            AppDomain.CurrentDomain.AssemblyResolve += AssemblyHelper.ResolveEmbeddedAssemblyEventHandler;
            // GetMethod with NonPublic and Static finds the private Execute; CreateDelegate throws
            // if its signature is not string[] to int.
            s_Execute = (Func<string[], int>) Delegate.CreateDelegate(typeof(Func<string[], int>),
                typeof(ProcessLauncher).GetMethod("Execute", BindingFlags.NonPublic | BindingFlags.Static));
        }

        public ProcessLauncherTests()
        {
            // The GUID in "N" format is 32 hex digits with no hyphens, so no two tests share a
            // folder.
            m_Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(m_Folder);
        }

        public void Dispose()
        {
            // Recursive, so it also removes files the scripts wrote, such as ran.txt.
            Directory.Delete(m_Folder, true);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// The script is wrapped in double quotes so sh receives it as the single -c argument. The
        /// extra elements come before the default WaitTime of 1, so under first-value-wins a
        /// caller's WaitTime 0 takes precedence over it.
        /// </summary>
        private int Run(string script, string elements = "")
        {
            return s_Execute(new[] { "<ProcessParameter><Executable>/bin/sh</Executable><Arguments>-c \"" + script + "\"</Arguments>"
                + "<WorkingDirectory>" + m_Folder + "</WorkingDirectory>" + elements + "<WaitTime>1</WaitTime></ProcessParameter>" });
        }

        private static string LogFile()
        {
            // Reads Logger's private s_Writer; the casts require it to write to a FileStream,
            // whose Name gives the log path.
            var writer = (StreamWriter) typeof(Logger).GetField("s_Writer", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            return ((FileStream) writer.BaseStream).Name;
        }

        private static string ReadLog()
        {
            // FileShare.ReadWrite lets the file open while Logger still holds it open for writing.
            using (var stream = new FileStream(LogFile(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        #endregion

        #region Launching

        [Fact]
        public void RunsTheProgramInItsWorkingDirectoryAndReturnsItsExitCode()
        {
            Assert.Equal(7, Run("pwd > ran.txt; exit 7"));
            // Trim drops the newline pwd writes after the path.
            Assert.Equal(m_Folder, File.ReadAllText(Path.Combine(m_Folder, "ran.txt")).Trim());
        }

        [Fact]
        public void FormatsRawValuesAndTakesFormattedValuesAsGiven()
        {
            // Set before deserializing so %LAUNCHER_TEST% in the raw Arguments expands to
            // "expanded".
            Environment.SetEnvironmentVariable("LAUNCHER_TEST", "expanded");
            var parameter = ProcessParameter.Deserialize("<ProcessParameter><Executable>{1}tool</Executable>"
                + "<Arguments>{0}{2}%LAUNCHER_TEST%'&{3}</Arguments>"
                + "<FormattedWorkingDirectory>{1}%LAUNCHER_TEST%</FormattedWorkingDirectory></ProcessParameter>");

            Assert.Equal(ArgumentFormatter.WorkingDirectory + "tool", parameter.Executable);
            // {0} becomes a double quote, {2} the temp folder, the variable expands, '& stays as
            // given, and {3} becomes 17 digits.
            Assert.Matches("^\"" + Regex.Escape(ArgumentFormatter.TempFolder) + "expanded'&[0-9]{17}$", parameter.Arguments);
            // The Formatted form keeps the placeholders and %...% untouched.
            Assert.Equal("{1}%LAUNCHER_TEST%", parameter.WorkingDirectory);
        }

        [Fact]
        public void BlockedBundleActionStartsNothingAndSucceeds()
        {
            // The script would exit 7, but Uninstall is in the blocking list, so Execute returns 0
            // and ran.txt is never created.
            Assert.Equal(0, Run("touch ran.txt; exit 7", "<BundleAction>Uninstall</BundleAction>"
                + "<BlockingBundleActions><BundleAction>Repair</BundleAction><BundleAction>Uninstall</BundleAction></BlockingBundleActions>"));
            Assert.False(File.Exists(Path.Combine(m_Folder, "ran.txt")));
        }

        [Fact]
        public void WrongArgumentCountOrNoExecutableIsAnInvalidCommandLine()
        {
            // Zero arguments, two arguments, or XML with no Executable all return 1639.
            Assert.Equal(1639, s_Execute(new string[0]));
            Assert.Equal(1639, s_Execute(new[] { "<ProcessParameter/>", "<ProcessParameter/>" }));
            Assert.Equal(1639, s_Execute(new[] { "<ProcessParameter><Arguments>x</Arguments></ProcessParameter>" }));
        }

        [Fact]
        public void SingletonExecutorReturnsInstallFailureWhenTheExecutorIsMissing()
        {
            Assert.Equal(1603, SingletonExecutor.Execute(new string[0], null));
        }

        [Fact]
        public void LogsTheChildOutputToOneFileInTheTempFolder()
        {
            Assert.Equal(0, Run("echo out-marker; echo err-marker >&2", "<LogConsoleOutput>true</LogConsoleOutput>"));

            // GetTempPath ends with a separator, so one is appended to the directory name before
            // comparing.
            Assert.Equal(Path.GetFullPath(Path.GetTempPath()), Path.GetDirectoryName(LogFile()) + Path.DirectorySeparatorChar);
            Assert.Matches("^ProcessLauncher_[0-9]{17}\\.log$", Path.GetFileName(LogFile()));
            var log = ReadLog();
            Assert.Contains("[INFO] stdout: out-marker", log);
            Assert.Contains("[INFO] stderr: err-marker", log);

            // More on stderr than its pipe holds while stdout is being read must not hang.
            var run = Task.Run(() => Run("echo out; head -c 300000 /dev/zero | tr '\\0' x >&2; exit 6", "<LogConsoleOutput>true</LogConsoleOutput>"));
            // The 60-second bound turns a hang into a failed assertion instead of a stuck test
            // run.
            Assert.True(run.Wait(TimeSpan.FromSeconds(60)));
            Assert.Equal(6, run.Result);
        }

        [Fact]
        public void ResolvesBootstrapperCoreFromTheExeResources()
        {
            // Only the assembly name and version are given, and sender is null.
            var assembly = AssemblyHelper.ResolveEmbeddedAssemblyEventHandler(null, new ResolveEventArgs("BootstrapperCore, Version=3.0.0.0"));

            Assert.Equal("BootstrapperCore", assembly.GetName().Name);
            // No BootstrapperCore.dll sits beside the launcher, so the resolved assembly must have
            // come from the embedded resources.
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(typeof(ProcessLauncher).Assembly.Location), "BootstrapperCore.dll")));
        }

        [Fact]
        public void CompleteHandlerReplacesTheResultUnlessItThrows()
        {
            var begun = 0;
            ProcessRunner.ProcessBeginEventHandler = (sender, args) => ++begun;
            try
            {
                ProcessRunner.ProcessCompleteEventHandler = (sender, args) => args.Result = 42;
                // The script exits 5; the complete handler overwrites the result with 42.
                Assert.Equal(42, Run("exit 5"));

                ProcessRunner.ProcessCompleteEventHandler = (sender, args) => { args.Result = 42; throw new InvalidOperationException(); };
                // The handler sets 42 and then throws, yet the script's 5 is returned, so the
                // assignment is discarded.
                Assert.Equal(5, Run("exit 5"));
                // One begin call per run: two runs give 2.
                Assert.Equal(2, begun);
            }
            finally
            {
                ProcessRunner.ProcessBeginEventHandler = null;
                ProcessRunner.ProcessCompleteEventHandler = null;
            }
        }

        #endregion

        #region Rules

        [Fact]
        public void FirstNonBlankValueWinsAndTheExecutableFolderIsTheDefaultWorkingDirectory()
        {
            // The blank Arguments is skipped in favour of FormattedArguments, and
            // FormattedExecutable comes first, so it beats Executable.
            var parameter = ProcessParameter.Deserialize("<ProcessParameter><Arguments> </Arguments><FormattedArguments>first</FormattedArguments>"
                + "<FormattedExecutable>/bin/sh</FormattedExecutable><Executable>/bin/false</Executable></ProcessParameter>");

            Assert.Equal("first", parameter.Arguments);
            Assert.Equal("/bin/sh", parameter.Executable);
            // With no working directory given, the folder of /bin/sh is used.
            Assert.Equal("/bin", parameter.WorkingDirectory);
        }

        [Theory]
        [InlineData("<ProcessParameter><Executable></Executable></ProcessParameter>")]
        [InlineData("<ProcessParameter><Executable>/bin/sh</Other></ProcessParameter>")]
        [InlineData("<ProcessParameter><Executable>/bin/sh</Executable><BundleAction>Bogus</BundleAction></ProcessParameter>")]
        public void BadXmlThrows(string xml)
        {
            // An empty Executable, a mismatched closing tag and an unknown BundleAction all
            // surface as InvalidOperationException rather than as an exit code.
            Assert.Throws<InvalidOperationException>(() => s_Execute(new[] { xml }));
        }

        [Fact]
        public void AllowedBundleActionRunsAndUnknownXmlIsSkipped()
        {
            // Install is not blocked, so the script runs and its exit code 3 comes back; the
            // unknown element is only logged.
            Assert.Equal(3, Run("exit 3", "<BundleAction>Install</BundleAction><Unknown>x</Unknown>"
                + "<BlockingBundleActions><BundleAction>Uninstall</BundleAction></BlockingBundleActions>"));
            Assert.Contains("Unknown element", ReadLog());
        }

        [Fact]
        public void ZeroWaitTimeSkipsTheSleep()
        {
            var watch = Stopwatch.StartNew();
            Assert.Equal(0, Run("exit 0", "<WaitTime>0</WaitTime>"));
            // With WaitTime 0 winning over the default 1, the run finishes in under 3 seconds.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(3));
        }

        [Fact]
        public void LargeOutputWithoutLogConsoleOutputDoesNotHang()
        {
            // Here the 300000 bytes go to stdout with LogConsoleOutput off, and the output must
            // still be drained.
            var run = Task.Run(() => Run("head -c 300000 /dev/zero | tr '\\0' x; exit 6"));
            Assert.True(run.Wait(TimeSpan.FromSeconds(60)));
            Assert.Equal(6, run.Result);
        }

        #endregion
    }
}
