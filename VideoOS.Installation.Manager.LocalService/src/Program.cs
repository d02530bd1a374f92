using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Serialization;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.EventLog;

using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Core.Identity;
using VideoOS.Installation.Manager.Core.Oem;
using VideoOS.Installation.Manager.LocalService.Bootup;
using VideoOS.Installation.Manager.LocalService.HostedServices;
using VideoOS.Installation.Manager.LocalService.InfrastructureSetup;
using VideoOS.Installation.Manager.LocalService.PackageManagers;
using VideoOS.Installation.Manager.LocalService.Packages;
using VideoOS.Installation.Manager.LocalService.ProductManager;
using VideoOS.Installation.Manager.LocalService.SignalR;
using VideoOS.Installation.Manager.LocalServiceData.DataAccess;

namespace VideoOS.Installation.Manager.LocalService;

public class Program
{
    private const string BOOT_LOGGER_CATEGORY = "Bootup";

    private static readonly FileLoggerProvider _fileLoggerProvider;
    private static readonly ILoggerFactory _bootLoggerFactory;
    private static readonly ILogger _bootLogger;

    static Program()
    {
        _fileLoggerProvider = new FileLoggerProvider(
            Path.Combine(PathHelper.ProgramDataServer, "Logs"),
            "InstallationManager.LocalService",
            LogLevel.Trace);

        _bootLoggerFactory = LoggerFactory.Create(loggingBuilder =>
        {
            loggingBuilder.SetMinimumLevel(LogLevel.Trace);
            loggingBuilder.AddProvider(_fileLoggerProvider);
            if (OperatingSystem.IsWindows())
            {
                loggingBuilder.AddEventLog();
                loggingBuilder.AddFilter<EventLogLoggerProvider>(level => level >= LogLevel.Warning);
            }
        });

        _bootLogger = _bootLoggerFactory.CreateLogger(BOOT_LOGGER_CATEGORY);
        BootupDiagnostics.RegisterUnhandledExceptionHandler(_bootLogger);
    }

    public static async Task Main(string[] args)
    {
        _bootLogger.LogInformation("Entered into application main function. ProcessID: {processId}", Environment.ProcessId);
        _bootLogger.LogInformation("Version: {version}", Core.CommonUtils.ApplicationVersion.Get());

        var builderOptions = new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = (WindowsServiceHelpers.IsWindowsService())
                ? AppContext.BaseDirectory
                : default,
        };

        var serverPath = PathHelper.ProgramDataServer;
        var serverSettingsPath = Path.Combine(serverPath, "serversettings.json");

        if (!Directory.Exists(serverPath))
        {
            _bootLogger.LogInformation("Creating program data folder: {programData}", serverPath);
            Directory.CreateDirectory(serverPath);
        }

        var fallbackSettingsPath = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath ?? string.Empty) ?? string.Empty, "serversettings.json");

        _bootLogger.LogInformation("Ensuring server settings file: {serverSettings}", serverSettingsPath);
        ServerSettingsInitializer.EnsureSettingsFile(serverSettingsPath, fallbackSettingsPath);

        var builder = WebApplication.CreateBuilder(builderOptions);

        // Configure logging
        _bootLogger.LogInformation("Loading configuration from: {contentRoot}", AppContext.BaseDirectory);
        var configuration = new ConfigurationBuilder()
            .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
            .Build();
        builder.Logging.SetupLogging(_fileLoggerProvider, configuration);

        // Added to the web builder's configuration, where OptionsController reloads it after a change.
        builder.Configuration.AddJsonFile(serverSettingsPath, optional: false, reloadOnChange: true);
        var serverConfiguration = builder.Configuration;

        builder.Services.Configure<DatabaseOptions>(configuration.GetSection("DatabaseOptions"));
        builder.Services.Configure<AgentsOptions>(configuration.GetSection("AgentsOptions"));
        builder.Services.Configure<JwtOptions>(configuration.GetSection("JwtOptions"));
        builder.Services.Configure<ServerOptions>(serverConfiguration.GetSection("ServerOptions"));

        builder.Services.AddDbContextFactory<ServiceDataContext>((Action<DbContextOptionsBuilder>)null, ServiceLifetime.Singleton);
        builder.Services.AddHttpClient();
        var tokenService = new TokenService();
        builder.Services.AddSingleton<ITokenService>(tokenService);

        builder.Services.AddSingleton<ITaskList, TaskList>();
        builder.Services.AddSingleton<IInstallOperationProgressService, InstallOperationProgressService>();
        builder.Services.AddSingleton<IPackageReplacementTracker, PackageReplacementTracker>();
        builder.Services.AddSingleton<IPackageFolderManager, PackageFolderManager>();
        builder.Services.AddSingleton<IOnlinePackagesManager, OnlinePackagesManager>();
        builder.Services.AddSingleton<IDatabaseServiceSites, DatabaseServiceSites>();
        builder.Services.AddSingleton<IDatabaseServicePackages, DatabaseServicePackages>();
        builder.Services.AddSingleton<DataStore>();
        builder.Services.AddSingleton<IPackageUrlBuilder, PackageUrlBuilder>();
        builder.Services.AddSingleton<IProductsManager, ProductsManager>();

        builder.Services.AddSingleton(sp =>
        {
            var databaseOptions = new DatabaseOptions();
            databaseOptions.DatabaseLocation = "ims.db";

            DualBufferDatabase dbEngine = new DualBufferDatabase();
            dbEngine.Initialize(databaseOptions.DatabaseLocation);
            return dbEngine;
        });

        builder.Services.AddSingleton<SitesOfflineStatusService>();
        builder.Services.AddSingleton<IAgentDisconnectHandler>(sp => sp.GetRequiredService<SitesOfflineStatusService>());
        builder.Services.AddHostedService(sp => sp.GetRequiredService<SitesOfflineStatusService>());
        builder.Services.AddHostedService<PluginSeedingService>();
        builder.Services.AddHostedService<LocalPackagesService>();
        builder.Services.AddHostedService<OnlinePackagesService>();
        builder.Services.AddHostedService<SitesDataFlushService>();
        builder.Services.AddHostedService<ProductsMetadataFileWatcherService>();
        builder.Services.AddHostedService<EulaArchiveInitializerService>();

        builder.Services.AddBootup();

        // Add services to the container.
        builder.Services.AddSignalR(o =>
        {
            o.ClientTimeoutInterval = TimeSpan.FromSeconds(120);
            o.KeepAliveInterval = TimeSpan.FromSeconds(30);
            o.MaximumParallelInvocationsPerClient = 10;

            // CAUTION!: Use only during development!!!
            if (builder.Environment.IsDevelopment())
            {
                o.EnableDetailedErrors = true;
            }
        });

        builder.Services.AddEndpointsApiExplorer();
        builder.Services.AddResponseCompression(opts =>
        {
            opts.MimeTypes = Microsoft.AspNetCore.ResponseCompression.ResponseCompressionDefaults.MimeTypes
                .Concat(["application/octet-stream"]);
        });

        builder.Services.SetupAuthentication(configuration, tokenService);

        // Swagger is a tool that aids in generating documentation for web APIs,
        // making it easier for developers to explore and interact with the API's
        // endpoints. It simplifies API documentation and testing, providing a clear
        // overview of available endpoints and their request/response structures.
        if (builder.Environment.IsDevelopment())
        {
            builder.Services.SetupSwagger();
        }

        builder.WebHost.ConfigureKestrel((context, options) =>
        {
            options.SetupHttpsOptions(context, _bootLoggerFactory);
        });

        builder.Host.UseWindowsService();

        // The shared DTOs leave unset strings null (e.g. SecurityInfo.SiteCertificate before
        // registration), so non-nullable reference types must not make their fields required.
        builder.Services.AddControllers(options => options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true)
            // SignalRSwaggerGen 4.8.0 was built against an older Swashbuckle: its document filter type
            // does not load with Swashbuckle 10, so its assembly is kept out of the controller scan.
            .ConfigureApplicationPartManager(manager => manager.ApplicationParts.Remove(
                manager.ApplicationParts.FirstOrDefault(part => part.Name == "SignalRSwaggerGen")))
            .AddJsonOptions(options =>
            {
                options.JsonSerializerOptions.Converters.Add(new JsonStringEnumConverter());
                options.JsonSerializerOptions.ReferenceHandler =
                    System.Text.Json.Serialization.ReferenceHandler.IgnoreCycles;
            });

        _bootLogger.LogInformation("Build application host");
        var app = builder.Build();

        BootupDiagnostics.ReportFileLoggingFailures(_bootLogger);

        var lifetime = app.Services.GetRequiredService<Microsoft.Extensions.Hosting.IHostApplicationLifetime>();
        lifetime.ApplicationStarted.Register(() => BootupDiagnostics.ReportStartupDuration(_bootLogger));

        // Configure the HTTP request pipeline.
        if (builder.Environment.IsDevelopment())
        {
            app.UseDeveloperExceptionPage();
            app.UseSwagger();

            app.UseSwaggerUI(c =>
            {
                c.SwaggerEndpoint("/swagger/controllers/swagger.json", $"{OemManager.BrandName} {OemManager.ProductName} - Web API");
                c.SwaggerEndpoint("/swagger/hubs/swagger.json", $"{OemManager.BrandName} {OemManager.ProductName} - SignalR");

                c.RoutePrefix = string.Empty;
            });
        }

        app.UseCors(corsPolicyBuilder =>
        {
            corsPolicyBuilder
                .AllowAnyHeader()
                .AllowAnyMethod()
                .SetIsOriginAllowed(_ => true)
                .DisallowCredentials();
        });
        app.UseMiddleware<BootupGateMiddleware>();
        app.UseAuthentication();
        app.UseAuthorization();
        app.UseMiddleware<HttpRequestMiddleware>();

        app.MapControllers();
        app.MapHub<PackagesHub>("/packageshub");
        app.MapHub<OptionsHub>("/optionshub");
        app.MapHub<SitesHub>("/siteshub");
        app.MapHub<AgentsHub>("/agentshub");
        app.MapHub<ProductsHub>("/productshub");

        // Initialize database
        using (var scope = app.Services.CreateScope())
        {
            var factory = scope.ServiceProvider.GetRequiredService<IDbContextFactory<ServiceDataContext>>();
            var db = scope.ServiceProvider.GetRequiredService<DualBufferDatabase>();

            db.ApplyMigrations(factory);
        }

        _bootLogger.LogInformation("Run application host");
        await app.RunAsync();
    }
}
