using System;
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace VideoOS.Installation.Manager.Core
{
    /// <summary>
    /// Startup timing and deferred failure reporting for the host, all written through the supplied
    /// logger.
    /// </summary>
    public static class BootupDiagnostics
    {
        // Windows service control manager default start timeout
        private static readonly TimeSpan ServiceControlManagerStartTimeout = TimeSpan.FromSeconds(30);
        // Host ready later than this is considered close to timing out
        private static readonly TimeSpan SlowStartWarningThreshold = TimeSpan.FromSeconds(20);

        // Catches exceptions that escape host startup and are only logged after the
        // process begins to terminate (e.g. errors raised by background service tasks).
        public static void RegisterUnhandledExceptionHandler(ILogger logger)
        {
            // The handler captures the logger, so that logger must stay usable until process exit.
            // ExceptionObject is not always an Exception, in which case the as-cast passes null.
            AppDomain.CurrentDomain.UnhandledException += (_, unhandledException) =>
                logger.LogCritical(unhandledException.ExceptionObject as Exception,
                    "Unhandled exception. Process is terminating: {isTerminating}",
                    unhandledException.IsTerminating);
        }

        // File logging failures are swallowed (to be log-and-continue) but remembered,
        // so the first failure can be reported once normal logging is available.
        public static void ReportFileLoggingFailures(ILogger logger)
        {
            // Only the first failure is attached; the count covers every swallowed write since
            // startup.
            if (FileLoggerProvider.FirstWriteFailure is { } failure)
            {
                logger.LogError(failure,
                    "Log file writing failed {failureCount} time(s). Log folder: {logFolder}",
                    FileLoggerProvider.WriteFailureCount,
                    FileLoggerProvider.LogFolder);
            }
        }

        // Reports how long process startup took and warns when it is close to the
        // service control manager start timeout (Windows service only).
        public static void ReportStartupDuration(ILogger logger)
        {
            // Measured from the OS process start, so time spent before Main (runtime load, JIT) is
            // included. Example: started at 10:00:00.000 UTC, ready at 10:00:21.500 gives 21500
            // ms, above the 20 s threshold.
            var startupDuration = DateTime.UtcNow - Process.GetCurrentProcess().StartTime.ToUniversalTime();
            logger.LogInformation("Host ready in {elapsed:N0} ms", startupDuration.TotalMilliseconds);

            // The warning fires between 20 s and the 30 s limit and also beyond it.
            if (startupDuration > SlowStartWarningThreshold)
                logger.LogWarning("Host took {elapsed:N0} ms to start - close to the {timeout:N0} ms service control manager start timeout",
                    startupDuration.TotalMilliseconds,
                    ServiceControlManagerStartTimeout.TotalMilliseconds);
        }
    }
}
