using System.IO;
using Microsoft.Extensions.Logging;
using VideoOS.Installation.Manager.Core.Common;

namespace VideoOS.Installation.Manager.Client.Plugins;

/// <summary>
/// Client-side update of cached wizard plugins.
/// </summary>
/// <remarks>
/// <para>
/// While the wizard is running, the client only refreshes plugin folders that already exist locally. It does not
/// create new cached plugin folders merely because a plugin is advertised by the server. If the client truly has no
/// cached version of a plugin, the existing wizard logic is expected to remain reachable and behave as before when
/// the plugin is missing.
/// </para>
/// <para>
/// When the client has a cached version of a plugin and the server advertises a newer version, the server plugin
/// source is responsible for performing the download.
/// </para>
/// </remarks>
internal static class PluginCacheUpdater
{
    private enum UpdateResult
    {
        NotCached,
        NotChanged,
        Skipped,
        Updated
    }

    internal enum UpdateDecision
    {
        NoCachedVersion,
        InvalidServerVersion,
        UpToDate,
        UpdateRequired
    }

    internal static async Task UpdateAsync(
        IEnumerable<ProductInfoDTO>? products,
        IPluginSource pluginSource,
        string pluginsRoot,
        ILogger logger,
        CancellationToken cancellationToken = default)
    {
        if (products == null)
        {
            // The refresh did not complete from the client's perspective, so there is no
            // authoritative advertised-plugin set to compare against: pruning here could delete
            // folders the server still advertises. Leave the cache untouched; the next refresh
            // will retry both the update and the prune.
            logger.LogDebug("Product refresh failed or was unavailable. Skipping cached-plugin update and prune.");
            return;
        }

        if (string.IsNullOrWhiteSpace(pluginsRoot) || !Directory.Exists(pluginsRoot))
        {
            logger.LogDebug("Client plugins cache folder not found at '{path}'. Nothing to update.", pluginsRoot);
            return;
        }

        if (pluginSource is not ServerPluginSource serverSource)
        {
            logger.LogDebug("Plugin source is not a ServerPluginSource. Cached plugins cannot be updated.");
            return;
        }

        // Descriptors are deduplicated by plugin ID and version, so several products sharing one
        // plugin trigger only one update check.
        var descriptors = products
            .Select(product => product.WizardPlugin)
            .Where(descriptor => descriptor is not null)
            .Cast<WizardPluginDescriptor>()
            .DistinctBy(descriptor => (descriptor.PluginId, descriptor.Version))
            .ToList();

        var updatedCount = 0;
        var skippedCount = 0;

        foreach (var descriptor in descriptors)
        {
            // Cancellation is checked between plugins, and the filter below lets it escape the
            // per-plugin catch so the whole pass stops.
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                var result = await TryUpdateAsync(
                    serverSource,
                    descriptor,
                    pluginsRoot,
                    logger,
                    cancellationToken);

                updatedCount += result == UpdateResult.Updated ? 1 : 0;
                skippedCount += result == UpdateResult.Skipped ? 1 : 0;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogError(ex, "Failed to update cached plugin '{pluginId}'.", descriptor.PluginId);
                // Any other failure counts as skipped so one broken plugin does not stop the rest
                // or the prune.
                skippedCount++;
            }
        }

        // Garbage-collect cached plugins that the server no longer advertises (plugin uninstalled or
        // retired). Without this, an obsolete plugin's assembly would keep loading forever as long as
        // a stale cached folder remained. The set of advertised folder names is recomputed from the
        // same descriptors used for the update pass; the prune is best-effort.
        var advertisedFolderNames = descriptors
            .Select(PluginPathResolver.GetFolderName)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (advertisedFolderNames.Count == 0)
        {
            // An empty advertised set means "the server advertises no client plugins", so every
            // plugin folder under the per-user cache is now an orphan and will be removed.
            logger.LogInformation("Server advertised no wizard plugins; every plugin folder under the per-user cache will be treated as orphaned.");
        }

        // The prune still runs when updates failed or were cancelled halfway is not possible,
        // since cancellation throws before this point.
        var prunedCount = PruneOrphanedPluginFolders(pluginsRoot, advertisedFolderNames, logger);

        logger.LogInformation(
            "Client-side plugin cache update completed. {updatedCount} plugin(s) updated, {skippedCount} skipped, {prunedCount} orphan folder(s) pruned.",
            updatedCount,
            skippedCount,
            prunedCount);
    }

    /// <summary>
    /// Deletes plugin folders under the per-user cache root that are no longer advertised by the server.
    /// An empty or whitespace root is a no-op; per-folder errors are logged and swallowed so a single locked
    /// file does not stall this pass.
    /// </summary>
    internal static int PruneOrphanedPluginFolders(
        string? pluginsRoot,
        IReadOnlySet<string> advertisedFolderNames,
        ILogger logger)
    {
        if (string.IsNullOrWhiteSpace(pluginsRoot) || !Directory.Exists(pluginsRoot))
        {
            return 0;
        }

        var deleted = 0;

        foreach (var pluginFolder in Directory.EnumerateDirectories(pluginsRoot))
        {
            var folderName = Path.GetFileName(pluginFolder);
            // Folders whose names are advertised are kept even if their cached versions are old.
            if (string.IsNullOrEmpty(folderName) || advertisedFolderNames.Contains(folderName))
            {
                continue;
            }

            // Shape check before we treat the folder as ours: a plugin folder always contains at least
            // one version-named subfolder. A folder without one is almost certainly user content that
            // landed in the cache by accident (a junction, a stray download, file structure), and
            // pruning it would be irreversible.
            if (!LooksLikePluginCacheFolder(pluginFolder))
            {
                logger.LogDebug(
                    "Skipping non-plugin-shaped folder '{path}' during orphan prune (no version-shaped subfolder).",
                    pluginFolder);
                continue;
            }

            try
            {
                // Recursive delete removes every cached version of the plugin at once.
                Directory.Delete(pluginFolder, recursive: true);
                deleted++;
                logger.LogInformation(
                    "Pruned orphaned plugin cache folder '{path}' (no longer advertised by the server).",
                    pluginFolder);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                logger.LogWarning(ex,
                    "Failed to prune orphaned plugin cache folder '{path}'. It will be retried on the next refresh.",
                    pluginFolder);
            }
        }

        return deleted;
    }

    /// <summary>
    /// Returns <see langword="true"/> when the folder looks like one the client wizard plugin manager
    /// would have created, i.e. contains at least one subfolder whose name parses as a <see cref="Version"/>.
    /// Used to avoid pruning unrelated user data that happens to live under the per-user plugin cache root.
    /// </summary>
    private static bool LooksLikePluginCacheFolder(string pluginFolder)
    {
        try
        {
            foreach (var candidate in Directory.EnumerateDirectories(pluginFolder))
            {
                // For example "1.2.0" parses and marks the folder as a plugin folder, while
                // "latest" does not.
                if (Version.TryParse(Path.GetFileName(candidate), out _))
                {
                    return true;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Treat an unreadable folder as not ours.
        }

        return false;
    }

    private static async Task<UpdateResult> TryUpdateAsync(
        ServerPluginSource serverSource,
        WizardPluginDescriptor descriptor,
        string pluginsRoot,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        var pluginId = descriptor.PluginId;
        if (string.IsNullOrWhiteSpace(pluginId))
        {
            logger.LogDebug("Wizard plugin descriptor has no plugin ID. Skipping update.");
            return UpdateResult.Skipped;
        }

        // The folder is keyed by plugin ID only; descriptors without an ID were already skipped
        // above, unlike the prune pass, which falls back to the assembly name.
        var pluginFolder = Path.Combine(pluginsRoot, pluginId);
        if (!Directory.Exists(pluginFolder))
        {
            // Do not create new cached plugin folders while the wizard is running. If the plugin is truly missing,
            // the existing wizard/plugin loading path should remain unchanged and reachable.
            return UpdateResult.NotCached;
        }

        // Subfolder names are the cached versions; non-version names are ignored when comparing.
        var decision = GetUpdateDecision(
            Directory.EnumerateDirectories(pluginFolder).Select(Path.GetFileName),
            descriptor.Version,
            out var cachedVersion);

        switch (decision)
        {
            case UpdateDecision.NoCachedVersion:
                logger.LogDebug("Plugin '{pluginId}' has no parsable cached version. Skipping update.", pluginId);
                return UpdateResult.Skipped;

            case UpdateDecision.InvalidServerVersion:
                logger.LogWarning(
                    "Plugin '{pluginId}' server version '{version}' is not parsable. Skipping update.",
                    pluginId,
                    descriptor.Version);
                return UpdateResult.Skipped;

            case UpdateDecision.UpToDate:
                logger.LogDebug(
                    "Plugin '{pluginId}' cached version '{cachedVersion}' is up-to-date (server version '{serverVersion}').",
                    pluginId,
                    cachedVersion,
                    descriptor.Version);
                return UpdateResult.NotChanged;

            default:
                logger.LogInformation(
                    "Updating plugin '{pluginId}' from cached version '{oldVersion}' to server version '{newVersion}'.",
                    pluginId,
                    cachedVersion,
                    descriptor.Version);

                // The server source performs the download; a null path means it failed and the old
                // cached version stays in place.
                var updatedAssemblyPath = await serverSource.EnsureAssemblyAsync(
                    descriptor,
                    cancellationToken);

                if (updatedAssemblyPath == null)
                {
                    logger.LogWarning(
                        "Failed to download updated plugin '{pluginId}' version '{version}'.",
                        pluginId,
                        descriptor.Version);
                    return UpdateResult.Skipped;
                }

                logger.LogInformation(
                    "Successfully updated plugin '{pluginId}' to version '{version}'.",
                    pluginId,
                    descriptor.Version);

                return UpdateResult.Updated;
        }
    }

    /// <summary>
    /// Determines whether a plugin needs an update based on cached versions and advertised server version.
    /// </summary>
    /// <param name="cachedVersions">Version folder names currently present on the client.</param>
    /// <param name="serverVersion">Version advertised by the server.</param>
    /// <param name="highestCachedVersion">The highest parsable cached version folder name, if one exists.</param>
    /// <returns>The update decision.</returns>
    internal static UpdateDecision GetUpdateDecision(
        IEnumerable<string> cachedVersions,
        string? serverVersion,
        out string? highestCachedVersion)
    {
        var parsedCachedVersions = cachedVersions
            .Select(version => new
            {
                FolderName = version,
                Version = TryParseVersion(version)
            })
            .Where(version => version.Version != null)
            .OrderByDescending(version => version.Version!);

        // Versions are compared numerically, so with folders "1.9" and "1.10" the highest is
        // "1.10", not the text order.
        var highestCached = parsedCachedVersions.FirstOrDefault();
        highestCachedVersion = highestCached?.FolderName;

        if (highestCached?.Version == null)
        {
            return UpdateDecision.NoCachedVersion;
        }

        var parsedServerVersion = TryParseVersion(serverVersion);
        if (parsedServerVersion == null)
        {
            return UpdateDecision.InvalidServerVersion;
        }

        // Only a strictly newer server version updates: server 2.0 over cached 2.0 or 3.0 is up to
        // date, so a server rollback never downgrades.
        return parsedServerVersion > highestCached.Version
            ? UpdateDecision.UpdateRequired
            : UpdateDecision.UpToDate;
    }

    internal static Version? TryParseVersion(string? versionString)
    {
        // Null, empty or non-numeric strings such as "v2" give null instead of throwing.
        return Version.TryParse(versionString, out var version) ? version : null;
    }
}
