/*
 * Checks what the installer's server and agent steps write: Kestrel endpoints for a store or file
 * certificate, pruning of bundled plugin folders, the trusted key of a generated certificate, and
 * the agent's machine-wide server settings. Each test builds a ProductDefinition with Product and
 * writes its files under its own temp folder. The handlers share the ConfigurationHelper singleton
 * with the tests. BeforeInstall puts the certificate in SelectedCertificate and, for a self-signed
 * one, the key hash in DeploymentSettings, and a later Install reads the certificate from there,
 * so the steps run in that order. Dispose resets both. The static constructor loads the OEM values
 * once per process, and the command tests reuse it.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using VideoOS.Installer.Framework;
using VideoOS.Installer.Framework.Deployment;
using VideoOS.Installer.Framework.Oem;
using VideoOS.Installer.Framework.Utilities;
using XUM.Installer.InstallerTasks;
using XUM.Installer.OEM;
using CoreCertificateHelper = VideoOS.Installation.Manager.Core.CertificateHelper;

// The agent's settings live in one machine-wide folder that the command tests' installs write too.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XUM.Installer.Tests;

/// <summary>
/// The installer's own tasks as ProductInstaller calls them (ProcessTask per install state), on
/// install folders the tests make; the OEM values come from the installer's embedded Resources.xml.
/// </summary>
public class InstallerTasksTests : IDisposable
{
    private readonly string _temp = Directory.CreateTempSubdirectory("xum-tasks").FullName;
    /// <summary>
    /// State in this singleton outlives each test, which is why Dispose and the agent test clear it
    /// explicitly.
    /// </summary>
    private static readonly ConfigurationHelper Configuration = Singleton<ConfigurationHelper>.Instance;

    static InstallerTasksTests() => LoadInstallerResources();

    /// <summary>The installer's OEM values, set in process as its start sets them.</summary>
    internal static void LoadInstallerResources()
    {
        // The XML is read from the installer's own assembly, found through SecurityHelper. The !
        // makes a wrong resource name fail here, at load time.
        using var oem = typeof(SecurityHelper).Assembly.GetManifestResourceStream("XUM.Installer.Resources.Resources.xml")!;
        OemResourceManager.LoadFromXml(oem);
        InstallerResourceSetter.Set();
    }

    public void Dispose()
    {
        // Clearing both values keeps one test's certificate or trusted key from reaching the next
        // test's BeforeInstall.
        Configuration.SelectedCertificate = null;
        Configuration.DeploymentSettings.Clear();
        Directory.Delete(_temp, true);
    }

    private static ProductDefinition Product(string rootFolder, BaseProductOptions options, params string[] entries) =>
        new("id", rootFolder, options)
        {
            RootFolder = rootFolder,
            SecurityDefinition = { FirewallInfo = new FirewallInfo { PortDefinition = "5109" } },
            Packages = { new Package(rootFolder, ApplicationType.WindowsService) { Archive = new ArchiveInfo("a.zip", entries.ToDictionary(e => e, _ => new FileDetails()), "a.exe") } }
        };

    /// <summary>
    /// Creates any missing parent folders, writes the content and returns the full path, so the
    /// caller can read back what a handler changed.
    /// </summary>
    private string Write(string relativePath, string content = "")
    {
        var path = Path.Combine(_temp, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// Creates a throwaway ECDsa CA, valid from a day ago to avoid "not yet valid" errors, and uses
    /// it to sign a leaf certificate with CN=host. The returned certificate has no private key
    /// attached, so it only serves where the subject and issuer matter.
    /// </summary>
    private static X509Certificate2 CaIssuedCertificate(string host)
    {
        using var caKey = ECDsa.Create();
        using var ca = new CertificateRequest("CN=Example CA", caKey, HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
        using var key = ECDsa.Create();
        return new CertificateRequest($"CN={host}", key, HashAlgorithmName.SHA256).Create(ca.SubjectName, X509SignatureGenerator.CreateForECDsa(caKey), DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30), new byte[] { 1, 2, 3 });
    }

    [Fact]
    public void Server_Install_WritesStoreCertificateIntoKestrelSettings_AndPrunesBundledPlugins()
    {
        Configuration.SelectedCertificate = CaIssuedCertificate("server.example");
        var server = Product("Server", new ServerOptions { CertificateMode = "CertificateAuthority" },
            "serversettings.json", @"BundledPlugins\Kept\2.0\p.dll", "BundledPlugins/Flat/plugin.json");
        var appSettings = Write(@"Server/appsettings.json", """{ "Logging": { "LogLevel": { "Default": "Information" } }, "Kestrel": { "Old": 1 } }""");
        // The disk holds Kept 1.0 and 2.0, Flat/sub and Gone 1.0, but the archive lists only
        // Kept/2.0 and a flat plugin.json. Gone and Kept/1.0 are expected to be removed, while
        // Flat keeps its subfolder. The archive paths mix backslashes and slashes, and both forms
        // must match.
        foreach (var file in new[] { "Kept/1.0/x.dll", "Kept/2.0/p.dll", "Flat/sub/x.dll", "Gone/1.0/x.dll" })
            Write(Path.Combine("Server/BundledPlugins", file));

        new ServiceInstallerTaskHandler().ProcessTask(server, _temp, InstallState.Install, null!);

        var plugins = Path.Combine(_temp, "Server/BundledPlugins");
        Assert.Equal(new[] { "Flat", "Kept" }, Directory.GetDirectories(plugins).Select(Path.GetFileName).Order());
        Assert.Equal(new[] { "2.0" }, Directory.GetDirectories(Path.Combine(plugins, "Kept")).Select(Path.GetFileName));
        Assert.True(Directory.Exists(Path.Combine(plugins, "Flat/sub")));

        // Kestrel's own store-certificate keys, which the service reads; other settings are kept.
        var settings = JsonNode.Parse(File.ReadAllText(appSettings))!;
        // The store endpoint names the certificate by its subject without the CN= prefix, and it
        // points at the machine's personal store.
        var endpoint = settings["Kestrel"]!["Endpoints"]!["HttpsInlineCertStore"]!;
        Assert.Equal("https://*:5109", (string)endpoint["Url"]!);
        Assert.Equal("server.example", (string)endpoint["Certificate"]!["Subject"]!);
        Assert.Equal("My", (string)endpoint["Certificate"]!["Store"]!);
        Assert.Equal("LocalMachine", (string)endpoint["Certificate"]!["Location"]!);
        // The previous Kestrel content does not survive, while unrelated sections such as Logging
        // do.
        Assert.Null(settings["Kestrel"]!["Old"]);
        Assert.Equal("Information", (string)settings["Logging"]!["LogLevel"]!["Default"]!);
        // A reinstall finds the certificate from what the install wrote.
        Assert.Equal("server.example", SecurityHelper.GetInstalledCertificateSubject(_temp, "Server"));
    }

    [Fact]
    public void Server_SelfSigned_BeforeInstallMakesTheCertificate_InstallPointsKestrelAtItsFile_OtherModesNeedOne()
    {
        var selfSigned = Product("Server", new ServerOptions { CertificateMode = "SelfSigned" }, "serversettings.json");
        // In SelfSigned mode, BeforeInstall creates the certificate, marked with the custom OID,
        // and records the hex hash of its public key under TrustedKey.
        new ServiceInstallerTaskHandler().ProcessTask(selfSigned, _temp, InstallState.BeforeInstall, null!);
        var certificate = Configuration.SelectedCertificate!;
        Assert.True(CertificateHelper.CheckIfSelfSigned(certificate, SecurityHelper.MyCertificateCustomOid));
        Assert.Equal(CertificateHelper.ToHashHexString(CertificateHelper.GetCertificatePublicKeyBytes(certificate)), Configuration.DeploymentSettings["TrustedKey"]);

        var appSettings = Write("Server/appsettings.json", "{}");
        // In this mode, Install points Kestrel at a PKCS#12 file together with its password,
        // instead of at the store.
        new ServiceInstallerTaskHandler().ProcessTask(selfSigned, _temp, InstallState.Install, null!);
        var endpoint = JsonNode.Parse(File.ReadAllText(appSettings))!["Kestrel"]!["Endpoints"]!["HttpsInlineCertFile"]!;
        Assert.Equal("https://*:5109", (string)endpoint["Url"]!);
        var pfx = (string)endpoint["Certificate"]!["Path"]!;
        // Kestrel opens the file with the password the settings hold.
        Assert.Equal(certificate.Thumbprint, X509CertificateLoader.LoadPkcs12FromFile(pfx, (string?)endpoint["Certificate"]!["Password"]).Thumbprint);
        File.Delete(pfx);

        // A chosen certificate is kept; without one, the other modes need one that exists.
        new ServiceInstallerTaskHandler().ProcessTask(Product("Server", new ServerOptions { CertificateMode = "Current" }), _temp, InstallState.BeforeInstall, null!);
        Assert.Same(certificate, Configuration.SelectedCertificate);
        Configuration.SelectedCertificate = null;
        // With no certificate selected, Current and CertificateAuthority must find an existing
        // certificate matching the given serial number, and BeforeInstall throws when there is
        // none.
        foreach (var mode in new[] { "Current", "CertificateAuthority" })
            Assert.Throws<InvalidOperationException>(() => new ServiceInstallerTaskHandler().ProcessTask(
                Product("Server", new ServerOptions { CertificateMode = mode, SerialNumber = "01" }), _temp, InstallState.BeforeInstall, null!));
    }

    [Fact]
    public void TrustedKey_OfTheGeneratedCertificate_IsWhatTheAgentAccepts()
    {
        // The agent and the service decrypt the installer's secrets with the Core library's name.
        Assert.Equal(CoreCertificateHelper.SelfSignedSubjectName, SecurityHelper.SelfSignedCertSubject);
        Assert.Equal(CoreCertificateHelper.MyCertificateCustomOid, SecurityHelper.MyCertificateCustomOid);

        var certificate = CertificateHelper.GenerateSelfSignedCertificate("server.example", 10, SecurityHelper.GeneratePassword(), SecurityHelper.SelfSignedCertSubject, SecurityHelper.MyCertificateCustomOid);
        // The trusted key is the hex hash of the public key bytes. Both validators accept it, and
        // a different key of the same length is refused.
        var trustedKey = CertificateHelper.GetCertificatePublicKeyBytes(certificate).ToHashHexString();
        Assert.True(CoreCertificateHelper.ValidateSelfSignedCertificate(certificate, trustedKey));
        Assert.True(CertificateHelper.ValidateSelfSignedCertificate(certificate, trustedKey));
        Assert.False(CoreCertificateHelper.ValidateSelfSignedCertificate(certificate, new string('0', trustedKey.Length)));
        // A certificate issued by another CA is not reported as self-signed.
        Assert.False(CertificateHelper.CheckIfSelfSigned(CaIssuedCertificate("server.example"), SecurityHelper.MyCertificateCustomOid));
        // The leading "CN=" is stripped from the subject.
        Assert.Equal("server.example", SecurityHelper.RemoveLeadingRdnType(certificate.Subject));
    }

    [Fact]
    public void Agent_AfterInstall_WritesServerHostName_AndTrustedKey_AndDropsTheKeyForACertificateAuthority()
    {
        // The agent's settings live in a fixed machine-wide folder rather than under the temp
        // folder, so any file already there is set aside and restored in finally.
        var agentData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            OemManager.Instance.CompanyName, $"{OemManager.Instance.BrandName} {OemManager.Instance.ProductName}", "Agent", "serversettings.json");
        var saved = File.Exists(agentData) ? File.ReadAllText(agentData) : null;
        if (saved != null)
            File.Delete(agentData);
        try
        {
            // The template in the install folder carries an unrelated "Other" key; after the
            // second run it must still be in the machine-wide file.
            Write("Agent/serversettings.json", """{ "ServerOptions": { "Hostname": "localhost", "TrustedKey": "OLD" }, "Other": 1 }""");
            var handler = new AgentInstallerTaskHandler();
            var selfSigned = Product("Agent", new AgentOptions { ServerAddress = "localhost", CertificateMode = "SelfSigned", TrustedKey = "AB12" }, "serversettings.json");
            handler.ProcessTask(selfSigned, _temp, InstallState.BeforeInstall, null!);
            // BeforeInstall and then AfterInstall is the order in which ProductInstaller calls the
            // steps.
            handler.ProcessTask(selfSigned, _temp, InstallState.AfterInstall, null!);
            // The key the user gave, as the agent reads it here (plain; DPAPI-protected on Windows).
            var key = (string)JsonNode.Parse(File.ReadAllText(agentData))!["ServerOptions"]!["TrustedKey"]!;
            Assert.Equal("AB12", OperatingSystem.IsWindows() ? EncryptionHelper.DecryptByWindowsApi(key, SecurityHelper.SelfSignedCertSubject) : key);

            // Cleared so that no TrustedKey from the self-signed run carries over into the
            // CertificateAuthority run.
            Configuration.DeploymentSettings.Clear();
            var agent = Product("Agent", new AgentOptions { ServerAddress = "server.example", CertificateMode = "CertificateAuthority" }, "serversettings.json");
            handler.ProcessTask(agent, _temp, InstallState.BeforeInstall, null!);
            handler.ProcessTask(agent, _temp, InstallState.AfterInstall, null!);

            var settings = JsonNode.Parse(File.ReadAllText(agentData))!;
            Assert.Equal("server.example", (string)settings["ServerOptions"]!["Hostname"]!);
            // For a certificate authority, the stored key is removed while the hostname is
            // replaced and Other is kept.
            Assert.Null(settings["ServerOptions"]!["TrustedKey"]);
            Assert.Equal(1, (int)settings["Other"]!);
            // What the reinstall pages read back.
            Assert.Equal("server.example", AgentInstallerTaskHandler.GetManagerServerAddressFromConfig());
            Assert.False(AgentInstallerTaskHandler.HasAgentConfigKey());
        }
        finally
        {
            // Runs even when an assert fails, so the machine's previous agent settings, or the
            // absence of any, are put back.
            if (File.Exists(agentData))
                File.Delete(agentData);
            if (saved != null)
                File.WriteAllText(agentData, saved);
        }
    }

    [Fact]
    public void Options_AllowedCertificateModes_AreTheirEnums()
    {
        foreach (var type in new[] { typeof(ServerOptions), typeof(AgentOptions) })
        {
            var allowed = (EnumAllowedValuesAttribute)Attribute.GetCustomAttribute(type.GetProperty("CertificateMode")!, typeof(EnumAllowedValuesAttribute))!;
            // Both option types must allow exactly these three modes, in this order.
            Assert.Equal(new[] { "SelfSigned", "Current", "CertificateAuthority" }, allowed.AllowedValues.Select(v => v.ToString()));
        }
    }
}
