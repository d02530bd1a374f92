/*
 * Loads the product configuration, the EULA text and build details embedded in the entry assembly,
 * and keeps them as static state. Initialize runs the loading once: it reads the configuration
 * text, picks a format from its config_version value, builds ProductDefinitions, and then derives
 * InstallerHandlers and BuildDetails from them. Until Initialize runs, those properties hold empty
 * defaults. Resources are matched by name suffix, so a fully qualified manifest name matches the
 * short constants below.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using VideoOS.Installer.Framework.Build;
using VideoOS.Installer.Framework.Deployment;
using VideoOS.Installer.Framework.Oem;
using VideoOS.Installer.Framework.Serialization;

namespace VideoOS.Installer.Framework.Utilities;

/// <summary>
/// Loading application resources.
/// </summary>
public static class ResourceLoader
{
    /// <summary>
    /// SaltName, PepperName and BuildDetailsName are resource name suffixes. CompileTimeName serves
    /// both as a JSON property in the configuration and as a resource suffix.
    /// </summary>
    internal const string SaltName = "salt";
    internal const string PepperName = "pepper";
    internal const string CompileTimeName = "CompileTime";
    internal const string BuildDetailsName = "BuildDetails";

    internal const string SelfContainedApp = "SELFCONTAINED";

    private const string EulaKeyWord = "EULA";

    /// <summary>
    ///   The Product configuration.
    /// </summary>
    public const string ProductsConfig = "Products.config";
    /// <summary>
    ///   The Product configuration json.
    /// </summary>
    public const string ProductsConfigJson = "ProductsConfig.json";
    /// <summary>
    /// Resources are read from the process's entry assembly, not from this library's assembly, so
    /// the executable must embed them.
    /// </summary>
    private static readonly Assembly _assembly = Assembly.GetEntryAssembly()!;
    private static bool _isInitialized = false;

    /// <summary>
    ///   Installer handlers.
    /// </summary>
    public static Dictionary<string, InstallerHandler> InstallerHandlers { get; set; } = new();

    /// <summary>
    ///   Product information.
    /// </summary>
    public static List<ProductDefinition> ProductDefinitions { get; set; } = new();

    /// <summary>
    ///   Eula text stream.
    /// </summary>
    public static Stream EulaFileStream { get; private set; } = Stream.Null;

    /// <summary>
    ///   Build details.
    /// </summary>
    public static BuildDetails BuildDetails { get; private set; } = new();

    /// <summary>
    ///  The entry assembly.
    /// </summary>
    public static Assembly EntryAssembly => _assembly;

    /// <summary>
    ///   Embedded resource names.
    /// </summary>
    public static string[] EmbeddedResourceNames =>
        _assembly.GetManifestResourceNames();

    /// <summary>
    ///   Initializes the ResourceLoader and loads build details and compile time.
    /// Run once before accessing any other information.
    /// </summary>
    public static void Initialize()
    {
        // The flag is set only after every step succeeds, so a call that threw leaves it false and
        // the next call starts over from the top.
        if (_isInitialized)
        {
            return;
        }

        var product = ReadProductsConfigResource();
        // Uses the first manifest name that contains EULA in any case and ends in ".rtf"; for
        // example, a name ending in "Resources.Eula.rtf" matches. The stream stays open in
        // EulaFileStream for later readers.
        var eulaName = EmbeddedResourceNames
                .Where(ern =>
                    ern.Contains(EulaKeyWord, StringComparison.OrdinalIgnoreCase) &&
                    ern.EndsWith(".rtf"))
                .FirstOrDefault() ??
            throw new ApplicationException("Missing embedded recourse for Eula!");

        EulaFileStream = _assembly.GetManifestResourceStream(eulaName);

        var json = JsonNode.Parse(product);
        // This key lookup is case-sensitive, unlike the one in GetCompileTimeStamp. A missing key
        // gives null, which selects the list format below.
        var configVersion = json?["config_version"]?.GetValue<string>();
        var compile = json?[CompileTimeName]?.GetValue<string>();
        DateTimeOffset.TryParseExact(compile, "O", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
        VideoOS.Installer.Framework.Oem.OemResourceManager.LoadEmbeddedOemResource();

        // Version "1.0" text goes to ProductConfigMapper. Any other or missing version is read as
        // a JSON list of ProductDefinition, and a literal null there throws.
        ProductDefinitions = (configVersion == "1.0")
            ? VideoOS.Installer.Framework.Build.ProductConfigMapper.LoadProductDefinitions(product)
            : JsonSerializer.Deserialize<List<ProductDefinition>>(product) ??
              throw new ApplicationException("No product definitions to process!");

        // ToDictionary throws ArgumentException when two definitions share a Name, so product
        // names must be unique.
        InstallerHandlers = ProductDefinitions.ToDictionary(
            k => k.Name,
            v => v.DeployHandler);

        // This must come after the ProductDefinitions assignment, because DetailsBuilder reads
        // BuildInfo from those definitions.
        BuildDetails = (configVersion == "1.0")
                        ? DetailsBuilder()
                        : GetFromJsonResource<BuildDetails>(BuildDetailsName);

        _isInitialized = true;
    }

    private static string ReadProductsConfigResource()
    {
        // Access embebded resource "Product.Config".
        var productName = EmbeddedResourceNames.FirstOrDefault(rn => rn.EndsWith(ProductsConfig));
        var result = string.Empty;

        // Products.config is preferred; ProductsConfig.json is tried only when no resource name
        // ends with the first. Both EndsWith checks are case-sensitive.
        if (string.IsNullOrEmpty(productName))
        {
            productName = EmbeddedResourceNames.FirstOrDefault(rn => rn.EndsWith(ProductsConfigJson));
        }

        if (string.IsNullOrEmpty(productName))
        {
            throw new ApplicationException("Missing embedded recourse for product configuration!");
        }

        using var productConfigStream = _assembly.GetManifestResourceStream(productName);

        if (productConfigStream == null)
        {
            throw new ApplicationException($"Failed to get stream for resource '{productName}'!");
        }

        var sr = new StreamReader(productConfigStream);
        result = sr.ReadToEnd();

        return result;
    }

    private static BuildDetails DetailsBuilder()
    {
        // Replaces the BuildDetails property as a side effect and returns the same object, which
        // Initialize then assigns again.
        BuildDetails = new BuildDetails();

        // If self contained - add to "Options".
        var withOptions = ProductDefinitions.Where(pd => pd.BuildInfo != null);

        foreach (var opt in withOptions)
        {
            // Keys are compared without regard to case, so a BuildInfo entry SelfContained = true
            // becomes Options[SELFCONTAINED] = true. When several products carry the key, the last
            // one in ProductDefinitions order wins.
            var selfContainedName = opt.BuildInfo!.Keys.FirstOrDefault(k => k.Equals(SelfContainedApp, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(selfContainedName))
            {
                if (opt.BuildInfo.TryGetValue(selfContainedName, out var value))
                {
                    BuildDetails.Options[SelfContainedApp] = value;
                }
            }
        }

        return BuildDetails;
    }

    /// <summary>
    /// Get stream by embedded resource name.
    /// </summary>
    /// <param name="name">Embedded resource name.</param>
    /// <returns>Stream or null.</returns>
    public static Stream? GetStreamByName(string name)
    {
        // Uses the first name that ends with the argument, ignoring case; for "salt", a name such
        // as "App.Keys.Salt" matches, and so does any longer name with that ending.
        var resource = _assembly.GetManifestResourceNames()
            .FirstOrDefault(rn =>
                rn.EndsWith(name, StringComparison.OrdinalIgnoreCase));

        return resource != null
            ? _assembly.GetManifestResourceStream(resource!)
            : null;
    }

    /// <summary>
    ///   Get information from a json embedded resource.
    /// </summary>
    /// <param name="resourceName">Name of resource</param>
    /// <typeparam name="T">Return type.</typeparam>
    /// <returns>Information of current type.</returns>
    /// <exception cref="ArgumentException">On missing resource.</exception>
    public static T? GetFromJsonResource<T>(string resourceName)
    {
        var resStream = GetStreamByName(resourceName) ??
            throw new ArgumentException($"No stream from resource '{resourceName}'!");

        using var sr = new StreamReader(resStream);
        {
            var content = sr.ReadToEnd();
            // Uses JsonExtender's shared options, so property names match case-sensitively, and
            // JSON text that is just null gives default(T).
            return content.FromJson<T>();
        }
    }

    /// <summary>
    ///   Get the compile time.
    /// </summary>
    /// <returns>A string with compile time or running host time.</returns>
    public static string GetCompileTimeStamp()
    {
        var cultureInfo = CultureInfo.InvariantCulture;
        var product = ReadProductsConfigResource();
        string? timeOfBuild = null;

        try
        {
            // Property lookup is case-insensitive here. Any parse or format failure is swallowed
            // so that the next source is tried.
            var json = JsonNode.Parse(product, new() { PropertyNameCaseInsensitive = true });
            var compile = json?[CompileTimeName]?.GetValue<string>();
            // The value must be in round-trip "O" format. It is converted to local time and
            // written in the sortable "s" pattern, yyyy-MM-ddTHH:mm:ss.
            var time = DateTimeOffset.ParseExact(compile!, "O", cultureInfo).ToLocalTime();
            timeOfBuild = time.ToString("s", cultureInfo);
        }
        catch (Exception)
        {
            // No such time...
        }

        if (string.IsNullOrEmpty(timeOfBuild))
        {
            // The second source is a resource whose name ends with CompileTime, read with the
            // lenient DateTime.Parse. Unlike the first source, a parse failure here throws out of
            // the method.
            var stream = GetStreamByName(CompileTimeName);
            if (stream != null)
            {
                var sr = new StreamReader(stream);
                string timeString = sr.ReadToEnd();
                timeOfBuild = DateTime.Parse(timeString, cultureInfo).ToString("s", cultureInfo);
            }
        }

        // The last fallback is the current local time, so a timestamp is returned even when no
        // compile time is embedded.
        timeOfBuild ??= DateTime.Now.ToString("s", cultureInfo);
        var result = "Compile Time: " + timeOfBuild;

        return result;
    }
}
