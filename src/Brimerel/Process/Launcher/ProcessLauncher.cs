/*
 * Entry point of the launcher. Main runs Execute under SingletonExecutor's machine-wide lock, and
 * Execute expects exactly one argument, the XML for a ProcessParameter, and returns
 * ProcessRunner's result as the exit code.
 */
using System;
using Brimerel.Distribution.Helper;

namespace Brimerel.Process.Launcher
{
    internal static class ProcessLauncher
    {
        private const int ExpectedNumberOfArguments = 1;

        #region Methods

        private static int Execute(string[] args)
        {
            // Any count other than one returns 1639 without reading the arguments.
            if (ExpectedNumberOfArguments != args.Length)
            {
                Logger.Log(LogLevel.Error, "Invalid number of arguments: expected {0} got {1}",
                    ExpectedNumberOfArguments, args.Length);
                return (int) Error.InvalidCommandLine;
            }

            var parameter = ProcessParameter.Deserialize(args[0]);
            return ProcessRunner.Execute(parameter);
        }

        [STAThread]
        public static int Main(string[] args)
        {
            // The int returned here becomes the process exit code.
            return SingletonExecutor.Execute(args, Execute);
        }

        #endregion
    }
}
