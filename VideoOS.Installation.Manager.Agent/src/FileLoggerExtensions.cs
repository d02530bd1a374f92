using VideoOS.Installation.Manager.Core;

namespace VideoOS.Installation.Manager.Agent;

internal static class FileLoggerExtensions
{
    /// <summary>
    /// Applies the Logging:FileSettings of the configuration and the given level to the file
    /// provider built before the host, and adds it to the host's loggers.
    /// </summary>
    public static void AttachFileLogger(this IHost host, FileLoggerProvider fileLoggerProvider, IConfigurationRoot config, LogLevel logLevel)
    {
        var maxFileSize = config.GetValue<string>("Logging:FileSettings:MaxFileSize");
        var rolling = config.GetValue<string>("Logging:FileSettings:Rolling");

        fileLoggerProvider.LoadSettings(logLevel, maxFileSize, rolling);

        host.Services.GetRequiredService<ILoggerFactory>().AddProvider(fileLoggerProvider);
    }
}
