/*
 * Saves client settings as indented JSON to a fixed file under the local app-data client folder
 * and reads them back. The path is computed once, when the class is first used.
 */
using System.IO;
using System.Text.Json;
using VideoOS.Installation.Manager.Core;

namespace VideoOS.Installation.Manager.Client.Common
{
    public static class SettingsHelper
    {
        private const string SETTINGS_FILE_NAME = "ClientSettings.json";
        public static string SettingsFileFullPath { get; }

        static SettingsHelper()
        {
            SettingsFileFullPath = Path.Combine(PathHelper.LocalAppDataClient, SETTINGS_FILE_NAME);
        }

        public static void SaveSettings(ClientSettings clientSettings)
        {
            string jsonString = JsonSerializer.Serialize(clientSettings, new JsonSerializerOptions { WriteIndented = true });

            string? directory = Path.GetDirectoryName(SettingsFileFullPath);
            // Creates the folder on first save, so that WriteAllText does not fail on a missing
            // directory.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            File.WriteAllText(SettingsFileFullPath, jsonString);
        }

        public static ClientSettings? LoadSettings()
        {
            // Returns null when no file exists yet, so callers must supply defaults.
            if (File.Exists(SettingsFileFullPath))
            {
                string jsonString = File.ReadAllText(SettingsFileFullPath);
                return JsonSerializer.Deserialize<ClientSettings>(jsonString);
            }
            return null;
        }
    }
}
