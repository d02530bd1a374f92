/*
 * Writes the silent runner's console output: the header, errors, and the usage with examples. It
 * also lists the products this installer carries and those installed on the machine. The carried
 * products come from ResourceLoader.ProductDefinitions and the installed ones from WindowsHelper,
 * and both listings print each product's ID, code and version.
 */
using VideoOS.Installer.Framework.Deployment;
using VideoOS.Installer.Framework.Interop;
using VideoOS.Installer.Framework.Utilities;

namespace VideoOS.Installer.Framework;

/// <summary>
/// Console texts of the silent runner: header, errors, usage and product lists.
/// </summary>
public static class ConsoleHelper
{
    public static void PrintHeader()
    {
        Console.WriteLine($"{InstallerResources.BrandName} {InstallerResources.ProductName} Installer {InstallerResources.ProductVersion}");
        Console.WriteLine(ResourceLoader.GetCompileTimeStamp());
        Console.WriteLine();
    }

    public static void PrintError(string message)
    {
        // The current color is saved and restored afterwards, so later normal output is not
        // printed in red.
        var color = Console.ForegroundColor;
        Console.ForegroundColor = ConsoleColor.Red;
        // Errors go to standard error and stay visible when standard output is redirected.
        Console.Error.WriteLine("Error: " + message);
        Console.ForegroundColor = color;
    }

    /// <summary>
    /// Prints the usage; a given argument is named first as the unknown command.
    /// </summary>
    public static void PrintUsage(string? invalidArgument)
    {
        // Null and empty both skip the error line, so PrintUsage(null) prints only the usage.
        if (!string.IsNullOrEmpty(invalidArgument))
        {
            PrintError($"Unknown command: {invalidArgument}");
        }

        // Falls back to "installer" when there is no entry assembly.
        var exe = ResourceLoader.EntryAssembly?.GetName().Name ?? "installer";
        Console.WriteLine($"Usage: {exe} <command> [arguments]");
        Console.WriteLine();
        Console.WriteLine("Commands:");
        Console.WriteLine("  help                                  Show this text");
        Console.WriteLine("  list                                  List the products with their index, ID, code and options");
        Console.WriteLine("  deployed                              List the installed products");
        Console.WriteLine("  install ID=|Index=|Code= Location= [Option=Value ...]");
        Console.WriteLine("                                        Install one product into Location with its options");
        Console.WriteLine("  uninstall ID=|Index=|Code=|all        Uninstall installed products");
        Console.WriteLine("  exportoptions <file>                  Write the products' options to a JSON file");
        Console.WriteLine("  encryptoptions <in> <out>             Write the options file with secrets encrypted");
        Console.WriteLine("  deploymentfile <file> Location=       Install the products named in an options file");
        Console.WriteLine("  requirements                          Check the products' requirements");
        Console.WriteLine("  debugmode [on|off]                    Show or switch the debug mode");
        Console.WriteLine("  showcertificates                      List the machine's valid certificates");
        Console.WriteLine("  --ui [--showconsole]                  Start the user interface");
        Console.WriteLine();
        // The examples are always appended, so the usage shown for an unknown command ends with
        // them too.
        PrintExamples();
    }

    public static void PrintExamples()
    {
        var exe = ResourceLoader.EntryAssembly?.GetName().Name ?? "installer";
        Console.WriteLine("Examples:");
        Console.WriteLine($"  {exe} install Index=1 Location=\"C:\\Program Files\\Product\" Option=Value");
        Console.WriteLine($"  {exe} install ID=<product id> Location=/opt/product");
        Console.WriteLine($"  {exe} uninstall all");
        Console.WriteLine($"  {exe} exportoptions options.json");
        Console.WriteLine($"  {exe} encryptoptions options.json options.encrypted.json");
        Console.WriteLine($"  {exe} deploymentfile options.encrypted.json Location=/opt/product");
    }

    /// <summary>
    /// Lists the products this installer carries, numbered from 1 as Index= reads them.
    /// </summary>
    public static void ProcessList()
    {
        var index = 0;
        foreach (var product in ResourceLoader.ProductDefinitions)
        {
            // Incremented before the line is written, so three products print as [1], [2] and [3].
            index++;
            Console.WriteLine($"[{index}] {product.Name}");
            Console.WriteLine($"    ID={product.ProductId}, Code={product.UpgradeCode}, Version={product.Version}");
            // When Options is null or GetPairs yields nothing, the Options line is left out. Only
            // the option names are printed, never their values.
            var options = product.Options?.GetPairs(false);
            if (options != null && options.Any())
            {
                Console.WriteLine($"    Options: {string.Join(", ", options.Select(o => o.Name))}");
            }
        }
    }

    /// <summary>
    /// Lists the installed products with their install location.
    /// </summary>
    public static void ProcessDeployed()
    {
        // Materialized once, so the empty check and the loop work on the same list.
        var installed = WindowsHelper.GetInstalledProductsDefinitions().ToList();
        if (installed.Count == 0)
        {
            Console.WriteLine("No installed products.");
            return;
        }

        foreach (var product in installed)
        {
            // A null InstallLocation prints as an empty Location=.
            Console.WriteLine($"{product.Name}: ID={product.ProductId}, Code={product.UpgradeCode}, Version={product.Version}, Location={product.InstallLocation}");
        }
    }

    /// <summary>
    /// Sends Enter to the attached console so its prompt shows again after the installer ends.
    /// </summary>
    public static void SendEnterKey()
    {
        ConsoleApi.SendEnterKey();
    }
}
