/*
 * Runs the built installer as a separate dotnet process for each command, then checks its exit
 * code, standard output and standard error. The commands covered are help and unknown commands,
 * list, requirements, the install, deployed and uninstall round trip, certificate modes, refused
 * arguments, option export and encryption, deployment files, debug mode and certificate listing.
 * Run reads the runtime config and installer dll paths from assembly metadata attributes. Each
 * test instance gets its own temp folder, and Dispose uninstalls everything before deleting that
 * folder, so a failing test leaves no recorded product behind for the next one.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Text.Json.Nodes;
using VideoOS.Installer.Framework.Deployment;
using VideoOS.Installer.Framework.Interop;
using VideoOS.Installer.Framework.UI.ViewModel;

namespace XUM.Installer.Tests;

/// <summary>
/// Each command run through the installer's start (Main → Startup.HandleStartup → the console
/// runner). The commands share the machine's record of installed products, so they run in one
/// class, one after another.
/// </summary>
public class InstallerCommandsTests : IDisposable
{
    /// <summary>
    /// The product ID that list, install and deployed print for the first product; uninstall uses
    /// it for selection.
    /// </summary>
    private const string AgentId = "5B0F6D0E-3C7A-4E55-9C1B-7D0A1E2F3A41";
    /// <summary>
    /// Values the agent needs. Leaving out CertificateMode is refused, as one of the bad-argument
    /// cases shows.
    /// </summary>
    private static readonly string[] AgentOptions = { "ServerAddress=localhost", "CertificateMode=CertificateAuthority" };
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder.
    /// </summary>
    private readonly string _temp = Directory.CreateTempSubdirectory("xum-tests").FullName;

    // The product records are also read in process, where they are kept under the installer's name.
    static InstallerCommandsTests() => InstallerTasksTests.LoadInstallerResources();

    /// <summary>
    /// The exit code is ignored here because uninstall all returns -2 when nothing is installed,
    /// which is the usual state after a test that cleaned up after itself.
    /// </summary>
    public void Dispose()
    {
        Run("uninstall", "all");
        Directory.Delete(_temp, true);
    }

    /// <summary>
    /// Single throws if the key is absent or appears twice, so a misconfigured test project fails
    /// at its first Run.
    /// </summary>
    private static string Metadata(string key) => typeof(InstallerCommandsTests).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value!;

    private static (int ExitCode, string Output, string Error) Run(params string[] args)
    {
        // Uses the host named in DOTNET_HOST_PATH when that variable is set, and otherwise uses
        // dotnet from PATH.
        var startInfo = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        // dotnet exec --runtimeconfig runs the installer dll under that runtime config, and the
        // command arguments follow it. ArgumentList quotes each item, so paths containing spaces
        // survive.
        foreach (var arg in new[] { "exec", "--runtimeconfig", Metadata("RuntimeConfig"), Metadata("InstallerDll") }.Concat(args))
            startInfo.ArgumentList.Add(arg);
        using var process = Process.Start(startInfo)!;
        // Standard error is read asynchronously while standard output is read to the end. Reading
        // both synchronously can deadlock once the child fills the pipe it is not being read from.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // On Unix the exit code arrives as 0 to 255. Casting to sbyte maps 255 to -1 and 254 to
        // -2, which are the values the asserts expect on every platform.
        return ((sbyte)process.ExitCode, output, error.Result);
    }

    [Fact]
    public void Help_And_UnknownCommand_PrintUsage()
    {
        var help = Run("help");
        Assert.Equal(0, help.ExitCode);
        Assert.Contains("Usage: XUM.Installer <command>", help.Output);

        var unknown = Run("--bogus");
        // An unknown command exits with -1, names the command on standard error and still prints
        // usage on standard output.
        Assert.Equal(-1, unknown.ExitCode);
        Assert.Contains("Unknown command: --bogus", unknown.Error);
        Assert.Contains("Usage: XUM.Installer <command>", unknown.Output);
    }

    [Fact]
    public void List_NumbersTheThreeProductsWithTheirOptions()
    {
        var list = Run("list");
        Assert.Equal(0, list.ExitCode);
        // Products are numbered from 1 in list order; the same numbers are what Index= selects.
        Assert.Contains("[1] ExampleView Installation Manager Agent", list.Output);
        Assert.Contains("[2] ExampleView Installation Manager Service", list.Output);
        Assert.Contains("[3] ExampleView Installation Manager Client", list.Output);
        Assert.Contains($"ID={AgentId}", list.Output);
        Assert.Contains("Options: ServerAddress, CertificateMode, TrustedKey", list.Output);
    }

    [Fact]
    public void Requirements_CheckTheSharedFrameworks()
    {
        var result = Run("requirements");
        Assert.Contains("ExampleView Installation Manager Agent   Requirement: [Microsoft.AspNetCore.App 8] - [Ok]", result.Output);
        if (!OperatingSystem.IsWindows())
            Assert.Contains("Missing: Microsoft.WindowsDesktop.App 8!", result.Error);
    }

    [Fact]
    public void Install_Deployed_Uninstall_RoundTrip()
    {
        var location = Path.Combine(_temp, "install");
        // Index=1 picks the agent, and the installer files go under Location.
        var install = Run(new[] { "install", "Index=1", $"Location={location}" }.Concat(AgentOptions).ToArray());
        // On failure, the assert message carries both streams.
        Assert.True(install.ExitCode == 0, install.Output + install.Error);
        Assert.Contains($"ProductID: {AgentId}", install.Output);
        Assert.Contains("Done!", install.Output);

        // Every entry of the embedded archive is extracted into Location/Agent.
        using (var archiveStream = Assembly.LoadFile(Metadata("InstallerDll")).GetManifestResourceStream("XUM.Installer.Resources.Agent.zip"))
        {
            if (archiveStream != null)
            {
                using var archive = new ZipArchive(archiveStream);
                Assert.All(archive.Entries.Where(e => e.Name.Length > 0), e => Assert.True(File.Exists(Path.Combine(location, "Agent", e.FullName))));
            }
        }
        Assert.True(Directory.Exists(Path.Combine(location, "Agent")));

        var deployed = Run("deployed");
        Assert.Contains($"ExampleView Installation Manager Agent: ID={AgentId}", deployed.Output);
        Assert.Contains($"Location={location}", deployed.Output);
        // The UI's uninstall queues each installed product at its recorded location, as this command does.
        Assert.Contains(new KeyValuePair<string, string>(AgentId, location),
            InstallViewModel.GetDeployLocations(WindowsHelper.GetInstalledProductsDefinitions(), InstallState.Uninstall));

        // Uninstalling by ID removes the whole Location folder and its record, after which
        // uninstall all finds nothing and returns -2.
        var uninstall = Run("uninstall", $"ID={AgentId}");
        Assert.Equal(0, uninstall.ExitCode);
        Assert.False(Directory.Exists(location));
        Assert.DoesNotContain(AgentId, Run("deployed").Output);
        Assert.Equal(-2, Run("uninstall", "all").ExitCode);
    }

    [Fact]
    public void Install_ServiceWithSelfSignedCertificate_PrintsTheTrustedKey()
    {
        var install = Run("install", "Index=2", $"Location={Path.Combine(_temp, "server")}", "CertificateMode=SelfSigned");
        Assert.True(install.ExitCode == 0, install.Output + install.Error);
        // The trusted key is printed as 128 upper-case hex characters.
        Assert.Matches("Trusted Key: [0-9A-F]{128}", install.Output);
        Assert.Equal(0, Run("uninstall", "Index=2").ExitCode);
    }

    [Fact]
    public void Install_RefusesBadArguments()
    {
        // All cases share one location, and none may create it, which is checked after the loop.
        var location = $"Location={Path.Combine(_temp, "refused")}";
        // A value the options refuse is not caught by the command: the run ends with that error.
        (string[] Args, int? ExitCode, string Message)[] cases =
        {
            (new[] { "install", location }.Concat(AgentOptions).ToArray(), -1, "Missing selected product!"),
            (new[] { "install", "Index=1", location, "ServerAddress=localhost" }, -1, "Missing value for option:[CertificateMode]!"),
            (new[] { "install", "Index=1", location, "Bogus=1" }.Concat(AgentOptions).ToArray(), -1, "Unknown arguments: Bogus=1"),
            (new[] { "install", "Index=1" }.Concat(AgentOptions).ToArray(), -1, "Missing required parameter location"),
            (new[] { "install", "Index=1", location, "ServerAddress=localhost", "CertificateMode=selfsigned" }, null, "Invalid value [selfsigned] for property CertificateMode"),
        };
        foreach (var (args, exitCode, message) in cases)
        {
            var result = Run(args);
            // A null expected code accepts any non-zero exit, and the message must appear on
            // standard error. In the last case, the lower-case selfsigned is refused, so option
            // values are case-sensitive.
            Assert.True((exitCode == null ? result.ExitCode != 0 : result.ExitCode == exitCode) && result.Error.Contains(message), string.Join(" ", args) + ": " + result.Error);
        }

        if (!OperatingSystem.IsWindows())
        {
            // Away from Windows, installing the third product is refused with -2 because its
            // desktop runtime is missing, and this happens before anything is written.
            var client = Run("install", "Index=3", location);
            Assert.Equal(-2, client.ExitCode);
            Assert.Contains("Missing: Microsoft.WindowsDesktop.App 8!", client.Error);
        }
        Assert.False(Directory.Exists(Path.Combine(_temp, "refused")));
    }

    [Fact]
    public void ExportOptions_EncryptOptions_DeploymentFile()
    {
        var exported = Path.Combine(_temp, "options.json");
        // exportoptions writes one entry per product with its option names. Without a target path,
        // the run exits with -1.
        Assert.Equal(0, Run("exportoptions", exported).ExitCode);
        var products = JsonNode.Parse(File.ReadAllText(exported))!.AsArray();
        // The agent's export holds ServerAddress and CertificateMode, but not TrustedKey, which
        // list shows.
        Assert.Equal(new[] { "ServerAddress", "CertificateMode" }, products[0]!["Options"]!.AsArray().Select(o => (string)o!["Name"]!));
        Assert.Equal(-1, Run("exportoptions").ExitCode);

        // The exported (empty) values are refused by the options.
        var encrypted = Path.Combine(_temp, "options.encrypted.json");
        // The exported values are empty, and the CertificateMode check refuses an empty string, so
        // encryption stops with -2.
        var refused = Run("encryptoptions", exported, encrypted);
        Assert.Equal(-2, refused.ExitCode);
        Assert.Contains("Invalid value [] for property CertificateMode", refused.Error);

        products[0]!["Options"] = new JsonArray(
            new JsonObject { ["Name"] = "ServerAddress", ["Value"] = "localhost" },
            new JsonObject { ["Name"] = "CertificateMode", ["Value"] = "CertificateAuthority" });
        // Index 2 is removed before index 1 so that the lower index still points at the same
        // product, leaving only the agent.
        products.RemoveAt(2);
        products.RemoveAt(1);
        File.WriteAllText(exported, products.ToJsonString());
        Assert.Equal(0, Run("encryptoptions", exported, encrypted).ExitCode);
        var options = JsonNode.Parse(File.ReadAllText(encrypted))![0]!["Options"]!.AsArray();
        // ServerAddress is still readable as plain text after encryption.
        Assert.Equal("localhost", (string)options.Single(o => (string)o!["Name"]! == "ServerAddress")!["Value"]!);

        var location = Path.Combine(_temp, "fromfile");
        // deploymentfile exits with -1 without a Location, and with a file that does not exist.
        Assert.Equal(-1, Run("deploymentfile", encrypted).ExitCode);
        Assert.Equal(-1, Run("deploymentfile", Path.Combine(_temp, "missing.json"), $"Location={location}").ExitCode);
        var deploy = Run("deploymentfile", encrypted, $"Location={location}");
        Assert.Equal(0, deploy.ExitCode);
        Assert.Contains($"Location={location}", Run("deployed").Output);
        // With a product installed, uninstall all returns 0 and removes its folder.
        Assert.Equal(0, Run("uninstall", "all").ExitCode);
        Assert.False(Directory.Exists(location));
    }

    [Fact]
    public void DebugMode_SwitchesOnAndOff_ShowCertificates_Lists()
    {
        // Each Run is a new process, so the status reads show that the switch persists between
        // runs.
        Assert.Contains("Debug Mode: ON", Run("debugmode", "on").Output);
        Assert.Contains("Debug Mode Status: ON", Run("debugmode").Output);
        Assert.Contains("Debug Mode: OFF", Run("debugmode", "off").Output);
        Assert.Contains("Debug Mode Status: OFF", Run("debugmode").Output);

        var certificates = Run("showcertificates");
        Assert.Equal(0, certificates.ExitCode);
        Assert.Contains("Machine Certificates", certificates.Output);
    }
}
