/*
 * Reads the file size, rolling and minimum level settings from configuration, loads them into the
 * file logger provider, and registers that provider with the logging builder.
 */
using VideoOS.Installation.Manager.Core;

namespace VideoOS.Installation.Manager.LocalService.InfrastructureSetup
{
    internal static class FileLoggerExtensions
    {
        public static void SetupLogging(this ILoggingBuilder loggingBuilder, FileLoggerProvider fileLoggerProvider, IConfigurationRoot config)
        {
            var maxFileSize = config.GetValue<string>("Logging:FileSettings:MaxFileSize");
            var rolling = config.GetValue<string>("Logging:FileSettings:Rolling");

            //Logging level must be retrieved this way because initially 
            //this value is set in the json configuration file
            var minimumLogLevelAsString = config.GetValue<string>("Logging:LogLevel:Default") ?? LogLevel.Information.ToString();
            // Parsing ignores case, so "debug" gives Debug. An unrecognised name throws and stops
            // logging setup.
            var minimumLoggingLevel = Enum.Parse<LogLevel>(minimumLogLevelAsString, true);

            fileLoggerProvider.LoadSettings(minimumLoggingLevel, maxFileSize, rolling);

            loggingBuilder.AddProvider(fileLoggerProvider);
        }
    }
}
