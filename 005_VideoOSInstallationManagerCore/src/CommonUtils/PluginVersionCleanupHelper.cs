namespace VideoOS.Installation.Manager.Core.CommonUtils
{
    /// <summary>
    /// Prunes a plugin cache laid out as &lt;pluginId&gt;/&lt;version&gt;/...: every version folder beside
    /// the current one is deleted, or, when a predicate is given, only the siblings it marks as superseded.
    /// </summary>
    public static class PluginVersionCleanupHelper
    {
        public static void CleanupSupersededVersions(
            string pluginIdDir,
            string currentVersion,
            Action<string> logInfo,
            Action<string> logWarning,
            Func<string, bool>? isSuperseded = null)
        {
            if (!Directory.Exists(pluginIdDir))
            {
                return;
            }

            foreach (var versionDir in Directory.EnumerateDirectories(pluginIdDir))
            {
                var name = Path.GetFileName(versionDir);
                if (string.Equals(name, currentVersion, StringComparison.OrdinalIgnoreCase)
                    || (isSuperseded != null && !isSuperseded(name)))
                {
                    continue;
                }

                try
                {
                    Directory.Delete(versionDir, recursive: true);
                    logInfo($"Removed superseded plugin version folder '{versionDir}' (current version '{currentVersion}').");
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    logWarning($"Could not remove superseded plugin version folder '{versionDir}': {ex.Message}");
                }
            }
        }
    }
}
