/*
 * Defines the exit codes the launcher returns, which reuse Windows Installer numeric error values,
 * and the severity levels written to the log.
 */
namespace Brimerel.Distribution.Helper
{
    internal enum Error
    {
        // Standard error codes.
        // http://msdn.microsoft.com/en-us/library/aa372835%28vs.85%29.aspx
        Success                     = 0,
        NotEnoughDiskSpace          = 1307,
        CouldNotCreateDirectory     = 1317,
        UserExit                    = 1602,
        InstallFailure              = 1603,
        UnknownProduct              = 1605,
        InstallSourceAbsent         = 1612,
        /// <summary>
        /// Members are listed out of numeric order; the values, not the order, are what callers
        /// receive.
        /// </summary>
        BadConfiguration            = 1610,
        ProductUninstalled          = 1614,
        InstallAlreadyRunning       = 1618,
        InstallPackageOpenFailed    = 1619,
        InstallPackageRejected      = 1625,
        InstallPlatformUnsupported  = 1633,
        InvalidCommandLine          = 1639,
        RebootInitiated             = 1641,
        RebootRequired              = 3010,
    }

    /// <summary>
    /// The level name is written upper-cased into each log line, for example [INFO].
    /// </summary>
    internal enum LogLevel
    {
        Error,
        Info,
        Warning
    }
}
