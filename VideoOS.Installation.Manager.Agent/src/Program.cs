/*
 * Starts the agent as a hosted service. Main makes sure the agent's program-data folder and its
 * serversettings.json exist, copying the file from beside the executable the first time. It then
 * builds a generic host from two JSON configurations, registers the certificate provider, package
 * queue, server client and the background ServiceConnectionWorker, and attaches the file logger
 * once the host is built. Until then, and for failures the host never sees, a static boot logger
 * records progress to the same file provider and, on Windows, errors to the event log. The host
 * only runs when the server hostname is configured.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.EventLog;
using VideoOS.Installation.Manager.Agent.ServerServiceClient;
using VideoOS.Installation.Manager.Core;

namespace VideoOS.Installation.Manager.Agent
{
    public class Program
    {
        private const string BOOT_LOGGER_CATEGORY = "Bootup";

        /// <summary>
        /// Static initializers run in textual order, so this provider must be declared before
        /// _bootLogger: LoggerFactory.Create calls its lambda at once, and a provider declared
        /// later would still be null when AddProvider runs.
        /// </summary>
        private static readonly FileLoggerProvider _fileLoggerProvider = new FileLoggerProvider(
            Path.Combine(PathHelper.ProgramDataAgent, "Logs"),
            "InstallationManager.Agent",
            LogLevel.Trace);

        private static readonly ILogger _bootLogger =
            LoggerFactory.Create((loggingBuilder) =>
            {
                loggingBuilder
                    .SetMinimumLevel(LogLevel.Trace)
                    .AddProvider(_fileLoggerProvider);
                // The event log sink is added only on Windows and is filtered to Error and
                // Critical, while the file provider receives everything from Trace up.
                if (OperatingSystem.IsWindows())
                {
                    loggingBuilder
                        .AddEventLog()
                        .AddFilter<EventLogLoggerProvider>((level) => level >= LogLevel.Error);
                }
            })
            .CreateLogger(BOOT_LOGGER_CATEGORY);

        /// <summary>
        /// The static constructor runs after the field initializers, so the unhandled-exception
        /// handler is registered with a boot logger that already exists.
        /// </summary>
        static Program()
        {
            BootupDiagnostics.RegisterUnhandledExceptionHandler(_bootLogger);
        }

        public static void Main(string[] args)
        {
            _bootLogger.LogInformation("Entered into application main function. ProcessID: {processId}", Environment.ProcessId);
            _bootLogger.LogInformation("Version: {version}", Core.CommonUtils.ApplicationVersion.Get());

            var programData = PathHelper.ProgramDataAgent;
            var serverSettingsPath = Path.Combine(programData, "serversettings.json");

            if (!Directory.Exists(programData))
            {
                _bootLogger.LogInformation("Creating program data folder: {programData}", programData);
                Directory.CreateDirectory(programData);
            }

            if (!File.Exists(serverSettingsPath))
            {
                // Environment.ProcessPath and GetDirectoryName may both yield null. Either case
                // falls back to an empty string, which leaves a bare file name relative to the
                // current directory.
                var serverSettingsAgent = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath ?? "") ?? "", "serversettings.json");
                File.Copy(serverSettingsAgent, serverSettingsPath);
            }

            _bootLogger.LogInformation("Create application builder");
            var builder = Host.CreateApplicationBuilder(args);
            var isDebug = builder.Environment.IsDevelopment();

            var serverSettingsConfig = new ConfigurationBuilder()
                .AddJsonFile(serverSettingsPath, optional: false, reloadOnChange: true)
                .Build();

            // The development host environment selects appsettings.Development.json; any other
            // environment uses appsettings.json.
            var appSetting = new ConfigurationBuilder()
                .AddJsonFile(isDebug ? "appsettings.Development.json" : "appsettings.json", optional: false, reloadOnChange: true)
                .Build();

            // A missing LogLevel key yields default(LogLevel), which is Trace (0), so an absent
            // setting logs everything.
            var logLevel = appSetting.GetValue<LogLevel>("LogLevel");
            _bootLogger.LogInformation("Log level: {logLevel}", logLevel);

            builder.Services.AddSingleton<IClientCertificateProvider, ClientCertificateProvider>();
            builder.Services.Configure<ClientCertificateProviderOptions>(opt =>
            {
                opt.AgentHostName = NetworkHelper.MachineName;
            });

            builder.Services.AddSingleton<IPackageExecutionQueue, PackageExecutionQueue>();
            // ServerSettings binds to the reload-enabled serversettings.json configuration, not to
            // the host's own configuration sources.
            builder.Services.Configure<ServerSettings>(serverSettingsConfig.GetSection(ServerSettings.SECTION_NAME));
            builder.Services.AddSingleton<IServerServiceClient, ServerServiceClient.ServerServiceClient>();
            builder.Services.Configure<PackagesSettings>(appSetting.GetSection(PackagesSettings.SECTION_NAME));

            // A missing or empty Packages:LocalPath skips folder creation.
            var localPackagesPath = appSetting.GetValue<string>("Packages:LocalPath");
            if (!string.IsNullOrEmpty(localPackagesPath) && !Directory.Exists(localPackagesPath))
            {
                _bootLogger.LogInformation("Creating packages folder: {path}", localPackagesPath);
                Directory.CreateDirectory(localPackagesPath);
            }

            builder.Services.AddWindowsService(options =>
            {
                options.ServiceName = "XProtect Update Manager Agent Service";
            });
            builder.Services.AddHostedService<ServiceConnectionWorker>();

            _bootLogger.LogInformation("Build application host");
            var host = builder.Build();

            _bootLogger.LogInformation("Add file logger after building the host");
            // The file logger instance is the one the boot logger already writes to, so boot and
            // host messages share one provider.
            host.AttachFileLogger(_fileLoggerProvider, appSetting, logLevel);
            BootupDiagnostics.ReportFileLoggingFailures(_bootLogger);

            var lifetime = host.Services.GetRequiredService<IHostApplicationLifetime>();
            // The callback runs once the host reports it has started, so the reported duration
            // covers building and starting the host.
            lifetime.ApplicationStarted.Register(() =>
            {
                BootupDiagnostics.ReportStartupDuration(_bootLogger);
            });

            var serverHostname = serverSettingsConfig.GetValue<string>("ServerOptions:Hostname");
            // Returning here ends Main without running the host, so the worker never starts and
            // the process exits after logging a critical message.
            if (string.IsNullOrEmpty(serverHostname))
            {
                _bootLogger.LogCritical("Server hostname is not configured in {path}", serverSettingsPath);
                return;
            }

            _bootLogger.LogInformation("Run application host");
            var trustedKey = serverSettingsConfig.GetValue<string>("ServerOptions:TrustedKey");
            if (!string.IsNullOrEmpty(trustedKey))
            {
                _bootLogger.LogInformation("Agent Service is configured to use self signed certificate!");
            }

            host.Run();
        }
    }
}
