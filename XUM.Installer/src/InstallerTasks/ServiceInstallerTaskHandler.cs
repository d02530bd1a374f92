using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;

using VideoOS.Installer.Framework;
using VideoOS.Installer.Framework.Deployment;
using VideoOS.Installer.Framework.Interop;
using VideoOS.Installer.Framework.Utilities;
using XUM.Installer.OEM;

namespace XUM.Installer.InstallerTasks
{
    /// <summary>
    /// Installer step that runs per install state: certificate choice in BeforeInstall, and plugin
    /// pruning, group creation, folder rights and HTTPS settings in Install. Other states do nothing.
    /// </summary>
    public class ServiceInstallerTaskHandler : InstallerHandler
    {
        private const string APP_SETTINGS_FILE = "appsettings.json";
        private const string SETTINGS_FILE = "serversettings.json"; // the name the service ships and reads

        public ServiceInstallerTaskHandler() {}

        /// <summary>
        /// Processes a task during installation.
        /// </summary>
        /// <param name="productDefinition">Spesifies the object that reflects the product.</param>
        /// <param name="installLocation">The location where the product is installed.</param>
        /// <param name="requestedInstallState">The requested Installation state that should be acted upon.</param>
        /// <param name="progressHandler">Called to report outcome of Task Task.</param>
        public override bool ProcessTask(ProductDefinition productDefinition, string installLocation, InstallState requestedInstallState, DeploymentProgressHandler progressHandler)
        {
            ConfigurationHelper configurationHelper = Singleton<ConfigurationHelper>.Instance;
            switch (requestedInstallState)
            {
                case InstallState.BeforeInstall:
                    // Select the configured certificate or generate a self-signed one
                    ProcessCertificateOptions(productDefinition, installLocation, configurationHelper);
                    break;
                case InstallState.Install:
                    // Clean up plugins removed in this release
                    PruneObsoleteBundledPlugins(productDefinition, installLocation);
                    AddAllowedUserGroup();
                    AddDirectoryRights();
                    // Kestrel settings are only written when some package archive carries
                    // serversettings.json, matched case-insensitively, so packages without it
                    // leave appsettings.json untouched.
                    if (productDefinition.Packages.Any(p => p.Archive?.ContentInfo.Keys.Any(f => f.Equals(SETTINGS_FILE, StringComparison.OrdinalIgnoreCase)) == true))
                    {
                        // Configure Kestrel to use the chosen cert
                        ConfigureHttps(productDefinition, installLocation);
                    };
                    break;
                case InstallState.AfterInstall:
                    break;
                case InstallState.BeforeUpgrade:
                case InstallState.Upgrade:
                    break;

                case InstallState.AfterUpgrade:
                case InstallState.BeforeUninstall:
                case InstallState.Uninstall:
                    break;
            }
            // Always returns false, whichever state was handled; failures surface as exceptions
            // from the helpers.
            return false;
        }

        // Removes plugins shipped in earlier releases that this release no longer installs.
        private static void PruneObsoleteBundledPlugins(ProductDefinition productDefinition, string installLocation)
        {
            // An empty RootFolder means the product sits directly in installLocation.
            string productLocation = string.IsNullOrEmpty(productDefinition.RootFolder)
                ? installLocation
                : Path.Combine(installLocation, productDefinition.RootFolder);

            // Archives without content info are dropped, so the pruner sees only the file ids that
            // this release actually ships.
            IEnumerable<string> bundledFileIds = productDefinition.Packages
                .Select(p => p.Archive?.ContentInfo)
                .Where(contentInfo => contentInfo != null)
                .SelectMany(contentInfo => contentInfo!.Keys);

            BundledPluginPruner.PruneObsoleteVersions(
                Path.Combine(productLocation, "BundledPlugins"),
                bundledFileIds,
                message => Trace.WriteLine(message));
        }

        /// <summary>
        /// Processes the certificate options based on the selected certificate mode.
        /// </summary>
        /// <remarks>This method determines the certificate mode specified in the server options and
        /// performs the corresponding action: - For "SelfSigned" mode, generates a self-signed certificate using
        /// the machine's fully qualified name and stores its public key hash as the trusted key. - For
        /// "Current" mode, detects the type of the currently installed certificate (self-signed or CA) and loads it. -
        /// For "CertificateAuthority" mode, loads the certificate with the configured serial number from the local
        /// machine store. <para> Unrecognized certificate modes cause an exception. Logging is performed to provide
        /// feedback on the selected mode and certificate details. </para></remarks>
        /// <param name="productDefinition">The product definition containing security and certificate configuration options.</param>
        /// <param name="installLocation">The installation location path where product files are located.</param>
        /// <param name="configurationHelper">The configuration helper used to access and modify deployment settings.</param>
        private static void ProcessCertificateOptions(ProductDefinition productDefinition, string installLocation, ConfigurationHelper configurationHelper)
        {
            // Returns early once a certificate is chosen, so running BeforeInstall again neither
            // regenerates a self-signed certificate nor overwrites TrustedKey.
            if (configurationHelper.SelectedCertificate != null)
            {
                Trace.WriteLine("Certificate already selected, skipping certificate selection");
                return;
            }

            ServerOptions serverOptions = productDefinition.GetOptions<ServerOptions>();
            X509Certificate2? selectedCert = null;
            // The parse result is ignored: an unrecognised or empty mode leaves the enum at its
            // default value, and the switch acts on that value.
            Enum.TryParse(serverOptions.CertificateMode, true, out ServerOptions.CertificateModeEnum certModeAsEnum);

            switch (certModeAsEnum)
            {
                case ServerOptions.CertificateModeEnum.SelfSigned:
                    // In case of self-signed, generate a certificate with the machine's fully qualified name
                    var fqn = NetworkHelper.GetFullMachineName();
                    selectedCert = CertificateHelper.GenerateSelfSignedCertificate(fqn, 10, SecurityHelper.GeneratePassword(), SecurityHelper.SelfSignedCertSubject, SecurityHelper.MyCertificateCustomOid);
                    // TrustedKey holds a hex hash of the new certificate's public key, so it
                    // changes each time a new certificate is generated.
                    configurationHelper.DeploymentSettings["TrustedKey"] = CertificateHelper.ToHashHexString(CertificateHelper.GetCertificatePublicKeyBytes(selectedCert));
                    Trace.WriteLine($"Self-signed certificate generated with subject: {fqn}");
                    break;
                case ServerOptions.CertificateModeEnum.Current:
                    // If "current" is selected detect if there's a self-signed one or a CA one
                    Trace.WriteLine("Detecting current certificate type (self-signed or CA)");
                    var existingCertSubject = SecurityHelper.GetInstalledCertificateSubject(installLocation, productDefinition.RootFolder);
                    if (!string.IsNullOrEmpty(existingCertSubject))
                    {
                        // Installed subjects may be stored with or without the leading RDN type,
                        // so both the stripped and the full store subject are compared.
                        selectedCert = CertificateHelper.GetValidCertificates(StoreName.My, StoreLocation.LocalMachine).FirstOrDefault(c => string.Equals(SecurityHelper.RemoveLeadingRdnType(c.Subject), existingCertSubject, StringComparison.OrdinalIgnoreCase) || string.Equals(c.Subject, existingCertSubject, StringComparison.OrdinalIgnoreCase));
                        Trace.WriteLine(selectedCert != null ? $"CA certificate found: {selectedCert.Subject}" : $"No CA certificate found matching the current subject: {existingCertSubject}");
                    }
                    else
                    {
                        // No subject recorded means the installed certificate is taken to be the
                        // self-signed one.
                        selectedCert = SecurityHelper.GetInstalledSelfSignedCertificate(installLocation, productDefinition.RootFolder);
                        Trace.WriteLine(selectedCert != null ? $"Self-signed certificate found: {selectedCert.Subject}" : $"No self-signed certificate found.");
                    }
                    if (selectedCert == null)
                    {
                        throw new InvalidOperationException("No self-signed or CA certificate found");
                    }
                    break;
                case ServerOptions.CertificateModeEnum.CertificateAuthority:
                    selectedCert = CertificateHelper
                        .GetValidCertificates(StoreName.My, StoreLocation.LocalMachine)
                        .FirstOrDefault(c => string.Equals(c.SerialNumber, serverOptions.SerialNumber, StringComparison.OrdinalIgnoreCase));
                    // No match found
                    if (selectedCert == null)
                    {
                        throw new InvalidOperationException($"No certificate found with serial number: {serverOptions.SerialNumber}");
                    }

                    // If the cert was self signed by us, reject it
                    if (CertificateHelper.CheckIfSelfSigned(selectedCert, SecurityHelper.MyCertificateCustomOid))
                    {
                        throw new InvalidOperationException("Selected certificate is self-signed created by the installer, not a CA certificate!");
                    }

                    Trace.WriteLine($"Certificate loaded by serial number: {selectedCert.Subject}");
                    break;
                default:
                    throw new InvalidOperationException($"No certificate option selected. Mode: {serverOptions.CertificateMode}");
            }

            configurationHelper.SelectedCertificate = selectedCert;
        }

        private static void AddDirectoryRights()
        {
            // Folder rights are Windows ACLs.
            if (!OperatingSystem.IsWindows())
                return;

            // The folder is ProgramData\Company\"Brand Product"\Server, built from OEM values; the
            // same path is built again in ConfigureHttps.
            var productFolder = Path.Combine((Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)), OemManager.Instance.CompanyName, $"{OemManager.Instance.BrandName} {OemManager.Instance.ProductName}", "Server");

            var sid = new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null);
            if (Directory.Exists(productFolder))
            {
                // Modify rights are only granted when the folder already exists; the package
                // folder below is granted without that check.
                WindowsHelper.GrantAccessToFolder(productFolder, System.Security.AccessControl.FileSystemRights.Modify, sid, System.Security.AccessControl.AccessControlType.Allow);
            }

            var settingsFileName = Path.Combine(productFolder, SETTINGS_FILE);
            // The default package folder applies only when serversettings.json is absent. When the
            // file exists, ServerOptions.PackagesLocalPath must be present, or a null reference is
            // thrown.
            string packageFolder = @"C:\Packages";
            if (File.Exists(settingsFileName))
            {
                var json = File.ReadAllText(settingsFileName);
                packageFolder = JsonNode.Parse(json).AsObject()["ServerOptions"]["PackagesLocalPath"].ToString();
            }

            // The network service needs full control of the folder and each existing file; files
            // added later get only what the folder passes down.
            WindowsHelper.GrantAccessToFolder(packageFolder, System.Security.AccessControl.FileSystemRights.FullControl, sid, System.Security.AccessControl.AccessControlType.Allow);

            string[] allPackageFiles = Directory.GetFiles(packageFolder);
            foreach (var file in allPackageFiles)
            {
                WindowsHelper.SetAccessToFile(file, sid);
            }
        }

        private static void AddAllowedUserGroup()
        {
            // Build product name using OEM manager info
            string approvedUserGroupAbbrev = OemManager.Instance.GetAbbreviation(OemManager.Instance.BrandName, OemManager.Instance.ProductName) + " Allowed Users";
            var groupDescription = $"{OemManager.Instance.BrandName} {OemManager.Instance.ProductName} Allowed Users Group";

            // If the group description is longer than 48 characters, truncate to the first 48 characters
            // but we also want to make sure it doesn't cut off in the middle of a word
            const int NAME_LENGTH = 48;
            // Words are kept while the running length plus the next word stays under 48. The
            // trailing space is kept, and a first word of 48 or more characters gives an empty
            // description.
            if (groupDescription.Length > NAME_LENGTH)
            {
                var words = groupDescription.Split(' ');
                var newName = new StringBuilder();
                foreach (var word in words)
                {
                    if ((newName.Length + word.Length) >= NAME_LENGTH)
                        break;

                    newName.Append(word).Append(' ');
                }
                groupDescription = newName.ToString();
            }

            // The local group is created through PowerShell
            string groupNameLiteral = approvedUserGroupAbbrev.Replace("'", "''");
            string descriptionLiteral = groupDescription.Replace("'", "''");

            string results;
            // The script is idempotent: it creates the group only if missing, and adds the current
            // user only if that user's SID is not yet a member.
            PowerShellHelper.ExecuteCommandScriptWithOutput($@"
# Define the name of the new group
$newGroupName = '{groupNameLiteral}'

$g = Get-LocalGroup -Name $newGroupName -ErrorAction SilentlyContinue
if ($g -eq $null)
{{
	# Create the new group
	New-LocalGroup -Name $newGroupName -Description '{descriptionLiteral}'
	Write-Host ""The group [$newGroupName] has been created!""
}}
else
{{
	Write-Host ""The group [$newGroupName] already exists!""
}}

# Check if the current user is already a member of the group, add if not

$members = Get-LocalGroupMember -Name $newGroupName

# Get the current user's username
$currentUsername = $env:USERNAME

# Get the current user's SID
$currentUserSID = (New-Object System.Security.Principal.NTAccount($currentUsername)).Translate([System.Security.Principal.SecurityIdentifier]).Value

# Output the SID
Write-Host ""The SID of the current user [$currentUsername] is: $currentUserSID""

$memberExists = $false

foreach ($member in $members)
{{
	Write-Host ""Comparing $member.SID and $currentUserSID""

	if ( $member.SID -eq $currentUserSID -and $memberExists -eq $false )
	{{
		$memberExists = $true
	    Write-Host ""Current user [$currentUsername] is already a member of [$newGroupName]!""
	}}
}}

if ($memberExists -eq $false)
{{
    # Add the current user to the XUM group as well
    Add-LocalGroupMember -Group $newGroupName -Member $env:USERNAME
    Write-Host ""Current user [$env:USERNAME] has been added to [$newGroupName]!""
}}
", out results, onlyOutput: true, noLogo: true);
            Trace.WriteLine("Output from PS script execution: \r\n" + results);
        }

        public static void ConfigureHttps(ProductDefinition productDefinition, string installLocation, bool useHttps = false)
        {
            X509Certificate2? configCert = Singleton<ConfigurationHelper>.Instance.SelectedCertificate;
            // A null SelectedCertificate reaches this check when BeforeInstall was skipped; the
            // self-signed branch then dereferences it.
            bool isSelfSigned = CertificateHelper.CheckIfSelfSigned(configCert, SecurityHelper.MyCertificateCustomOid);
            string pfxFileName = SecurityHelper.SelfSignedCertSubject + ".pfx";
            var appsettingsFilePath = Path.Combine(installLocation, productDefinition.RootFolder, APP_SETTINGS_FILE);
            // A missing appsettings.json is treated as an empty object, and the file is created on
            // write.
            var appsettingsContents = File.Exists(appsettingsFilePath) ? File.ReadAllText(appsettingsFilePath) : "{}";
            // Remove old Kestrel options
            JsonObject? appSettings = JsonSerializer.Deserialize<JsonObject>(appsettingsContents);
            appSettings ??= new JsonObject([]);

            JsonObject endpointCert;
            if (isSelfSigned)
            {
                string programDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                if (string.IsNullOrEmpty(programDataFolder))
                {
                    programDataFolder = @"C:\ProgramData";
                }
                // A new random password is generated for each run. The PFX is re-exported with it,
                // and only the DPAPI-encrypted copy, bound to the local machine, is stored in
                // settings.
                var path = Path.Combine(programDataFolder, OemManager.Instance.CompanyName, $"{OemManager.Instance.BrandName} {OemManager.Instance.ProductName}", "Server", pfxFileName);
                // DPAPI exists on Windows only; elsewhere no password could be kept, so the PFX is
                // exported without one and Kestrel opens it from the settings' empty password.
                var password = OperatingSystem.IsWindows() ? SecurityHelper.GeneratePassword() : null;
                var encryptedPass = password == null ? null : EncryptionHelper.EncryptByWindowsApi(SecurityHelper.FromSecureString(password), SecurityHelper.SelfSignedCertSubject, DataProtectionScope.LocalMachine);

                // Export certificate + private key
                CertificateHelper.ExportCertificateToFile(configCert!, path, password);
                endpointCert = new JsonObject
                {
                    ["Url"] = $"https://*:{productDefinition.SecurityDefinition.FirewallInfo?.PortDefinition}",
                    ["Certificate"] = new JsonObject
                    {
                        ["Path"] = path ?? "",
                        ["Password"] = encryptedPass ?? ""
                    }
                };
                endpointCert = new JsonObject
                {
                    ["HttpsInlineCertFile"] = endpointCert
                };
            }
            else
            {
                // A round trip through a string produces a detached copy, because a JsonNode
                // cannot be attached to two parents.
                var cert = JsonNode.Parse(Singleton<ConfigurationHelper>.Instance.GetSecurityOptionAsJsonNode().ToJsonString());
                endpointCert = new JsonObject
                {
                    ["Url"] = $"https://*:{productDefinition.SecurityDefinition.FirewallInfo?.PortDefinition}",
                    ["Certificate"] = cert
                };
                endpointCert = new JsonObject
                {
                    ["HttpsInlineCertStore"] = endpointCert
                };
            }

            var endPoints = new JsonObject
            {
                ["Endpoints"] = endpointCert
            };
            var kestrelObject = new JsonObject
            {
                ["Kestrel"] = endPoints
            };
            // All top-level keys apart from Kestrel are copied through unchanged, so the rebuilt
            // file swaps only the Kestrel section. Entries with a null value are dropped.
            foreach (KeyValuePair<string, JsonNode?> option in appSettings)
            {
                if (option.Key == "Kestrel")
                    continue;

                if (option.Value != null)
                {
                    // Each value is cloned by reparsing, because the node still belongs to
                    // appSettings.
                    var node = JsonNode.Parse(option.Value.ToJsonString());
                    kestrelObject[option.Key] = node;
                }
            }
            var newContents = JsonSerializer.Serialize(kestrelObject, new JsonSerializerOptions() { WriteIndented = true });

            File.WriteAllText(appsettingsFilePath, newContents);
        }
    }
}
