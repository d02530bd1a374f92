/*
 * Recreates the EULA zip archive in the configured packages folder when it is absent, building it
 * from an RTF resource embedded in this assembly. The folder path is read once, when the service
 * is constructed. ExecuteAsync runs the restore a single time after startup, and any failure is
 * logged rather than rethrown.
 */
using System.Reflection;
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Core.CommonUtils;

namespace VideoOS.Installation.Manager.LocalService.HostedServices
{
    public class EulaArchiveInitializerService(ILogger<EulaArchiveInitializerService> logger, IOptionsMonitor<ServerOptions> serverOptions) : BackgroundService
    {
        private readonly string _packagesFolderPath = serverOptions.CurrentValue.PackagesLocalPath;

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Yielding first lets host startup continue before the synchronous file work runs.
            await Task.Yield();
            RestoreEulaArchiveIfMissing(_packagesFolderPath);
        }

        internal void RestoreEulaArchiveIfMissing(string packagesFolderPath)
        {
            try
            {
                if (!Directory.Exists(packagesFolderPath))
                {
                    Directory.CreateDirectory(packagesFolderPath);
                    logger.LogInformation("Created packages folder at: {path}", packagesFolderPath);
                }

                // An archive already at this path is never replaced, even if its content differs.
                var zipFilePath = Path.Combine(packagesFolderPath, EulaArchiveHelper.EulaZipFileName);

                if (File.Exists(zipFilePath))
                {
                    logger.LogDebug("EULA archive already present at {path}. No action taken.", zipFilePath);
                    return;
                }

                var eulaResource = GetEmbeddedEula();
                // The pattern fails for a null result, an empty entry name or a null stream, so
                // only a usable resource reaches the archive helper.
                if (eulaResource is not { Item1.Length: > 0, Item2: not null })
                {
                    logger.LogError("Embedded EULA resource not found in assembly. Skipping EULA archive restoration.");
                    return;
                }

                // The resource stream is disposed once the archive is written, including when
                // writing throws.
                using (eulaResource.Value.Item2)
                {
                    EulaArchiveHelper.CreateEulaArchive(zipFilePath, eulaResource.Value.Item1, eulaResource.Value.Item2);
                }

                logger.LogInformation("Restored EULA archive from embedded resource to: {path}", zipFilePath);
            }
            catch (Exception e)
            {
                logger.LogError(e, "Failed to restore EULA archive from embedded resource.");
            }
        }

        /// <summary>
        /// Takes the first manifest resource whose name ends with the EULA file name, ignoring
        /// case, and returns that full resource name with its stream. Returns null when no name
        /// matches or the stream cannot be opened.
        /// </summary>
        internal virtual (string entryName, Stream stream)? GetEmbeddedEula()
        {
            var assembly = Assembly.GetExecutingAssembly();
            var resourceName = assembly.GetManifestResourceNames()
                .FirstOrDefault(r => r.EndsWith("EULA_en-US.rtf", StringComparison.OrdinalIgnoreCase));

            if (string.IsNullOrEmpty(resourceName))
            {
                return null;
            }

            var stream = assembly.GetManifestResourceStream(resourceName);
            return stream is not null
                ? (resourceName, stream)
                : null;
        }
    }
}
