using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using VideoOS.Installer.Framework;
using VideoOS.Installer.Framework.Build;
using VideoOS.Installer.Framework.Deployment;
using VideoOS.Installer.Framework.Oem;
using VideoOS.Installer.Framework.Utilities;

namespace VideoOS.Installer.Framework.Tests;

public class TestOptions : BaseProductOptions
{
    public string Mode { get; set; } = string.Empty;

    [OptionalProperty(nameof(Mode), "Remote")]
    public string Server { get; set; } = string.Empty;

    [OptionalProperty]
    public string Comment { get; set; } = string.Empty;

    protected override bool ValidateSetValue(PropertyInfo property, string stringValue) =>
        property.Name != nameof(Mode) || stringValue is "Local" or "Remote";
}

public class FrameworkRulesTests
{
    private const string Config = """
    { "config_version": "1.0", "Product": [
      { "Name": "{BrandName} Agent", "ProductId": "agent", "Version": "{ProductVersion}", "RootFolder": "Agent",
        "SecurityDefinition": { "SecurityType": "Required", "CredentialType": "LocalSystem",
                                "FirewallInfo": { "PortDefinition": "8443", "NetworkProfile": "Private" } },
        "BuildInfo": { "SELFCONTAINED": true },
        "Packages": [ { "packageId": "agent", "Type": "WindowsService", "DisplayName": "{BrandName} Agent Service", "MainApplication": "agent.exe",
                        "Files": [ { "EntryName": "agent.exe", "Size": 10, "Version": "1.2.3.4" }, { "EntryName": "a.json", "Size": 5 } ] } ] },
      { "Name": "Client", "ProductId": "client", "Version": "not a version",
        "Packages": [ { "packageId": "client", "Type": "Unknown" } ] } ] }
    """;

    private static List<ProductDefinition> Load()
    {
        OemResourceManager.AddResource("Brand_Name", "Examplesoft");
        OemResourceManager.AddResource("Product_Name", "Manager");
        InstallerResources.ProductVersion = new Version(2, 5, 1);
        return ProductConfigMapper.LoadProductDefinitions(Config);
    }

    private static T Call<T>(string name, object? target, params object?[] args) =>
        (T)typeof(Startup).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance)!.Invoke(target, args)!;

    [Fact]
    public void Mapper_FillsDefinitions_SubstitutesTokens_AndFallsBack()
    {
        var products = Load();
        var agent = products[0];
        Assert.Equal("Examplesoft Agent", agent.Name);
        Assert.Equal(new Version(2, 5, 1), agent.Version);
        Assert.Equal(SecurityType.Required, agent.SecurityDefinition.SecurityType);
        Assert.Equal("8443", agent.SecurityDefinition.FirewallInfo!.PortDefinition);
        Assert.Equal(FirewallNetwork.Private, agent.SecurityDefinition.FirewallInfo.NetworkProfile);
        Assert.Equal("true", agent.BuildInfo!["SELFCONTAINED"]);
        var package = Assert.Single(agent.Packages);
        Assert.Equal((ApplicationType.WindowsService, "Examplesoft Agent Service", "agent.exe"), (package.ApplicationType, package.DisplayName, package.Archive!.ApplicationFile));
        Assert.Equal(15, package.PackageSize);
        Assert.Equal(new Version(1, 2, 3, 4), package.Archive.ContentInfo["agent.exe"].Version);

        // An unparsable version and an unknown type fall back; no Files means no archive.
        Assert.Equal(new Version(1, 0, 0), products[1].Version);
        Assert.Equal(ApplicationType.Content, products[1].Packages[0].ApplicationType);
        Assert.Null(products[1].Packages[0].Archive);
        Assert.Equal(SecurityType.None, products[1].SecurityDefinition.SecurityType);

        Assert.Throws<InvalidOperationException>(() => ProductConfigMapper.LoadProductDefinitions("{}"));
    }

    [Fact]
    public void Substituter_ReplacesKnownPlaceholders_AndRefusesUnknownOnes()
    {
        var values = new Dictionary<string, string> { ["A"] = "x" };
        Assert.Equal("x-x", ValueSubstituter.Substitute("{A}-{A}", values));
        Assert.Throws<KeyNotFoundException>(() => ValueSubstituter.Substitute("{B}", values));
    }

    [Fact]
    public void Commands_ParseWithoutDashesAndCase_UnknownIsInvalid()
    {
        var startup = new Startup();
        Assert.Equal(Commands.Install, Call<Commands>("GetCommand", startup, new[] { "--Install" }, null));
        Assert.Equal(Commands.DeploymentFile, Call<Commands>("GetCommand", startup, new[] { "deploymentfile", "x" }, null));
        Assert.Equal(Commands.Invalid, Call<Commands>("GetCommand", startup, new[] { "bogus" }, null));
        Assert.Equal(Commands.Install, Call<Commands>("GetCommand", startup, Array.Empty<string>(), null));
        Assert.Equal("/b", Call<string>("GetInstallLocation", null, (IEnumerable<string>)new[] { "Location=/a", "x=1", "location=/b" }));
    }

    [Fact]
    public void ProductSelection_TriesIdThenIndexThenCode()
    {
        var products = ResourceLoader.ProductDefinitions = Load();
        ProductDefinition? Select(params string[] args) => Call<ProductDefinition?>("GetSelectedProduct", null, products, args);

        Assert.Same(products[1], Select("ID=client", "Index=1"));
        Assert.Same(products[0], Select("Index=1"));
        Assert.Null(Select("Index=3", $"Code={products[1].UpgradeCode}"));
        Assert.Same(products[1], Select($"Code={products[1].UpgradeCode}"));
        Assert.Null(Select("Location=/x"));
        Assert.ThrowsAny<Exception>(() => Select("Code=not-a-guid"));

        var several = Call<List<ProductDefinition>>("GetSelectedProducts", null, products, new[] { "ID=agent;client" });
        Assert.Equal(2, several.Count);
        Assert.ThrowsAny<Exception>(() => Call<List<ProductDefinition>>("GetSelectedProducts", null, products, new[] { "Index=4" }));
    }

    [Fact]
    public void Options_PairsFollowDependencies_AndSetOptionValidates()
    {
        var options = new TestOptions();
        options.SetOption(nameof(TestOptions.Mode), "Local");
        var pairs = options.GetPairs().ToDictionary(p => p.Name);
        Assert.False(pairs.ContainsKey(nameof(TestOptions.Server)));
        Assert.True(pairs[nameof(TestOptions.Comment)].IsOptional);
        Assert.False(pairs[nameof(TestOptions.Mode)].IsOptional);

        options.SetOption(nameof(TestOptions.Mode), "Remote");
        Assert.False(options.GetPairs().Single(p => p.Name == nameof(TestOptions.Server)).IsOptional);
        Assert.Equal(3, options.GetPairs(false).Count());

        Assert.Throws<ArgumentException>(() => options.SetOption(nameof(TestOptions.Mode), "Elsewhere"));
        options.SetOption("NoSuchOption", "x");
        Assert.Throws<ArgumentException>(() => new EnumAllowedValuesAttribute(typeof(string)));
        Assert.True(new EnumAllowedValuesAttribute(typeof(SecurityType), SecurityType.Required).IsValid(SecurityType.Required));
    }

    [Fact]
    public void Extraction_WritesEntries_AndRefusesPathsOutsideTheFolder()
    {
        var root = Directory.CreateTempSubdirectory("fw-zip").FullName;
        try
        {
            var dest = Path.Combine(root, "dest");
            using (var archive = MakeZip(("bin/app.txt", "hello"), ("empty/", "")))
            {
                var reports = new List<ZipProgress>();
                archive.ExtractToDirectory(new ProductDefinition(), dest, new SyncProgress(reports.Add));
                Assert.Equal("hello", File.ReadAllText(Path.Combine(dest, "bin", "app.txt")));
                Assert.True(Directory.Exists(Path.Combine(dest, "empty")));
                Assert.Equal(new[] { 1, 2 }, reports.Select(r => r.Processed));
            }

            foreach (var evil in new[] { "../evil.txt", "../dest2/evil.txt" })
            {
                using var archive = MakeZip((evil, "x"));
                Assert.Throws<IOException>(() => archive.ExtractToDirectory(new ProductDefinition(), dest, new SyncProgress(_ => { })));
            }
            Assert.False(File.Exists(Path.Combine(root, "evil.txt")));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void Encryption_RoundTripsWithThePair_AndFailsWithAnotherKey()
    {
        using var rsa = RSA.Create(2048);
        using var other = RSA.Create(2048);
        var secret = EncryptionHelper.Encrypt("p@ss=word", rsa.ToXmlString(false));
        Assert.NotEqual("p@ss=word", secret);
        Assert.Equal("p@ss=word", EncryptionHelper.Decrypt(secret, rsa.ToXmlString(true)));
        Assert.ThrowsAny<CryptographicException>(() => EncryptionHelper.Decrypt(secret, other.ToXmlString(true)));
    }

    [Fact]
    public void Deployment_ThatFails_IsReportedAsFailed_WithAPackageWithoutFilesSelected()
    {
        var products = ResourceLoader.ProductDefinitions = Load();
        // The client's package has no Files, so it has no archive to count.
        Singleton<ConfigurationHelper>.Instance.ChangeProductSelection(products[1], true);
        var installer = new ProductInstaller();
        var results = new List<(bool, int)>();
        installer.OnDeployFinished += (success, exitCode) => results.Add((success, exitCode));

        installer.AddToDeployQueue([new("no-such-product", Path.GetTempPath())], InstallState.Install);
        installer.WaitUntilFinished();
        Singleton<ConfigurationHelper>.Instance.ChangeProductSelection(products[1], false);

        Assert.Equal([(false, (int)ErrorCodes.CommandError)], results);
    }

    [Fact]
    public void Uninstall_WithoutRootFolder_DeletesOnlyTheProductsOwnFiles()
    {
        var location = Directory.CreateTempSubdirectory("fw-uninstall").FullName;
        var agent = Load()[0];
        agent.RootFolder = string.Empty;
        foreach (var file in new[] { "agent.exe", "a.json", "Server/server.exe" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(location, file))!);
            File.WriteAllText(Path.Combine(location, file), "x");
        }

        typeof(ProductInstaller).GetMethod("DefaultUninstallHandler", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(new ProductInstaller(), [location, agent]);

        Assert.Equal([Path.Combine(location, "Server", "server.exe")], Directory.GetFiles(location, "*", SearchOption.AllDirectories));
        Directory.Delete(location, true);
    }

    [Fact]
    public void SecurityOption_CanBeAddedToTheSettingsItIsWrittenTo()
    {
        using var rsa = RSA.Create(2048);
        using var certificate = new CertificateRequest("CN=service.example", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1));
        var settings = new System.Text.Json.Nodes.JsonObject
        {
            ["Certificate"] = new ConfigurationHelper { SelectedCertificate = certificate }.GetSecurityOptionAsJsonNode()
        };
        Assert.Equal("service.example", (string)settings["Certificate"]!["Subject"]!);
    }

    [Fact]
    public void Requirements_CheckInstalledSharedFrameworks()
    {
        var netCore = Requirement.Defaults.RuntimeNetCore8;
        Assert.Equal(RequirementStatus.Ok, netCore.GetStatus());
        if (!OperatingSystem.IsWindows())
        {
            Assert.Equal(RequirementStatus.Missing, Requirement.Defaults.RuntimeWindowsDesktop8.GetStatus());
        }
    }

    private static ZipArchive MakeZip(params (string Name, string Content)[] entries)
    {
        var stream = new MemoryStream();
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            foreach (var (name, content) in entries)
            {
                using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                writer.Write(content);
            }
        }
        stream.Position = 0;
        return new ZipArchive(stream);
    }

    private sealed class SyncProgress(Action<ZipProgress> report) : IProgress<ZipProgress>
    {
        public void Report(ZipProgress value) => report(value);
    }
}
