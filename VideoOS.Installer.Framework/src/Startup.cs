/*
 * Decides how the installer process runs and, in console mode, carries out one command-line
 * command. Initialize reads the first argument to set InstallerType and adds console and file
 * trace listeners. Configure stores the UI delegate and can replace the default silent delegate,
 * RunSilentWithConsole. HandleStartup picks the UI or silent path from flags and calls
 * StartupHelper, which in console mode opens or attaches a console, subscribes to ProductInstaller
 * events and then invokes the delegate. RunSilentWithConsole sends the parsed command to one
 * handler; handlers report failures only by setting ExitCode, which it returns as an int.
 * Initialize must run before HandleStartup, and Configure must run before it whenever the UI path
 * can be taken.
 */
using System.Diagnostics;
using System.Text.Json;

using VideoOS.Installer.Framework.Deployment;
using VideoOS.Installer.Framework.Interop;
using VideoOS.Installer.Framework.Logging;
using VideoOS.Installer.Framework.Utilities;

namespace VideoOS.Installer.Framework;

public class Startup
{
    /// <summary>
    /// Set from builder mode. On the UI path it turns the console on, and in StartupHelper it makes
    /// a new console be allocated instead of attaching to the parent's.
    /// </summary>
    private bool _showConsoleForBuildTime;
    private Func<string[], int> _uiBootAction;
    private Func<string[], int> _silentBootAction;
    /// <summary>
    /// In builder mode, starting with no arguments maps to Commands.Build instead of
    /// Commands.Install.
    /// </summary>
    private bool _isInBuilderMode;

    /// <summary>
    /// Starts at the zero value of ErrorCodes. Only the failure paths in the handlers and a failed
    /// deployment in OnDeployFinished ever assign it.
    /// </summary>
    public ErrorCodes ExitCode { get; private set; }

    /// <summary>
    /// RunSilentWithConsole replaces this with a ConsoleErrorHandling instance before it dispatches
    /// a command.
    /// </summary>
    public ErrorHandlingBase ErrorHandling { get; set; }

    /// <summary>
    /// Checks for the file on every read, so switching debug mode on or off with the DebugMode
    /// command takes effect without a restart.
    /// </summary>
    public static bool IsDebugMode {
        get {
            var debugIniFile = GetDebugIniFile();
            return File.Exists(debugIniFile);
        }
    }

    public InstallerType InstallerType { get; set; }

    /// <summary>
    /// Builds CommonApplicationData\VideoOS\&lt;BrandName&gt; &lt;ProductName&gt;
    /// Installer\debug.ini. IsDebugMode and ProcessDebugMode both use this path, so they always
    /// refer to the same file.
    /// </summary>
    private static string GetDebugIniFile()
    {
        var commonApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var videoOS = "VideoOS";
        var brandName = InstallerResources.BrandName + " " + InstallerResources.ProductName + " Installer";
        var settingsDir = Path.Combine(commonApplicationData, videoOS, brandName);
        var debugIniFile = Path.Combine(settingsDir, "debug.ini");
        return debugIniFile;
    }

    public void Initialize(string[] args, string brandName, string applicationName, bool isInBuilderMode)
    {
        _silentBootAction = RunSilentWithConsole;
        // This must be set before GetCommand runs below, because GetCommand reads it to choose
        // Build or Install when there are no arguments.
        _isInBuilderMode = isInBuilderMode;
        _showConsoleForBuildTime = isInBuilderMode;

        // An unrecognised first argument parses to Commands.Invalid, and that still makes the
        // process an Installer. Only the uninstall command yields Uninstaller.
        var command = GetCommand(args, out string inputArgument);
        // Started with the uninstall command (as the Control Panel entry does), it is the uninstaller.
        InstallerType = command == Commands.Uninstall ? InstallerType.Uninstaller : InstallerType.Installer;

        // From here on, every Trace.WriteLine goes to both the console logger and the log file.
        Trace.Listeners.Add(new VideoOS.Installer.Framework.Logging.ConsoleLogger());
        Trace.Listeners.Add(new FileLogger(brandName, applicationName, command));
    }

    /// <summary>
    /// Passing null, or leaving out silentBoot, keeps the RunSilentWithConsole default that
    /// Initialize set.
    /// </summary>
    public void Configure(Func<string[], int> uiBoot, Func<string[], int> silentBoot = null!)
    {
        _uiBootAction = uiBoot;

        if (silentBoot != null)
            _silentBootAction = silentBoot;
    }

    /// <summary>
    /// Flag matching is by prefix. No arguments, any --ui or any --useParentConsole argument
    /// selects the UI delegate. Otherwise --quiet runs the silent delegate without console setup,
    /// and anything else runs it with console setup. For example, "install Location=C:\P" matches
    /// neither flag, so it reaches the last branch with showConsole set to true.
    /// </summary>
    public void HandleStartup(string[] args)
    {
        var hasParentConsole = args.Any(a => a.StartsWith("--useParentConsole", StringComparison.OrdinalIgnoreCase));

        var runUi = (args.Length == 0 || args.Any(a => a.StartsWith("--ui", StringComparison.OrdinalIgnoreCase)) || hasParentConsole);
        if (runUi)
        {
            // Unlike the other flag checks, this StartsWith uses the default culture-sensitive,
            // case-sensitive comparison, so "--ShowConsole" does not match.
            var showConsole = args.Any(a => a.StartsWith("--showconsole")) || _showConsoleForBuildTime;            

            // Thrown when Configure was never called with a UI delegate.
            if (_uiBootAction == null) throw new InvalidOperationException("No action to execute!");
            StartupHelper(_uiBootAction, args, showConsole, hasParentConsole);
            return;
        }

        var runSilent = args.Any(a => a.StartsWith("--quiet", StringComparison.OrdinalIgnoreCase));
        if (runSilent)
        {
            if (_silentBootAction == null) throw new InvalidOperationException("No action to execute!");
            StartupHelper(_silentBootAction, args);
            return;
        }
        // This fallback runs the silent delegate inside a console, so progress and state events
        // get printed.
        if (_silentBootAction == null) throw new InvalidOperationException("No action to execute!");
        StartupHelper(_silentBootAction, args, true);
    }    

    /// <summary>
    /// Only the first argument counts. It is lowercased, stripped of dashes at both ends and parsed
    /// ignoring case. For example, "--Uninstall" becomes "uninstall" and then Commands.Uninstall.
    /// Enum.TryParse also accepts numeric text, so "3" parses to whatever member has the value 3.
    /// </summary>
    private Commands GetCommand(string[] args, out string inputArgument)
    {
        if (args == null || args.Length == 0)
        {
            // With no arguments, callers receive a null inputArgument.
            inputArgument = null!;
            if (_isInBuilderMode)
                return Commands.Build;
            else
                return Commands.Install;
        }

        var inputCommand = args.First();
        inputArgument = inputCommand;

        var hasInvalid = false;
        var stripped = inputCommand.ToLower();
        stripped = stripped.Trim('-');

        var result = Enum.TryParse<Commands>(stripped, true, out Commands parsedValue);
        hasInvalid = !result;

        // A failed parse becomes Invalid. RunSilentWithConsole's default branch then prints usage,
        // echoing the raw argument, and sets ArgumentError.
        if (hasInvalid) parsedValue = Commands.Invalid;

        return parsedValue;
    }

    /// <summary>
    /// Without showConsole it only invokes the action. With it, the action runs inside a console
    /// that has event handlers wired up first.
    /// </summary>
    private void StartupHelper(Func<string[], int> action, string[] args, bool showConsole = false, bool useParentConsole = false)
    {
        if (showConsole)
        {
            var isDebugShowConsole = useParentConsole == false && args.Any(a => a.StartsWith("--ui", StringComparison.OrdinalIgnoreCase));
            // A new console is allocated only when the parent console is not requested and either
            // --ui is present or builder mode is on. In every other case, AttachConsole(-1)
            // attaches to the parent process's console. For example, the silent fallback outside
            // builder mode attaches to the calling command window.
            if (useParentConsole == false && (isDebugShowConsole || _showConsoleForBuildTime))
                ConsoleApi.AllocConsole();
            else
                ConsoleApi.AttachConsole(-1);

            // Each handler is removed before it is added, so repeated StartupHelper calls leave
            // exactly one subscription per event. Removing a handler that was never added does
            // nothing.
            Singleton<ProductInstaller>.Instance.OnDeploymentProgress -= ProductInstaller_OnDeploymentProgress;
            Singleton<ProductInstaller>.Instance.OnDeployFinished -= ProductInstaller_OnDeployFinished;

            Singleton<ProductInstaller>.Instance.OnDeploymentProgress += ProductInstaller_OnDeploymentProgress;
            Singleton<ProductInstaller>.Instance.OnDeployFinished += ProductInstaller_OnDeployFinished;

            Singleton<ProductInstaller>.Instance.OnDeploymentStateChange -= ProductInstaller_OnDeploymentStateChange;
            Singleton<ProductInstaller>.Instance.OnDeploymentStateChange += ProductInstaller_OnDeploymentStateChange;

            Console.WriteLine();
            ConsoleHelper.PrintHeader();

            Console.WriteLine("Entered into console mode");

            // The int the delegate returns is discarded here. When the delegate is
            // RunSilentWithConsole, the same value stays readable through ExitCode.
            action.Invoke(args);

            // Runs for both allocated and attached consoles. When --useParentConsole was given,
            // the console is left untouched.
            if (useParentConsole == false)
            {
                ConsoleHelper.SendEnterKey();
                ConsoleApi.FreeConsole();
            }
        }
        else action.Invoke(args);
    }

    /// <summary>
    /// Sends deployment state text to the trace listeners added in Initialize, meaning the console
    /// and the log file.
    /// </summary>
    private void ProductInstaller_OnDeploymentStateChange(string taskDescription)
    {
        Trace.WriteLine(taskDescription);
    }

    /// <summary>
    /// HandleStartup sends empty argument lists to the UI path, so this throw is reached only when
    /// the delegate is called some other way. Resources and console error handling are set up
    /// before dispatch because the handlers read ResourceLoader.ProductDefinitions.
    /// </summary>
    private int RunSilentWithConsole(string[] args)
    {
        if (args == null || args.Length == 0)
        {
            ConsoleHelper.PrintError("Silent mode without arguments is not allowed!");
            throw new InvalidOperationException("Silent mode without arguments is not allowed!");
        }

        ResourceLoader.Initialize();

        ErrorHandling = new ConsoleErrorHandling();
        ErrorHandling.Initialize();

        var command = GetCommand(args, out string inputArgument);
        // Commands without a case here, including Build and Invalid, fall to default and produce
        // ArgumentError.
        switch (command)
        {
            case Commands.Help:
                ConsoleHelper.PrintUsage(null!);
                break;
            case Commands.List:
                ConsoleHelper.ProcessList();
                break;
            case Commands.Deployed:
                ConsoleHelper.ProcessDeployed();
                break;

            case Commands.Install:
                // Skip(1) drops the command word, so each handler sees only its own parameters.
                ProcessSilentInstall(args.Skip(1));
                break;
            case Commands.Uninstall:
                ProcessSilentUnInstall(args.Skip(1));
                break;

            case Commands.EncryptOptions:
                ProcessEncryptOptionsFile(args.Skip(1));
                break;
            case Commands.ExportOptions:
                ProcessGetOptionsFile(args.Skip(1));
                break;
            case Commands.DeploymentFile:
                ProcessInstallFromEncryptedOptionsFile(args.Skip(1));
                break;

            case Commands.Requirements:
                ProcessRequirements();
                break;

            case Commands.DebugMode:
                ProcessDebugMode(args.Skip<string>(1));
                break;

            case Commands.ShowCertificates:
                ProcessShowCertificates();
                break;

            default:
                ConsoleHelper.PrintUsage(inputArgument);
                ExitCode = ErrorCodes.ArgumentError;
                break;
        }

        return (int)ExitCode;
    }

    /// <summary>
    /// Prints the serial number, subject and validity dates of each certificate from
    /// CertificateHelper. It never changes ExitCode.
    /// </summary>
    private void ProcessShowCertificates()
    {
        var validCertificates = CertificateHelper.GetValidCertificates();            
        Console.WriteLine("Machine Certificates");
        foreach (var cert in validCertificates)
        {
            Console.WriteLine("=> Serial Number: " + cert.SerialNumber);
            Console.WriteLine("=> Subject Name : " + cert.SubjectName.Name);
            Console.WriteLine($"=> Valid Period : [{cert.NotBefore:yyyy-MM-dd} <-> {cert.NotAfter:yyyy-MM-dd}]");
            Console.WriteLine();
        }
    }

    /// <summary>
    /// With no parameters it only reports status. If any parameter equals "on", ignoring case, the
    /// file is created. Any other parameters delete the file, so "debugmode off" and "debugmode
    /// xyz" both turn debug mode off.
    /// </summary>
    private void ProcessDebugMode(IEnumerable<string> args)
    {
        var debugIniFile = GetDebugIniFile();

        if (args == null || args.Count() == 0)
        {
            Console.WriteLine("Debug Mode Status: " + (IsDebugMode ? "ON (" + debugIniFile + ")" : "OFF"));
            return;
        }

        var isDebugModeOn = args.Any<string>(a => (!string.IsNullOrEmpty(a) && a.Equals("on", StringComparison.OrdinalIgnoreCase)));
        if (isDebugModeOn)
        {
            // CreateDirectory also creates any missing parent folders, such as the VideoOS folder.
            if (Directory.Exists(Path.GetDirectoryName(debugIniFile)) == false)
                Directory.CreateDirectory(Path.GetDirectoryName(debugIniFile));
            File.Create(debugIniFile);
            Console.WriteLine("Debug Mode: ON (" + debugIniFile + ")");
            return;
        }

        //off...
        if (File.Exists(debugIniFile))
        {
            // When the file does not exist, nothing is printed or changed.
            Console.WriteLine("Debug Mode: OFF");
            File.Delete(debugIniFile);
        }
    }

    /// <summary>
    /// The requirement results are only printed through OnRequirementsCheck. The returned pass/fail
    /// value is ignored, so ExitCode stays unchanged even when something is missing. If
    /// ProductDefinitions is null, nothing happens.
    /// </summary>
    private void ProcessRequirements()
    {
        var productDefinitions = ResourceLoader.ProductDefinitions;
        if (productDefinitions != null)
        {
            ConfigurationHelper.WatchDog.CheckProductsRequirements(productDefinitions, OnRequirementsCheck);
        }
    }

    /// <summary>
    /// Writes a JSON array of ProductName/Options entries for every product definition. The output
    /// file is created first, so an unwritable path fails early with CommandError. If
    /// ProductDefinitions is null, the file is left empty.
    /// </summary>
    private void ProcessGetOptionsFile(IEnumerable<string> arguments)
    {
        var fileName = arguments.FirstOrDefault<string>();
        if (string.IsNullOrEmpty(fileName))
        {
            ConsoleHelper.PrintError("Required file name is missing!");
            ExitCode = ErrorCodes.ArgumentError;
            return;
        }

        // File.Create truncates an existing file, so a previous export at this path is lost even
        // if later steps write nothing.
        try { File.Create(fileName).Dispose(); }
        catch (Exception ex)
        {
            ConsoleHelper.PrintError($"Cannot create file with name: {fileName}, Error: {ex.Message}");
            ExitCode = ErrorCodes.CommandError;
            return;
        }

        if (ResourceLoader.ProductDefinitions != null)
        {
            var productsList = ResourceLoader.ProductDefinitions.ToList<ProductDefinition>();
            // Products whose Options is null get a null Options value, and WhenWritingNull leaves
            // that property out of the JSON entirely.
            var productsConfig = productsList.Select((p) => new ProductConfig() { ProductName = p.Name, Options = p.Options?.GetPairs()}).ToList();

            var jsonOptions = new JsonSerializerOptions()
            {
                WriteIndented = true,
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
            };

            var jsonData = JsonSerializer.Serialize(productsConfig, jsonOptions);
            File.WriteAllText(fileName, jsonData);
        }
    }

    /// <summary>
    /// Expects the JSON file name first and a Location= argument after it, for example "opts.json
    /// Location=C:\P". All matched products install to that one location after the requirement and
    /// validation checks pass. The call blocks until deployment finishes.
    /// </summary>
    private void ProcessInstallFromEncryptedOptionsFile(IEnumerable<string> arguments)
    {
        var fileName = arguments.FirstOrDefault<string>();
        if (string.IsNullOrEmpty(fileName))
        {
            ConsoleHelper.PrintError("Required file name argument is missing!");
            ExitCode = ErrorCodes.ArgumentError;
            return;
        }
        if (File.Exists(fileName) == false)
        {
            ConsoleHelper.PrintError($"Required file: [{Path.GetFullPath(fileName)}] does not exists!");
            ExitCode = ErrorCodes.ArgumentError;
            return;
        }

        // A null definition list means no product can match, so the command later fails with
        // "There is no selected product".
        var products = ResourceLoader.ProductDefinitions?.ToList<ProductDefinition>();

        List<ProductConfig> configData;
        try
        {
            var jsonData = File.ReadAllText(fileName);
            // AllowTrailingCommas accepts hand-edited files that have a comma after the last
            // element.
            configData = JsonSerializer.Deserialize<List<ProductConfig>>(jsonData, new JsonSerializerOptions() { AllowTrailingCommas = true })!;
        }
        catch (Exception ex)
        {
            ConsoleHelper.PrintError($"Cannot load JSON file: {fileName}, Error: {ex.Message}");
            ExitCode = ErrorCodes.CommandError;
            return;
        }
        List<ProductDefinition> selectedProducts = new();

        foreach (var config in configData)
        {
            // Matching product names ignores case here. ProcessEncryptOptionsFile compares names
            // case-sensitively. Entries with no matching definition are skipped silently.
            var item = products?.FirstOrDefault(pd => pd.Name.Equals(config.ProductName, StringComparison.OrdinalIgnoreCase));
            if (item != null)
            {
                selectedProducts.Add(item);
                if (item.Options != null && config != null)
                    item.Options.FromConfiguredOptions(config, item);
            }
        }

        // The location check comes before the empty-selection check, so a missing location is
        // reported first.
        var location = GetInstallLocation(arguments);
        if (string.IsNullOrEmpty(location))
        {
            ConsoleHelper.PrintError("Missing required parameter location and it's value!");
            ConsoleHelper.PrintExamples();
            ExitCode = ErrorCodes.ArgumentError;
            return;
        }

        if (selectedProducts.Count == 0)
        {
            ConsoleHelper.PrintError("There is no selected product for deployment action!");
            ConsoleHelper.PrintExamples();
            ExitCode = ErrorCodes.ArgumentError;
            return;
        }

        selectedProducts.ForEach((sp) => {
            Console.WriteLine($"Code: {sp.UpgradeCode}, ProductID: {sp.ProductId}, Version: {sp.Version}");
        });

        foreach (var item in selectedProducts)
        {
            // Products are marked selected before the requirement check, so OnRequirementsCheck
            // bases its padding width on just these products.
            Singleton<ConfigurationHelper>.Instance.ChangeProductSelection(item, true);
        }

        // Requirements are checked before validation. The first failure sets CommandError, and
        // nothing is queued.
        var isRequirementOk = ConfigurationHelper.WatchDog.CheckProductsRequirements(selectedProducts, OnRequirementsCheck);
        if (isRequirementOk == false)
        {
            ExitCode = ErrorCodes.CommandError;
            return;
        }
        var isValidationOk = ConfigurationHelper.WatchDog.CheckProductsValidation(selectedProducts, OnValidationFailed);
        if (isValidationOk == false)
        {
            ExitCode = ErrorCodes.CommandError;
            return;
        }

        // Every selected product is keyed by its ProductId and given the same install location.
        var installLocations = selectedProducts.Select((s) => new KeyValuePair<string, string>(s.ProductId, location));
        Singleton<ProductInstaller>.Instance.AddToDeployQueue(installLocations, InstallState.Install);
        // Blocks until deployment ends. A failure reaches ExitCode through
        // ProductInstaller_OnDeployFinished.
        Singleton<ProductInstaller>.Instance.WaitUntilFinished();
    }

    private void OnValidationFailed(ProductDefinition definition, string errorMessage)
    {
        ConsoleHelper.PrintError($"Validation Failed: [{definition.Name}], Error: {errorMessage}");
    }

    /// <summary>
    /// Pads product names to the longest name among the selected products, or among all definitions
    /// when none are selected. For example, with "Server" and "Mobile Server", "Server" is padded
    /// to 13 characters. A Missing status prints an error, and any other status prints a status
    /// line. Nothing prints when the product has no requirement list.
    /// </summary>
    private void OnRequirementsCheck(Requirement requirement, ProductDefinition productDefinition)
    {
        var selectedProducts = Singleton<ConfigurationHelper>.Instance.SelectedProducts;
        if (selectedProducts == null || !selectedProducts.Any())
        {
            selectedProducts = ResourceLoader.ProductDefinitions;
        }

        var maxNameLength = selectedProducts?.Max(p => p.Name.Length) ?? 0;

        var reqs = productDefinition.RequirementHandler?.Requirements;
        if (reqs != null)
        {
            var status = requirement.GetStatus();
            if (status == RequirementStatus.Missing)
            {
                ConsoleHelper.PrintError($"Missing product requirement for {productDefinition.Name.PadRight(maxNameLength)}!{Environment.NewLine}Missing: {requirement.Name}!");
            }
            else
            {
                Console.WriteLine($"{productDefinition.Name.PadRight(maxNameLength)} Requirement: [{requirement.Name}] - [{status}]");
            }
        }
    }

    /// <summary>
    /// Takes an input JSON file and an output file name. It applies the input's options to the
    /// matching product definitions and writes a fresh ProductConfig array to the output. Argument
    /// checks run before the output file is created, and that creation truncates any existing file
    /// before the input is even parsed.
    /// </summary>
    private void ProcessEncryptOptionsFile(IEnumerable<string> arguments)
    {
        var fileName = arguments.FirstOrDefault<string>();
        var outputFilename = arguments.Skip(1).FirstOrDefault<string>();
        if (string.IsNullOrEmpty(fileName))
        {
            ConsoleHelper.PrintError("Required file name is missing!");
            ExitCode = ErrorCodes.ArgumentError;
            return;
        }
        if (string.IsNullOrEmpty(outputFilename))
        {
            ConsoleHelper.PrintError("Required output file name is missing!");
            ExitCode = ErrorCodes.ArgumentError;
            return;
        }
        if (File.Exists(fileName) == false)
        {
            ConsoleHelper.PrintError($"File does not exists: {Path.GetFullPath(fileName)}!");
            ExitCode = ErrorCodes.CommandError;
            return;
        }

        try { File.Create(outputFilename).Dispose(); }
        catch (Exception ex)
        {
            ConsoleHelper.PrintError($"Cannot create file with name: {outputFilename}, Error: {ex.Message}");
            ExitCode = ErrorCodes.CommandError;
            return;
        }

        List<ProductConfig> configData;
        try
        {
            var jsonData = File.ReadAllText(fileName);
            configData = JsonSerializer.Deserialize<List<ProductConfig>>(jsonData, new JsonSerializerOptions() { AllowTrailingCommas = true })!;
        }
        catch (Exception ex)
        {
            ConsoleHelper.PrintError($"Cannot load JSON file: {fileName}, Error: {ex.Message}");
            ExitCode = ErrorCodes.CommandError;
            return;
        }

        // Name matching is exact and case-sensitive. Definitions not named in the input file are
        // left out of the output.
        var productsList = ResourceLoader.ProductDefinitions?
            .Where(pd => configData.Exists(cd => cd.ProductName == pd.Name))
            .ToList();

        // Throws only when ProductDefinitions is null. An empty match list passes and ends up
        // writing "[]".
        ArgumentNullException.ThrowIfNull(productsList, "productsList");

        try
        {
            foreach (var product in productsList)
            {
                var productConfig = configData.Where(cd => cd.ProductName == product.Name).FirstOrDefault();
                if (productConfig != null)
                {
                    // Every failure from FromConfiguredOptions is caught below and becomes
                    // CommandError. By then the output file already exists and is empty.
                    product.Options?.FromConfiguredOptions(productConfig);
                }
            }
        }
        catch (Exception ex)
        {
            ConsoleHelper.PrintError($"Cannot load options from file: {fileName} Error: {ex.Message}");
            ExitCode = ErrorCodes.CommandError;
            return;
        }

        // The output is built from deserialized copies, not the live definitions. Only what
        // ProductDefinition's JSON serialization carries reaches GetPairs below.
        var strData = JsonSerializer.Serialize(productsList);
        productsList = JsonSerializer.Deserialize<List<ProductDefinition>>(strData);

        ArgumentNullException.ThrowIfNull(productsList, "productsList");
        var productsConfig = productsList.Select((p) => new ProductConfig() { ProductName = p.Name, Options = p.Options?.GetPairs() }).ToList();

        var jsonOptions = new JsonSerializerOptions()
        {
            WriteIndented = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };    

        var jsonData2 = JsonSerializer.Serialize(productsConfig, jsonOptions);
        File.WriteAllText(outputFilename, jsonData2);
    }

    /// <summary>
    /// A sole "*" or "all" parameter selects every installed product, and each one is uninstalled
    /// from its own InstallLocation. Otherwise the ID=, Index= and Code= parameters pick products
    /// from the resource definitions.
    /// </summary>
    private void ProcessSilentUnInstall(IEnumerable<string> arguments)
    {
        var productsList = ResourceLoader.ProductDefinitions?.ToList<ProductDefinition>() ?? new List<ProductDefinition>();

        var args = arguments.ToArray();
        // For example, "uninstall all" gives ["all"] and selects everything. "uninstall all ID=x"
        // has two parameters, so it goes through GetSelectedProducts instead.
        var selectAll = args.Length == 1 && 
            args.Any((a) => a.Equals("*") || a.Equals("all", StringComparison.OrdinalIgnoreCase));

        var installedProducts = WindowsHelper.GetInstalledProductsDefinitions();

        // The check for installed products runs first, so CommandError results when nothing is
        // installed, even if selectors were given.
        if (installedProducts.Count() == 0)
        {
            ConsoleHelper.PrintError("There are no installed products on the system!");
            ExitCode = ErrorCodes.CommandError;
            return;
        }

        // Products chosen by selector come from the resource definitions and are not compared
        // against the installed list.
        var selectedProducts = !selectAll ? GetSelectedProducts(productsList, args) : installedProducts;
        if (selectedProducts.Any() == false)
        {
            ConsoleHelper.PrintError("There are no selected products!");
            ExitCode = ErrorCodes.ArgumentError;
            return;
        }

        Console.WriteLine("Selected Products:");
        selectedProducts.ToList<ProductDefinition>().ForEach((sp) => {
            Console.WriteLine($"Code={sp.UpgradeCode}, ProductID={sp.ProductId}, Version={sp.Version}");
        });
        var uninstallLocations = selectedProducts.Select((s) => new KeyValuePair<string, string>(s.ProductId, s.InstallLocation!));

        Singleton<ProductInstaller>.Instance.AddToDeployQueue(uninstallLocations, InstallState.Uninstall);
        Singleton<ProductInstaller>.Instance.WaitUntilFinished();
    }

    /// <summary>
    /// Installs exactly one product. Option values come from Name=value arguments, required options
    /// must appear, and any argument that is neither an option nor Location/Index/ID/Code is
    /// rejected. Option errors are reported before a missing location, and both come before the
    /// requirement and validation checks.
    /// </summary>
    private void ProcessSilentInstall(IEnumerable<string> arguments)
    {
        var productsList = ResourceLoader.ProductDefinitions?.ToList<ProductDefinition>() ?? new List<ProductDefinition>();

        var args = arguments.ToArray();
        // Only the first product found by GetSelectedProduct is used, even when several selectors
        // are given.
        var selectedProduct = GetSelectedProduct(productsList, args);

        if (selectedProduct == null)
        {
            ConsoleHelper.PrintError("Missing selected product!");
            ConsoleHelper.PrintExamples();
            ExitCode = ErrorCodes.ArgumentError;
            return;
        }

        var location = GetInstallLocation(arguments);

        if (selectedProduct.Options != null)
        {
            // Split with a limit of 2 keeps everything after the first "=". An argument with no
            // "=" gives one piece and a null value, so that option is not set.
            var options = selectedProduct.Options.GetPairs(false).ToArray();
            foreach (var item in options)
            {
                // If the same option name appears twice, the first occurrence wins.
                var parameters = args.Select(a => a.Split('=', 2)).Where(a => a.First().Equals(item.Name, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                if (parameters != null && parameters.Length > 0)
                {
                    string? value = parameters.Skip(1).FirstOrDefault();
                    // An argument such as "Key=abc=" splits into two pieces, "Key" and "abc=",
                    // so value is "abc=". Everything after the first "=" is kept as the value.
                    if (value != null)
                        selectedProduct.Options.SetOption(item.Name, value, selectedProduct, false);
                }
            }

            // The list is rebuilt with GetPairs() after values are applied, and that list drives
            // both the required-option check and the unknown-argument check. The required check
            // only tests whether an argument with that name exists, so a bare "Name" with no "="
            // passes it.
            options = selectedProduct.Options.GetPairs().ToArray();
            foreach (var item in options)
            {
                var parameters = args.Select(a => a.Split('=')).Where(a => a.First().Equals(item.Name, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                if (item.IsOptional == false)
                {                    
                    if (parameters == null || parameters.Length == 0)
                    {
                        var optName = item.Name;
                        ConsoleHelper.PrintError("Missing value for option:[" + optName + "]!");
                        ExitCode = ErrorCodes.ArgumentError;
                        return;
                    }
                }                
            }

            // An argument is unknown when the text before its first "=" matches no option name.
            // This check runs only when the product has Options, so a product without options
            // accepts any extra arguments.
            string[] unknownArguments = args.Where((a) => !options.Any((o) => a.Split('=')[0].Equals(o.Name, StringComparison.OrdinalIgnoreCase))).ToArray();
            var unknownArgumentsModified = unknownArguments.Where((a) =>
            {
                // These are prefix tests, so any argument starting with Location, Index, ID or
                // Code is accepted here, for example "IDX=1".
                var retVal = !a.StartsWith("Location", StringComparison.OrdinalIgnoreCase) &&
                             !a.StartsWith("Index", StringComparison.OrdinalIgnoreCase) &&
                             !a.StartsWith("ID", StringComparison.OrdinalIgnoreCase) &&
                             !a.StartsWith("Code", StringComparison.OrdinalIgnoreCase);
                return retVal;
            }).ToArray();

            if (unknownArgumentsModified != null && unknownArgumentsModified.Length > 0)
            {
                ConsoleHelper.PrintError("Unknown arguments: " + string.Join(", ", unknownArgumentsModified));
                ExitCode = ErrorCodes.ArgumentError;
                return;
            }
        }

        if (string.IsNullOrEmpty(location))
        {
            ConsoleHelper.PrintError("Missing required parameter location and it's value!");
            ConsoleHelper.PrintExamples();
            ExitCode = ErrorCodes.ArgumentError;
            return;
        }

        if (selectedProduct == null)
        {
            ConsoleHelper.PrintError("There is no selected product for deployment action!");
            ConsoleHelper.PrintExamples();
            ExitCode = ErrorCodes.ArgumentError;
            return;
        }

        // Checks run before ChangeProductSelection below. If nothing else is selected,
        // OnRequirementsCheck pads names to the longest of all definitions.
        var isRequirementOk = ConfigurationHelper.WatchDog.CheckProductsRequirements(new ProductDefinition[] { selectedProduct }, OnRequirementsCheck);
        if (isRequirementOk == false)
        {
            ExitCode = ErrorCodes.CommandError;
            return;
        }

        var isValidationOk = ConfigurationHelper.WatchDog.CheckProductsValidation(new ProductDefinition[] { selectedProduct }, OnValidationFailed);
        if (isValidationOk == false)
        {
            ExitCode = ErrorCodes.CommandError;
            return;
        }

        Singleton<ConfigurationHelper>.Instance.ChangeProductSelection(selectedProduct, true);

        Console.WriteLine($"Code: {selectedProduct.UpgradeCode}, ProductID: {selectedProduct.ProductId}, Version: {selectedProduct.Version}");

        var installLocations = new List<KeyValuePair<string, string>>() { new KeyValuePair<string, string>(selectedProduct.ProductId, location) };

        Singleton<ProductInstaller>.Instance.AddToDeployQueue(installLocations, InstallState.Install);
        Singleton<ProductInstaller>.Instance.WaitUntilFinished();

        // The trusted key is printed whenever DeploymentSettings holds one after waiting, whether
        // or not the deployment succeeded.
        if (Singleton<ConfigurationHelper>.Instance.DeploymentSettings.TryGetValue("TrustedKey", out string? trustedKey))
        {
            Console.WriteLine();
            Console.WriteLine("You have used self-signed certificate for server installation!");
            Console.WriteLine("You will need to add the following key to the agent installation!");
            Console.WriteLine("Trusted Key: " + trustedKey);
            Console.WriteLine();
        }
    }

    /// <summary>
    /// Only the current step counts are written, padded to three digits. For example, 7 of 120
    /// prints as "007/120".
    /// </summary>
    static void ProductInstaller_OnDeploymentProgress(string taskDescription,
                                                         int currentProgress,
                                                            int currentTotalProgress,
                                                         int globalProgress,
                                                            int globalTotalProgress)
    {
        Trace.WriteLine($"{taskDescription} {currentProgress:D3}/{currentTotalProgress:D3}");            
    }

    static void ProductInstaller_OnDeployFinished(bool success, int exitCode)
    {
        // A failed deployment ends the command with its error code instead of success.
        if (!success)
        {
            // This sets ExitCode on Singleton<Startup>.Instance. The value reaches
            // RunSilentWithConsole's return only when that singleton is the instance running the
            // command.
            Singleton<Startup>.Instance.ExitCode = (ErrorCodes)exitCode;
            return;
        }
        // On success ExitCode is left as it was.
        Trace.WriteLine($"Done!");
    }

    /// <summary>
    /// The last "Location=" argument, matched ignoring case, wins, and its value is everything
    /// after the first "=". For example, "Location=C:\a=b" gives "C:\a=b". A bare "Location" is
    /// ignored, and with no match the result is empty.
    /// </summary>
    private static string GetInstallLocation(IEnumerable<string> arguments)
    {
        var location = string.Empty;
        foreach (var arg in arguments)
        {
            var idx = arg.IndexOf('=');
            if (arg.StartsWith("Location=", StringComparison.OrdinalIgnoreCase))
            {
                location = arg.Substring(idx + 1);
            }
        }
        return location;
    }

    private static List<ProductDefinition> GetSelectedProducts(List<ProductDefinition> productsList, string[] args)
    {
        var selectedProducts = new List<ProductDefinition>();

        var productIDs = args.Where<string>((a) => a.StartsWith("ID=", StringComparison.OrdinalIgnoreCase) && a.IndexOf("ID=", StringComparison.OrdinalIgnoreCase) != -1).ToList<string>();
        var sProducts = new List<string>();
        var indexes = args.Where<string>((a) => a.StartsWith("Index=", StringComparison.OrdinalIgnoreCase) && a.IndexOf("Index=", StringComparison.OrdinalIgnoreCase) != -1).ToList<string>();
        var codes = args.Where<string>((a) => a.StartsWith("Code=", StringComparison.OrdinalIgnoreCase) && a.IndexOf("Code=", StringComparison.OrdinalIgnoreCase) != -1).ToList<string>();
        var sCodes = new List<string>();

        foreach (var item in productIDs)
        {
            var strippedText = item.Replace("ID=", string.Empty, StringComparison.OrdinalIgnoreCase);
            sProducts.AddRange(strippedText.Split(new[] { ',', ';' }));

            // A definition is selected when its ProductId appears anywhere in the whole argument
            // text, so "ID=a;b" selects the products with IDs a and b.
            var filteredProducts = ResourceLoader.ProductDefinitions?.Where((pd) => item.IndexOf(pd.ProductId, StringComparison.OrdinalIgnoreCase) != -1).Distinct().ToList();
            if (filteredProducts != null)
            {
                foreach (var product in filteredProducts)
                {
                    if (selectedProducts.Contains(product) == false)
                        selectedProducts.Add(product);
                }
            }
        }

        foreach (var item in indexes)
        {
            var strippedText = item.Replace("Index=", string.Empty, StringComparison.OrdinalIgnoreCase);
            // Indexes are 1-based, and int.Parse throws on non-numeric or empty pieces, such as
            // the trailing piece of "Index=1,". With three products, "Index=1;3" selects the first
            // and third. "Index=4" throws InvalidOperationException.
            var itemArray = strippedText.Split(new[] { ',', ';' }).Select<string, int>(int.Parse);
            foreach (var id in itemArray)
            {
                if ((id - 1) >= 0 && (id - 1) < productsList.Count)
                {
                    var product = productsList[id - 1];
                    if (selectedProducts.Contains(product) == false)
                        selectedProducts.Add(product);
                }
                else
                    throw new InvalidOperationException($"Invalid index value: {id}!");
            }
        }

        foreach (var item in codes)
        {
            var strippedText = item.Replace("Code=", string.Empty, StringComparison.OrdinalIgnoreCase);
            // sCodes keeps growing across Code= arguments, so earlier codes are processed again.
            // The Contains check keeps those repeats out of the result. new Guid throws
            // FormatException on malformed text.
            sCodes.AddRange(strippedText.Split(new[] { ',', ';' }));

            foreach (var code in sCodes)
            {
                var guid = new Guid(code);
                var filteredProducts = ResourceLoader.ProductDefinitions?.Where((pd) => pd.UpgradeCode.Equals(guid)).Distinct().ToList();
                if (filteredProducts != null)
                {
                    foreach (var product in filteredProducts)
                    {
                        if (selectedProducts.Contains(product) == false)
                            selectedProducts.Add(product);
                    }
                }
            }
        }

        // The order is ID matches first, then index matches, then code matches, with each product
        // included once.
        return selectedProducts;
    }

    /// <summary>
    /// Precedence is ID, then Index, then Code, and the first hit is returned. The value is trimmed
    /// of commas, semicolons, brackets and spaces, so "Index=[2]" gives productsList[1].
    /// </summary>
    private static ProductDefinition? GetSelectedProduct(List<ProductDefinition> productsList, string[] args)
    {
        var productIDs = args.Where<string>((a) => a.StartsWith("ID=", StringComparison.OrdinalIgnoreCase) && a.IndexOf("ID=", StringComparison.OrdinalIgnoreCase) != -1).ToList<string>();
        var indexes = args.Where<string>((a) => a.StartsWith("Index=", StringComparison.OrdinalIgnoreCase) && a.IndexOf("Index=", StringComparison.OrdinalIgnoreCase) != -1).ToList<string>();
        var codes = args.Where<string>((a) => a.StartsWith("Code=", StringComparison.OrdinalIgnoreCase) && a.IndexOf("Code=", StringComparison.OrdinalIgnoreCase) != -1).ToList<string>();

        // Try product ID first
        foreach (var id in productIDs)
        {
            var productId = id.Replace("ID=", string.Empty, StringComparison.OrdinalIgnoreCase).Trim(new[] { ',', ';', '[', ']', ' ' });
            // The argument text only has to contain the definition's ProductId. The first
            // definition in list order whose ID it contains is returned.
            var product = ResourceLoader.ProductDefinitions?.Where((pd) => productId.IndexOf(pd.ProductId, StringComparison.OrdinalIgnoreCase) != -1).FirstOrDefault();

            if (product != null)
            {
                return product;
            }
        }

        // Try Index
        foreach (var index in indexes)
        {
            var indexStr = index.Replace("Index=", string.Empty, StringComparison.OrdinalIgnoreCase).Trim(new[] { ',', ';', '[', ']', ' ' });
            // A numeric index out of range returns null at once, even if a later Code= argument
            // would match. Non-numeric index text is skipped.
            if (int.TryParse(indexStr, out int idx) && idx > 0 && idx <= productsList.Count)
            {
                return productsList[idx - 1];
            }
            else if (int.TryParse(indexStr, out int idx2))
            {
                ConsoleHelper.PrintError($"Invalid Index={idx2}");
                return null;
            }
        }

        // Try Code
        foreach (var code in codes)
        {
            var codeStr = code.Replace("Code=", string.Empty, StringComparison.OrdinalIgnoreCase).Trim(new[] { ',', ';', '[', ']', ' ' });
            // Malformed GUID text throws FormatException, and that exception propagates to the
            // caller.
            var guid = new Guid(codeStr);
            var product = ResourceLoader.ProductDefinitions?.Where((pd) => pd.UpgradeCode.Equals(guid)).FirstOrDefault();

            if (product != null)
            {
                return product;
            }
        }

        // A null result makes ProcessSilentInstall report "Missing selected product!" with
        // ArgumentError.
        return null;
    }
}
