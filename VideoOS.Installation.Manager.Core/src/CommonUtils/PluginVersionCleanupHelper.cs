namespace VideoOS.Installation.Manager.Core.CommonUtils
{
    /// <summary>
    /// Removes the version folders of a plugin (layout <c>&lt;pluginId&gt;/&lt;version&gt;</c>) that the current
    /// version supersedes. Shared by the server's plugin cache and the client's plugin cache.
    /// </summary>
    public static class PluginVersionCleanupHelper
    {
        /// <summary>
        /// Deletes every sibling version folder under <paramref name="pluginIdDir"/> other than
        /// <paramref name="currentVersion"/>; when <paramref name="isSuperseded"/> is given, only the
        /// folders it accepts. A folder that cannot be deleted is reported and skipped.
        /// </summary>
        public static void CleanupSupersededVersions(string pluginIdDir, string currentVersion, Action<string> logInfo, Action<string> logWarning, Func<string, bool>? isSuperseded = null)
        {
            if (!Directory.Exists(pluginIdDir))
            {
                return;
            }

            foreach (var versionDir in Directory.EnumerateDirectories(pluginIdDir))
            {
                var name = Path.GetFileName(versionDir);
                if (string.Equals(name, currentVersion, StringComparison.OrdinalIgnoreCase) || (isSuperseded != null && !isSuperseded(name)))
                {
                    continue;
                }

                try
                {
                    Directory.Delete(versionDir, recursive: true);
                    logInfo?.Invoke($"Removed superseded version '{name}' from '{pluginIdDir}' (current '{currentVersion}').");
                }
                catch (Exception ex)
                {
                    logWarning?.Invoke($"Failed to remove superseded version folder '{versionDir}': {ex.Message}");
                }
            }
        }
    }
}
