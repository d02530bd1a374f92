using System;
using System.Collections.Generic;
using System.IO;

namespace XUM.Installer.InstallerTasks
{
    /// <summary>
    /// Keeps the on-disk <c>BundledPlugins</c> tree in line with the package's BundledPlugins
    /// payload: it deletes whole plugin folders (everything under the install root) for bundled plugins
    /// that are no longer in the payload, and obsolete version subfolders left behind when a plugin
    /// moved to a newer version.
    /// </summary>
    public static class BundledPluginPruner
    {
        public const string BUNDLED_PLUGINS_FOLDER_NAME = "BundledPlugins";

        private static readonly char[] EntrySeparators = new[] { '\\', '/' };

        /// <summary>
        /// Deletes anything under <paramref name="bundledPluginsRoot"/> that is no longer present in
        /// <paramref name="payloadEntryNames"/>.
        /// </summary>
        /// <param name="bundledPluginsRoot">The on-disk root to prune (e.g. <c>&lt;install&gt;\Agent\BundledPlugins</c>). No-op if it doesn't exist.</param>
        /// <param name="payloadEntryNames">Archive entry names (any separator/case) describing the BundledPlugins payload.</param>
        /// <param name="log">Optional logger, called with one line per deletion / failure.</param>
        public static void PruneObsoleteVersions(string bundledPluginsRoot, IEnumerable<string> payloadEntryNames, Action<string>? log = null)
        {
            if (string.IsNullOrEmpty(bundledPluginsRoot) || !Directory.Exists(bundledPluginsRoot))
                return;

            // Build `pluginName -> set of version subfolder names present in the payload` from the entry names.
            var payloadVersions = MapPayloadVersions(payloadEntryNames);

            // If the payload contains no plugin folders at all, there is nothing reliable to compare
            // against — bail rather than risk deleting a whole tree based on an empty/unrecognised
            // mapping (e.g. a payload enumerated with the wrong entry-name format).
            if (payloadVersions.Count == 0)
                return;

            string[] pluginFolders;
            try
            {
                pluginFolders = Directory.GetDirectories(bundledPluginsRoot);
            }
            catch (Exception ex)
            {
                log?.Invoke($"[BundledPlugins] Failed to enumerate '{bundledPluginsRoot}' for cleanup. Error: {ex.Message}");
                return;
            }

            foreach (var pluginFolder in pluginFolders)
            {
                var pluginName = Path.GetFileName(pluginFolder);

                // A folder whose plugin name has no payload entry (matched case-insensitively) is
                // deleted with everything under it.
                if (!payloadVersions.TryGetValue(pluginName, out var keptVersions))
                {
                    Delete(pluginFolder, $"[BundledPlugins] Removed folder '{pluginFolder}' for plugin '{pluginName}', which is no longer bundled.", log);
                    continue;
                }

                // A null set means the plugin keeps its files at the folder root, so its
                // subfolders are not version folders and are left alone.
                if (keptVersions == null)
                    continue; // Plugin files are placed directly in the plugin folder (no version subfolder) — keep as-is.

                PruneVersionFolders(pluginFolder, keptVersions, log);
            }
        }

        private static Dictionary<string, HashSet<string>?> MapPayloadVersions(IEnumerable<string>? payloadEntryNames)
        {
            // Key: plugin name -> set of version subfolder names seen in the payload. A null set means
            // the plugin's files are placed at its folder root rather than under a version subfolder.
            var map = new Dictionary<string, HashSet<string>?>(StringComparer.OrdinalIgnoreCase);
            if (payloadEntryNames is null)
                return map;

            foreach (var entryName in payloadEntryNames)
            {
                if (string.IsNullOrEmpty(entryName))
                    continue;

                // Both separators are accepted and empty segments dropped, so
                // "BundledPlugins//X/1.0/" splits into the same three parts as
                // "BundledPlugins\X\1.0\".
                var parts = entryName.Split(EntrySeparators, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 3) // need at least: BundledPlugins \ <PluginName> \ <VersionOrFile>
                    continue;

                if (!StringComparer.OrdinalIgnoreCase.Equals(parts[0], BUNDLED_PLUGINS_FOLDER_NAME))
                    continue;

                var pluginName = parts[1];
                // With exactly three parts, a trailing separator marks a version folder entry
                // ("BundledPlugins\X\1.0\"), while its absence marks a root file
                // ("BundledPlugins\X\plugin.json").
                var hasTrailingSeparator = entryName[^1] is '\\' or '/';
                var isRootFileEntry = parts.Length == 3 && !hasTrailingSeparator;

                if (isRootFileEntry)
                {
                    // File placed directly in the plugin folder (no version subfolder): "BundledPlugins\MobilePlugin\plugin.json".
                    // Marks the plugin as 'no version subfolder', regardless of any version entries seen for it.
                    map[pluginName] = null;
                }
                else
                {
                    // e.g. "BundledPlugins\MobilePlugin\1.6.2.0-RC4\" or a file below it — a version subfolder.
                    if (!map.TryGetValue(pluginName, out var versions))
                    {
                        versions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        map[pluginName] = versions;
                    }
                    versions?.Add(parts[2]);
                }
            }
            return map;
        }

        private static void PruneVersionFolders(string pluginFolder, HashSet<string> keptVersions, Action<string>? log)
        {
            string[] versionFolders;
            try
            {
                versionFolders = Directory.GetDirectories(pluginFolder);
            }
            catch (Exception ex)
            {
                log?.Invoke($"[BundledPlugins] Failed to enumerate version folders under '{pluginFolder}' for cleanup. Error: {ex.Message}");
                return;
            }

            foreach (var versionFolder in versionFolders)
            {
                var versionName = Path.GetFileName(versionFolder);

                // Names are compared case-insensitively because the set was built with
                // OrdinalIgnoreCase.
                if (keptVersions.Contains(versionName))
                    continue;

                Delete(versionFolder, $"[BundledPlugins] Removed obsolete version folder '{versionFolder}' left behind by a previous install.", log);
            }
        }

        /// <summary>
        /// Recursive delete; a failure is only logged so that pruning carries on with the remaining
        /// folders.
        /// </summary>
        private static void Delete(string folder, string successMessage, Action<string>? log)
        {
            try
            {
                Directory.Delete(folder, recursive: true);
                log?.Invoke(successMessage);
            }
            catch (Exception ex)
            {
                // Don't fail the install over cleanup — log and keep going.
                log?.Invoke($"[BundledPlugins] Failed to delete '{folder}'. Error: {ex.Message}");
            }
        }
    }
}
