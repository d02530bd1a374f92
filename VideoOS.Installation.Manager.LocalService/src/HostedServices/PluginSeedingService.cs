/*
 * Copies the newest bundled version of each plugin shipped beside the executable into the Plugins
 * folder under the packages path, then prunes older cached versions of that plugin. ExecuteAsync
 * runs once. The instance method resolves both roots, and the static overload walks each plugin-id
 * folder, picks a version folder, copies its files, and then either counts the seed and cleans up
 * superseded versions or removes the empty result. Failures are caught per plugin, logged and
 * skipped, so one bad plugin does not stop the rest.
 */
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Core.CommonUtils;

namespace VideoOS.Installation.Manager.LocalService.HostedServices
{
    public class PluginSeedingService(
        ILogger<PluginSeedingService> logger,
        IOptionsMonitor<ServerOptions> serverOptions) : BackgroundService
    {
        private const string BUNDLED_PLUGINS_FOLDER_NAME = "BundledPlugins";
        private const string PLUGINS_FOLDER_NAME = "Plugins";

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // After yielding, a shutdown that was already requested skips seeding entirely.
            await Task.Yield();
            if (stoppingToken.IsCancellationRequested)
            {
                return;
            }

            try
            {
                SeedBundledPlugins();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to seed bundled wizard plugins into the local plugin cache.");
            }
        }

        private void SeedBundledPlugins()
        {
            var packagesLocalPath = serverOptions.CurrentValue.PackagesLocalPath;
            if (string.IsNullOrWhiteSpace(packagesLocalPath))
            {
                logger.LogWarning("PackagesLocalPath is not configured. Skipping bundled plugin seeding.");
                return;
            }

            var pluginsRoot = Path.Combine(packagesLocalPath, PLUGINS_FOLDER_NAME);
            // This runs before the bundled-folder check, so the cache root is handled even when
            // nothing is bundled.
            WindowsSecurityHelper.EnsureDirectoryReadableByUsers(pluginsRoot, logger);

            var bundledRoot = Path.Combine(AppContext.BaseDirectory, BUNDLED_PLUGINS_FOLDER_NAME);
            if (!Directory.Exists(bundledRoot))
            {
                logger.LogInformation("No bundled plugins folder found at {path}. Nothing to seed.", bundledRoot);
                return;
            }

            var seededCount = SeedBundledPlugins(bundledRoot, pluginsRoot, logger);
            logger.LogInformation("Bundled plugin seeding completed. {count} plugin(s) processed.", seededCount);
        }

        /// <summary>
        /// Returns the number of plugins that received at least one payload file. Plugins that were
        /// skipped, failed or had no payload are not counted.
        /// </summary>
        internal static int SeedBundledPlugins(string bundledPluginsRoot, string pluginsRoot, ILogger logger)
        {
            var seededCount = 0;

            foreach (var pluginIdDir in Directory.EnumerateDirectories(bundledPluginsRoot))
            {
                var pluginId = Path.GetFileName(pluginIdDir);

                string? latestVersionDir;
                try
                {
                    latestVersionDir = SelectLatestVersionFolder(pluginIdDir);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Failed to enumerate bundled plugin versions under {pluginIdDir}. Skipping this plugin.", pluginIdDir);
                    continue;
                }

                if (latestVersionDir is null)
                {
                    continue;
                }

                var version = Path.GetFileName(latestVersionDir);
                var destinationFolder = Path.Combine(pluginsRoot, pluginId, version);

                var filesCopied = 0;
                try
                {
                    // This also creates the plugin-id folder, which is why the empty-payload path
                    // later tries to remove it.
                    Directory.CreateDirectory(destinationFolder);
                    foreach (var sourcePath in Directory.EnumerateFiles(latestVersionDir))
                    {
                        var fileName = Path.GetFileName(sourcePath);
                        var destinationPath = Path.Combine(destinationFolder, fileName);
                        // Overwriting means each run replaces same-named files in the destination
                        // with the bundled copies.
                        File.Copy(sourcePath, destinationPath, overwrite: true);
                        // Integrity files are copied but not counted. A version folder holding
                        // only integrity files is therefore treated as having no payload.
                        if (!fileName.EndsWith(".integrity.xml", StringComparison.OrdinalIgnoreCase))
                        {
                            filesCopied++;
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Failed to seed bundled plugin {pluginId} version {version} into {destination}.", pluginId, version, destinationFolder);
                    continue;
                }

                if (filesCopied == 0)
                {
                    logger.LogWarning(
                        "Bundled plugin {pluginId} version {version} at {source} contained no plugin payload files. Skipping cache pruning to preserve any existing cached version.",
                        pluginId, version, latestVersionDir);
                    // Deleting the new destination also removes any integrity files just copied
                    // into it. Other cached versions stay untouched because pruning is skipped.
                    TryRemoveUnusableDestination(destinationFolder, logger);
                    TryRemoveEmptyPluginIdFolder(Path.Combine(pluginsRoot, pluginId), logger);
                    continue;
                }

                seededCount++;
                logger.LogInformation("Seeded bundled plugin {pluginId} version {version} into {destination}.", pluginId, version, destinationFolder);

                // Pruning only happens when the folder name parses as a version. For a name such
                // as "beta", old versions are left in place.
                if (Version.TryParse(version, out var currentVersion))
                {
                    // The predicate accepts only siblings whose names parse as versions strictly
                    // lower than the seeded one. For example, with 2.0 seeded it accepts 1.5 but
                    // not 2.1 or "beta".
                    PluginVersionCleanupHelper.CleanupSupersededVersions(
                        Path.Combine(pluginsRoot, pluginId),
                        version,
                        message => logger.LogInformation("Plugin cache cleanup: {cleanupDetail}", message),
                        message => logger.LogWarning("Plugin cache cleanup: {cleanupDetail}", message),
                        siblingName => Version.TryParse(siblingName, out var siblingVersion) && siblingVersion < currentVersion);
                }
            }

            return seededCount;
        }

        /// <summary>
        /// Folders whose names parse as versions sort first, then by version descending, then by
        /// name using ordinal descending order. For example, "1.2", "1.10" and "beta" yield "1.10".
        /// With only "alpha" and "beta", it yields "beta". An empty plugin folder yields null.
        /// </summary>
        private static string? SelectLatestVersionFolder(string pluginIdDir)
        {
            return Directory.EnumerateDirectories(pluginIdDir)
                .Select(dir =>
                {
                    var name = Path.GetFileName(dir);
                    return (Dir: dir, Name: name, Version: Version.TryParse(name, out var v) ? v : null);
                })
                .OrderByDescending(x => x.Version is not null)
                .ThenByDescending(x => x.Version)
                .ThenByDescending(x => x.Name, StringComparer.Ordinal)
                .Select(x => x.Dir)
                .FirstOrDefault();
        }

        private static void TryRemoveUnusableDestination(string destinationFolder, ILogger logger)
        {
            try
            {
                if (Directory.Exists(destinationFolder))
                {
                    Directory.Delete(destinationFolder, recursive: true);
                }
            }
            catch (Exception cleanupEx)
            {
                logger.LogWarning(
                    "Failed to remove unusable destination folder '{folder}' after skipped seed. Error: {message}",
                    destinationFolder, cleanupEx.Message);
            }
        }

        /// <summary>
        /// The folder is deleted only when it is empty, so cached versions from earlier runs are
        /// preserved.
        /// </summary>
        private static void TryRemoveEmptyPluginIdFolder(string pluginIdFolder, ILogger logger)
        {
            try
            {
                if (Directory.Exists(pluginIdFolder) && !Directory.EnumerateFileSystemEntries(pluginIdFolder).Any())
                {
                    Directory.Delete(pluginIdFolder);
                }
            }
            catch (Exception cleanupEx)
            {
                logger.LogWarning(
                    "Failed to remove empty plugin folder '{folder}'. Error: {message}",
                    pluginIdFolder, cleanupEx.Message);
            }
        }
    }
}
