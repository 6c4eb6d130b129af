/*
 * Starts the process described by a ProcessParameter and waits for it to finish. Execute returns
 * 1639 when no executable is set, and returns 0 without starting anything when the current bundle
 * action is blocked. Otherwise it raises the begin event, starts the process from the cached
 * ProcessStartInfo, polls until it exits, optionally logs console output and sleeps WaitTime
 * seconds. It then returns the exit code, which a complete-event handler may replace. The handlers
 * are static fields shared by all calls.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace Brimerel.Distribution.Helper
{
    internal static class ProcessRunner
    {
        #region Fields

        /// <summary>
        /// Poll interval in milliseconds passed to WaitForExit.
        /// </summary>
        private const int Timeout = 1000;

        #endregion

        #region Properties

        /// <summary>
        /// Optional; set it before Execute. An exception from the handler is logged and ignored.
        /// </summary>
        internal static EventHandler<EventArgs> ProcessBeginEventHandler;
        /// <summary>
        /// A handler can change Result on the event arguments to alter the value Execute returns.
        /// </summary>
        internal static EventHandler<ResultEventArgs> ProcessCompleteEventHandler;

        #endregion

        #region Methods

        internal static int Execute(ProcessParameter parameter)
        {
            if (null == parameter) { throw new ArgumentNullException("parameter"); }
            if (!parameter.HasExecutable())
            {
                Logger.Log(LogLevel.Info, "No executable is defined");
                return (int) Error.InvalidCommandLine;
            }

            if (parameter.IsBlocked())
            {
                Logger.Log(LogLevel.Warning, "Operation is not permitted for WiX bundle action: {0}", parameter.WixBundleAction);
                // A blocked action counts as success, so the caller does not treat a skipped
                // launch as a failure.
                return (int) Error.Success;
            }
            else
            {
                Logger.Log(LogLevel.Info, "Operation is permitted for WiX bundle action: {0}", parameter.WixBundleAction);
            }

            using (var process = new System.Diagnostics.Process())
            {
                process.StartInfo = parameter.ProcessStartInfo;

                Logger.Log(LogLevel.Info, "Starting process: {0}", process.StartInfo.FileName);
                Logger.Log(LogLevel.Info, "Process arguments: {0}", process.StartInfo.Arguments);
                Logger.Log(LogLevel.Info, "Working directory: {0}", process.StartInfo.WorkingDirectory);

                RaiseProcessBeginEvent();
                // Start throws for a missing or unstartable file. The exception leaves Execute and
                // is caught by SingletonExecutor, which then returns 1603.
                process.Start();

                Logger.Log(LogLevel.Info, "Waiting for process to exit");
                do
                {
                    // Each pass waits at most one second, and the loop ends once HasExited is
                    // true.
                    process.WaitForExit(Timeout);

                    // Logging using StandardOutput and StandardError was implemented as a solution to prevent deadlock hanging.
                    // For more information, read http://msdn.microsoft.com/en-us/library/system.diagnostics.process.standardoutput.aspx
                    if (parameter.LogConsoleOutput)
                    {
                        try
                        {
                            // ReadToEnd blocks until the child closes the stream, which normally
                            // happens when it exits; stderr is read alongside, so that a child filling
                            // it cannot block the read of stdout.
                            var error = process.StandardError.ReadToEndAsync();
                            // ReadToEnd returns only when the stream closes, so the first pass
                            // normally reads everything. Later passes find both streams at the end
                            // and log empty text.
                            Logger.Log(LogLevel.Info, "stdout: {0} ", process.StandardOutput.EndOfStream ? string.Empty : process.StandardOutput.ReadToEnd());
                            Logger.Log(LogLevel.Info, "stderr: {0} ", error.Result);
                        }
                        catch (Exception ex)
                        {
                            Logger.Log(LogLevel.Error, "{0}", ex);
                        }
                    }
                }
                while (!process.HasExited);

                try // Race condition can cause exception when getting exit code of an exited process
                {
                    Logger.Log(LogLevel.Info, "Process exit code: {0}", process.ExitCode);
                }
                catch (Exception ex)
                {
                    Logger.Log(LogLevel.Error, "Failure: {0}", ex);
                }

                // A WaitTime of 0 skips the sleep.
                if (0 < parameter.WaitTime)
                {
                    Logger.Log(LogLevel.Info, "Waiting {0} seconds for processes to finish", parameter.WaitTime);
                    Thread.Sleep(TimeSpan.FromSeconds(parameter.WaitTime));
                }

                // After the loop HasExited is true, so the exit code is what normally goes to the
                // complete event.
                return RaiseProcessCompleteEvent(process.HasExited ? process.ExitCode : (int) Error.InstallPackageOpenFailed);
            }
        }

        private static void RaiseProcessBeginEvent()
        {
            try
            {
                if (null != ProcessBeginEventHandler)
                {
                    // The sender is always null.
                    ProcessBeginEventHandler(null, new EventArgs());
                }
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Error, "Event error: {0}", e);
            }
        }

        private static int RaiseProcessCompleteEvent(int result)
        {
            try
            {
                if (null != ProcessCompleteEventHandler)
                {
                    var eventArgs = new ResultEventArgs(result);
                    ProcessCompleteEventHandler(null, eventArgs);
                    // The handler's possibly changed Result replaces the exit code; if the handler
                    // throws, the original result is returned instead.
                    return eventArgs.Result;
                }
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Error, "Event error: {0}", e);
            }

            // Reached when there is no handler, or after a handler exception.
            return result;
        }

        #endregion
    }
}
