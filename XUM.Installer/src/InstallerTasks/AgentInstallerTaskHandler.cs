/*
 * Caches and then rewrites the agent's serversettings.json in the shared data folder (common
 * application data, then the OEM company, then "<brand> <product>", then Agent). In BeforeInstall,
 * each package's pass reads any existing file there and stores its text in the singleton
 * ConfigurationHelper's DeploymentSettings under JSON_DATA_KEY. In AfterInstall,
 * SetManagerServerAddressToConfig must run before ConfigureHttps: it refreshes that cached text
 * with the new hostname, and ConfigureHttps then edits the cache rather than the file. The static
 * readers GetManagerServerAddressFromConfig and HasAgentConfigKey read the data-folder file
 * directly, falling back to "localhost" or false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using VideoOS.Installer.Framework;
using VideoOS.Installer.Framework.Deployment;
using VideoOS.Installer.Framework.Interop;
using VideoOS.Installer.Framework.Utilities;
using XUM.Installer.OEM;

namespace XUM.Installer.InstallerTasks
{
    /// <summary>
    /// Agent setup step: in BeforeInstall it caches any existing serversettings.json text; in
    /// AfterInstall it rewrites the hostname and HTTPS trust settings and restarts the service.
    /// </summary>
    public class AgentInstallerTaskHandler : InstallerHandler
    {
        private const string SETTINGS_FILE         = "serversettings.json"; // the name the agent ships and reads
        /// <summary>
        /// Key in the shared DeploymentSettings dictionary that holds the current settings JSON
        /// text between install phases and between the two AfterInstall edits.
        /// </summary>
        private const string JSON_DATA_KEY         = "JSON_DATA_KEY";

        public AgentInstallerTaskHandler()
        {
        }

        /// <summary>
        /// Called by the deployment framework
        /// </summary>
        public override bool ProcessTask(ProductDefinition productDefinition, string installLocation, InstallState requestedInstallState, DeploymentProgressHandler progressHandler)
        {
            ConfigurationHelper configurationHelper = Singleton<ConfigurationHelper>.Instance;
            switch (requestedInstallState)
            {
                // BeforeInstall runs before AfterInstall, so the cached JSON it stores is what the
                // AfterInstall steps edit instead of the freshly installed file.
                case InstallState.BeforeInstall:
                    foreach (Package package in productDefinition.Packages)
                    {
                        ProcessCertificateOptions(productDefinition, installLocation, package, configurationHelper);
                    }
                    break;
                case InstallState.AfterInstall:
                    // Read once and applied to every matching package.
                    string serviceAddress = productDefinition.GetOptions<AgentOptions>().ServerAddress;
                    foreach (Package package in productDefinition.Packages)
                    {
                        // Only packages whose archive ships serversettings.json (case-insensitive
                        // match) are configured and restarted; others are skipped.
                        if(package.Archive?.ContentInfo.Keys.FirstOrDefault(f => f.Equals(SETTINGS_FILE, StringComparison.OrdinalIgnoreCase)) != null)
                        {
                            SetManagerServerAddressToConfig(installLocation,
                                serviceAddress,
                                productDefinition.RootFolder);
                            ConfigureHttps(productDefinition, installLocation);

                            // Restarted only after both edits are written, so the service starts
                            // with the new hostname and trust settings.
                            WindowsHelper.RestartWindowsService(package);
                        }
                    }
                    break;
            }
            // Returns false for every install state.
            return false;
        }

        private void ProcessCertificateOptions(ProductDefinition productDefinition, string installLocation, Package package,
            ConfigurationHelper configurationHelper)
        {
            AgentOptions options = productDefinition.GetOptions<AgentOptions>();
            var jsonSettings = Singleton<ConfigurationHelper>.Instance.GetSecurityOptionAsJsonNode();

            // The same data-folder path is built in four places in this class, so a change to the
            // layout must be made in all of them.
            var filePath = Path.Combine(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    OemManager.Instance.CompanyName,
                    $"{OemManager.Instance.BrandName} {OemManager.Instance.ProductName}", "Agent"), SETTINGS_FILE);

            // With no earlier file, nothing is cached, and the AfterInstall steps fall back to the
            // file shipped in the install location.
            if (File.Exists(filePath))
            {
                string jsonString = File.ReadAllText(filePath);
                Singleton<ConfigurationHelper>.Instance.DeploymentSettings[JSON_DATA_KEY] = jsonString;
            }
        }


        public static void SetManagerServerAddressToConfig(string installLocation, string serviceAddress,
            string productFolder)
        {
            ConfigurationHelper configurationHelper = Singleton<ConfigurationHelper>.Instance;

            // Fallback source when nothing is cached: the copy shipped under the install
            // location's product root folder.
            string settingsFilePath = Path.Combine(installLocation, productFolder, SETTINGS_FILE);
            string jsonString;

            if (!configurationHelper.DeploymentSettings.TryGetValue(JSON_DATA_KEY, out jsonString))
            {
                jsonString = File.ReadAllText(settingsFilePath);
            }


            JsonNode settingsObject = JsonNode.Parse(jsonString);

            // Requires ServerOptions.Hostname to exist as a string; if either node is missing,
            // this throws out of the method.
            string hostName = settingsObject.AsObject()["ServerOptions"]["Hostname"].GetValue<string>();

            // For example, a stored "Server01" and a requested "server01" count as equal, so
            // neither the file nor the cache is touched, and ConfigureHttps works from whatever it
            // finds.
            if (string.Equals(hostName, serviceAddress, StringComparison.OrdinalIgnoreCase))
                return;

            settingsObject.AsObject()["ServerOptions"]["Hostname"] = serviceAddress;


            var dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    OemManager.Instance.CompanyName,
                    $"{OemManager.Instance.BrandName} {OemManager.Instance.ProductName}", "Agent");
            var settingsFile = Path.Combine(dataFolder, SETTINGS_FILE);
            var options = new JsonSerializerOptions { WriteIndented = true };
            if (!Directory.Exists(dataFolder))
            {
                Directory.CreateDirectory(dataFolder);
            }
            // Updates the cache as well as the local text, so the ConfigureHttps call that follows
            // starts from JSON that already carries the new hostname instead of the stale one.
            configurationHelper.DeploymentSettings[JSON_DATA_KEY] = jsonString = settingsObject.ToJsonString(options);

            File.WriteAllText(settingsFile, jsonString);

        }

        public static void ConfigureHttps(ProductDefinition productDefinition, string installLocation)
        {

            ConfigurationHelper configurationHelper = Singleton<ConfigurationHelper>.Instance;
            AgentOptions agentOptions = productDefinition.GetOptions<AgentOptions>();
            var jsonSettings = Singleton<ConfigurationHelper>.Instance.GetSecurityOptionAsJsonNode();
            
            var dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    OemManager.Instance.CompanyName,
                    $"{OemManager.Instance.BrandName} {OemManager.Instance.ProductName}", "Agent");
            var settingsFile = Path.Combine(dataFolder, SETTINGS_FILE);
            if (!Directory.Exists(dataFolder))
            {
                Directory.CreateDirectory(dataFolder);
            }
            // The shipped file is copied only when no data-folder file exists, so an earlier
            // configuration is kept.
            if(!File.Exists(settingsFile))
                File.Copy(Path.Combine(installLocation, productDefinition.RootFolder, SETTINGS_FILE),settingsFile, true);
            string jsonString;

            // Cached text takes priority over the file on disk, so the hostname edit made just
            // before is what gets extended here.
            if (!configurationHelper.DeploymentSettings.TryGetValue(JSON_DATA_KEY, out jsonString))
            {
                jsonString = File.ReadAllText(settingsFile);
            }

            JsonNode settingsObject = JsonNode.Parse(jsonString);
            // Later edits go through this node, which stays attached to settingsObject, so the
            // document written out below includes them.
            JsonNode serverOptions = settingsObject.AsObject()["ServerOptions"];

            string key = "TrustedKey";

            switch(agentOptions.CertificateMode)
            {
                case "CertificateAuthority":
                    // CertificateAuthority writes the file at once with any TrustedKey removed and
                    // takes no new key.
                    if(serverOptions.AsObject().ContainsKey(key))
                        serverOptions.AsObject().Remove(key);
                    var options = new JsonSerializerOptions { WriteIndented = true };
                    File.WriteAllText(settingsFile, settingsObject.ToJsonString(options));
                    return;
                case "SelfSigned":
                    {
                        // A TrustedKey already in DeploymentSettings takes priority over the one
                        // in the agent options.
                        if (!configurationHelper.DeploymentSettings.TryGetValue(key, out var value))
                        {
                            value = agentOptions.TrustedKey;
                        }
                        // The key is stored DPAPI-encrypted on Windows; elsewhere, where there is
                        // no DPAPI, as the plain hex that the agent reads there.
                        if (!string.IsNullOrEmpty(value))
                            serverOptions[key] = !OperatingSystem.IsWindows() ? value : EncryptionHelper.EncryptByWindowsApi(value,
                                SecurityHelper.SelfSignedCertSubject);
                    }
                    break;

                // Current and Local (and any unknown mode) return without writing, so the file
                // keeps whatever SetManagerServerAddressToConfig or the copy above left there.
                case "Current":
                    // No configuration of the server needed
                    return;
                case "Local":
                default:
                    return;
            }

            // Only the SelfSigned branch reaches this write.
            var optionsSelf = new JsonSerializerOptions { WriteIndented = true };
            File.WriteAllText(settingsFile, settingsObject.ToJsonString(optionsSelf));
        }

        /// <summary>
        /// Returns "localhost" when the file is missing or its Hostname is empty, and also on any
        /// read or parse failure, which is only traced.
        /// </summary>
        public static string GetManagerServerAddressFromConfig()
        {
            string returnedAddress = "localhost";
            try
            {
                string[] values ={Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    OemManager.Instance.CompanyName,
                    $"{OemManager.Instance.BrandName} {OemManager.Instance.ProductName}", "Agent",SETTINGS_FILE};

                var configFilePath = Path.Combine(values);

                if (File.Exists(configFilePath))
                {
                    string jsonString = File.ReadAllText(configFilePath);

                    JsonNode settingsObject = JsonNode.Parse(jsonString);

                    string hostName = settingsObject.AsObject()["ServerOptions"]["Hostname"].GetValue<string>();

                    if (!string.IsNullOrEmpty(hostName))
                        returnedAddress = hostName;
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
            }
            return returnedAddress;
        }

        /// <summary>
        /// Returns true only when ServerOptions has a non-null TrustedKey; a JSON null value, a
        /// missing file or any exception gives false.
        /// </summary>
        public static bool HasAgentConfigKey()
        {
            try
            {
                string[] values ={Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    OemManager.Instance.CompanyName,
                    $"{OemManager.Instance.BrandName} {OemManager.Instance.ProductName}", "Agent",SETTINGS_FILE};

                var configFilePath = Path.Combine(values);

                if(File.Exists(configFilePath))
                {
                    string jsonString = File.ReadAllText(configFilePath);

                    JsonNode settingsObject = JsonNode.Parse(jsonString);

                    var key = settingsObject.AsObject()["ServerOptions"]["TrustedKey"];

                    // A TrustedKey written as JSON null comes back as a null node, so it counts as
                    // absent.
                    return key != null;
                }                
            }
            catch(Exception e)
            {
                Trace.WriteLine(e.ToString());
            }
            //We didnt have the settings file with a key so we return false
            return false;
        }
    }
}
