/*
 * Runs the launcher's work under a machine-wide named mutex, so only one instance at a time,
 * across all sessions, does it. Execute registers the embedded-assembly resolver and an
 * unhandled-exception logger, and logs the environment. LockAndExecute then tries the mutex every
 * 15 seconds and calls the supplied delegate once it holds it. Any exception becomes 1603, and the
 * final result is logged in decimal and hex.
 */
using System;
using System.Linq;
using System.Threading;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Brimerel.Distribution.Helper
{
    internal static class SingletonExecutor
    {
        #region Fields

        /// <summary>
        /// With 20 retries at 15 seconds each, the wait lasts up to 300 seconds before giving up.
        /// </summary>
        private const int RetryIntervalSeconds = 15;
        private const int MaxRetries = 20;
        /// <summary>
        /// The Global prefix makes the name visible in all terminal sessions, not just the current
        /// one.
        /// </summary>
        private const string MutexName = @"Global\139F8714-3474-4DB9-BBD1-BD096E3BACFC";
        
        #endregion

        #region Methods

        internal static int Execute(string[] args, Func<string[], int> executor)
        {
            // Stays 1603 if anything throws before the delegate returns.
            int result = (int) Error.InstallFailure;

            try
            {
                // Registered first, so that assemblies embedded as resources can be loaded by any
                // code that runs later, including the delegate.
                AppDomain.CurrentDomain.AssemblyResolve += AssemblyHelper.ResolveEmbeddedAssemblyEventHandler;
                AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;

                LogStatus(args);
                // A null delegate is checked only after logging; the exception is caught below and
                // 1603 is returned.
                if (null == executor) { throw new ArgumentException("executor"); }

                result = LockAndExecute(args, executor);

            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, "{0}", ex);
            }
            finally
            {
                Logger.Log(LogLevel.Info, "Exiting returning: {0} (0x{1})", result, result.ToString("x"));
            }

            return result;
        }

        private static int LockAndExecute(string[] args, Func<string[], int> executor)
        {
            bool hasMutex = false;
            // Passing false opens or creates the mutex without taking it; ownership comes only
            // from WaitOne.
            using (var mutex = new Mutex(false, MutexName))
            {
                try
                {
                    // Set level of access for all user sessions.
                    MutexAccessRule allowEveryone = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                        MutexRights.FullControl, AccessControlType.Allow);
                    MutexSecurity securitySettings = new MutexSecurity();
                    securitySettings.AddAccessRule(allowEveryone);
                    mutex.SetAccessControl(securitySettings);

                    try
                    {
                        // i runs from 0 to 20, giving 21 attempts with 20 sleeps between them. The
                        // log shows elapsed and maximum seconds, for example (45)(300) on the
                        // fourth attempt.
                        for (int i = 0; i <= MaxRetries; ++i)
                        {
                            Logger.Log(LogLevel.Info, "({0})({1}) Trying to acquire exclusive lock", i * RetryIntervalSeconds, MaxRetries * RetryIntervalSeconds);
                            // A timeout of 0 tests the mutex and returns at once instead of
                            // blocking.
                            if (mutex.WaitOne(0, false))
                            {
                                hasMutex = true;
                                break;
                            }
                            if (i == MaxRetries)
                            {
                                Logger.Log(LogLevel.Error, "Could not acquire exclusive lock");
                                // Returns 1603 after the last attempt fails, without calling the
                                // delegate; hasMutex stays false, so nothing is released.
                                return (int) Error.InstallFailure;
                            }

                            Thread.Sleep(TimeSpan.FromSeconds(RetryIntervalSeconds));
                        }
                    }
                    catch (AbandonedMutexException)
                    {
                        // An owner that exited without releasing leaves the mutex abandoned.
                        // WaitOne then gives ownership to this thread while throwing, so the mutex
                        // is treated as acquired.
                        hasMutex = true;
                    }

                    Logger.Log(LogLevel.Info, "Exclusive lock acquired, continuing");
                    return executor(args);
                }
                finally
                {
                    try
                    {
                        if (hasMutex)
                        {
                            Logger.Log(LogLevel.Info, "Releasing exclusive lock");
                            // Released only when owned, since ReleaseMutex from a non-owner
                            // throws. Errors are swallowed so they do not replace the delegate's
                            // result.
                            mutex.ReleaseMutex();
                        }
                    }
                    catch { }
                }
            }
        }

        private static void LogStatus(string[] args)
        {
            Logger.Log(LogLevel.Info, "{0,-30}: {1}", "Invoked from", ArgumentFormatter.WorkingDirectory);
            Logger.Log(LogLevel.Info, "{0,-30}: {1}", "Operating system", Environment.OSVersion.VersionString);
            Logger.Log(LogLevel.Info, "{0,-30}: {1}", "Is 64 bit operating system", Environment.Is64BitOperatingSystem);
            Logger.Log(LogLevel.Info, "{0,-30}: {1}", "Is 64 bit process", Environment.Is64BitProcess);
            Logger.Log(LogLevel.Info, "{0,-30}: {1}", "Computer name", Environment.MachineName);
            Logger.Log(LogLevel.Info, "{0,-30}: {1}", "CLR version", Environment.Version);
            Logger.Log(LogLevel.Info, "{0,-30}: {1}", "Working folder", Environment.CurrentDirectory);
            var time = DateTimeOffset.Now;
            var zone = TimeZoneInfo.Local;
            Logger.Log(LogLevel.Info, "{0,-30}: {1}", "Time zone", zone.DisplayName);
            Logger.Log(LogLevel.Info, "{0,-30}: {1}", "Time zone time name", zone.IsDaylightSavingTime(time) ? zone.DaylightName : zone.StandardName);
            Logger.Log(LogLevel.Info, "{0,-30}: {1}", "Is daylight saving time", zone.IsDaylightSavingTime(time));
            Logger.Log(LogLevel.Info, "{0,-30}: {1}", "Local date and time", time.ToString("O"));
            Logger.Log(LogLevel.Info, "{0,-30}: {1}", string.Empty, time.ToString("yyyy-MM-dd HH:mm:ss zzz"));
            Logger.Log(LogLevel.Info, "{0,-30}: {1}", "UTC date and time", time.UtcDateTime.ToString("O"));
            Logger.Log(LogLevel.Info, "{0,-30}: {1}", string.Empty, time.UtcDateTime.ToString("u"));
            // Arguments are joined with commas, or logged as None when there are none.
            Logger.Log(LogLevel.Info, "{0,-30}: {1}", "Arguments", args.Any() ? string.Join(", ", args) : "None");
        }

        private static void OnAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            try
            {
                // This only logs; the runtime still ends the process after this handler.
                Logger.Log(LogLevel.Error, "Unhandled exception: {0}", null == args ? "Unknown" : args.ExceptionObject);
            }
            catch (Exception) { }
        }

        #endregion
    }
}
