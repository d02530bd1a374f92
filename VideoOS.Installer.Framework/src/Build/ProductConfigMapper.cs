/*
 * Turns a JSON build configuration into ProductDefinition objects, one for each element of its
 * top-level Product array. For each product it reads the plain fields and resolves the handler and
 * options classes by name from the entry assembly. Private helpers build the security definition
 * and the silent-mode list. Each package and its file list then become a Package with an
 * ArchiveInfo. Version strings first get the ProductVersion token replaced through
 * ValueSubstituter, and the brand and product name tokens from OemResourceManager are applied
 * afterwards to each package and to the product. Versions that don't parse fall back to a default
 * instead of failing, but a missing Product array throws.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using VideoOS.Installer.Framework.Deployment;
using VideoOS.Installer.Framework.Oem;
using VideoOS.Installer.Framework.Utilities;

namespace VideoOS.Installer.Framework.Build
{
    /// <summary>
    /// Maps JSON build configuration to strongly-typed ProductDefinition objects.
    /// </summary>
    public static class ProductConfigMapper
    {
        /// <summary>
        /// Parses product definitions from JSON configuration and maps them to strongly-typed objects.
        /// Supports compact arrays: Options, SilentModeInstructions, BuildInfo.
        /// </summary>
        /// <param name="configJson">The JSON configuration text.</param>
        /// <returns>List of ProductDefinition objects.</returns>
        public static List<ProductDefinition> LoadProductDefinitions(string configJson)
        {
            // The argument is parsed as JSON text, not read as a file path. Property lookups ignore
            // case.
            var root = JsonNode.Parse(configJson,
                new JsonNodeOptions { PropertyNameCaseInsensitive = true },
                default);
            // A missing or null Product key ends the load with the exception below. A Product
            // value that exists but isn't an array makes AsArray throw instead.
            var products = root?["Product"]?.AsArray();
            if (products == null)
                throw new InvalidOperationException("No 'Product' array found in config");
            // Both token values are read from the OEM resources once per call and reused for every
            // product and package in the ApplySubstitutions steps at the end of each loop.
            var tokens = new Dictionary<string, string>
            {
                ["BrandName"]   = OemResourceManager.GetResource<string>("Brand_Name"),
                ["ProductName"] = OemResourceManager.GetResource<string>("Product_Name")
            };

            // The ProductVersion value is resolved once per call and is an empty string when no
            // source supplies a version. It is substituted into version strings before they are
            // parsed.
            var versionTokens = new Dictionary<string, string>
            {
                ["ProductVersion"] = ResolveProductVersion()
            };

            var productDefinitions = new List<ProductDefinition>();

            foreach (var prod in products)
            {
                var productName = prod?["Name"]?.GetValue<string>() ?? string.Empty;
                var productId = prod?["ProductId"]?.GetValue<string>() ?? null;
                var productVersionRaw = prod?["Version"]?.GetValue<string>() ?? "1.0.0";
                var productVersionStr = ValueSubstituter.Substitute(productVersionRaw, versionTokens);
                var rootFolder = prod?["RootFolder"]?.GetValue<string>() ?? string.Empty;
                var packages = prod?["Packages"]?.AsArray();
                // A missing Version means 1.0.0, and any string that still fails Version.TryParse
                // after substitution also becomes 1.0.0, so a bad version never stops the load;
                // for example "x.y" yields 1.0.0.
                var parsedVersion = Version.TryParse(productVersionStr, out Version ver) ? ver : new Version(1, 0, 0);
                var deploymentHandlerTypeName = prod?["DeploymentHandler"]?.GetValue<string>() ?? null;
                var requirementHandlerTypeName = prod?["RequirementHandler"]?.GetValue<string>() ?? null;

                var optionsTypeName = prod?["Options"]?.GetValue<string>() ?? null;
                // Options, DeploymentHandler and RequirementHandler hold class names resolved in
                // the entry assembly. A missing or unknown name gives null rather than an error,
                // so DeployHandler and RequirementHandler may be null later.
                var productOptions = CreateInstanceByTypeName<BaseProductOptions>(optionsTypeName);
                // UpgradeCode is a new random Guid, so each load of the same config gives a
                // different code. Packages starts empty and is filled by the loop below.
                var productDefinition = new ProductDefinition(productId, productName, productOptions)
                {
                    Version = parsedVersion,
                    RootFolder = rootFolder,
                    Packages = new(),
                    UpgradeCode = Guid.NewGuid(),
                    InstallLocation = string.Empty,
                    DeployHandler = CreateInstanceByTypeName<InstallerHandler>(deploymentHandlerTypeName),
                    RequirementHandler = CreateInstanceByTypeName<RequirementHandler>(requirementHandlerTypeName),

                    ArchiveName = prod?["ArchiveName"]?.GetValue<string>() ?? null,

                    // Maps and arrays directly
                    SecurityDefinition = CreateSecurityDefinition(prod?["SecurityDefinition"]),
                    SilentModeInstructions = CreateSilentModeInstructions(prod?["SilentModeInstructions"]?.AsArray())
                };

                // BuildInfo is read only when it is a JSON object. Entries with null values are
                // dropped and the rest are stored as their ToString text.
                if (prod?["BuildInfo"] is JsonObject buildInfoObj)
                {
                    productDefinition.BuildInfo = buildInfoObj
                        .Where(kvp => kvp.Value != null)
                        .ToDictionary(kvp => kvp.Key, kvp => kvp.Value?.ToString() ?? string.Empty);
                }

                if (packages != null)
                {
                    foreach (var pkg in packages)
                    {
                        var pkgName = pkg?["packageId"]?.GetValue<string>() ?? string.Empty;
                        string? subFolder = pkg?["SubFolder"]?.GetValue<string>();
                        // A package with no Version of its own inherits the product's substituted
                        // version string. One that fails to parse falls back to the product's
                        // parsed version, e.g. product 2.1.0 with package version "bad" gives
                        // 2.1.0.
                        var pkgVersionRaw = pkg?["Version"]?.GetValue<string>() ?? productVersionStr;
                        var pkgVersionStr = ValueSubstituter.Substitute(pkgVersionRaw, versionTokens);
                        Version pkgVersion = Version.TryParse(pkgVersionStr, out Version v) ? v : parsedVersion;
                        var typeStr = pkg?["Type"]?.GetValue<string>() ?? string.Empty;
                        ApplicationType appType = ApplicationType.Content;
                        // Type is matched ignoring case. A missing or unrecognized value leaves
                        // the package as Content.
                        if (Enum.TryParse<ApplicationType>(typeStr, true, out ApplicationType parsedType))
                        {
                            appType = parsedType;
                        }

                        var mainApp = pkg?["MainApplication"]?.GetValue<string>() ?? string.Empty;

                        string? displayName = pkg?["DisplayName"]?.GetValue<string>() ?? null;
                        string? description = pkg?["Description"]?.GetValue<string>() ?? null;
                        var package = new Package(pkgName, appType)
                        {
                            SubFolder = subFolder,
                            Version = pkgVersion,
                            DisplayName = displayName,
                            Description = description
                        };
                        // Archive is assigned only when the package lists Files, and
                        // MainApplication is used only here. A package without a Files array keeps
                        // whatever Archive its constructor leaves.
                        var filesArray = pkg?["Files"]?.AsArray();
                        if (filesArray != null)
                        {
                            Dictionary<string, FileDetails> filesDict = new Dictionary<string, FileDetails>();
                            foreach (var fileNode in filesArray)
                            {
                                string entryName = fileNode?["EntryName"]?.GetValue<string>() ?? null;
                                string versionStr = fileNode?["Version"]?.GetValue<string>() ?? null;
                                Version? version = Version.TryParse(versionStr, out Version fileVer) ? fileVer : null;

                                // A missing Size counts as 0, and a missing or unparseable file
                                // Version is stored as null.
                                long size = fileNode?["Size"]?.GetValue<long>() ?? 0;
                                string hashValue = fileNode?["HashValue"]?.GetValue<string>() ?? null;

                                // Entries without an EntryName are skipped. A repeated EntryName
                                // makes Dictionary.Add throw ArgumentException, so names must be
                                // unique within one package.
                                if (!string.IsNullOrEmpty(entryName))
                                {
                                    package.Files.Add(entryName);
                                    filesDict.Add(entryName, new FileDetails
                                    {
                                        Version = version,
                                        Size = size,
                                    });
                                }
                            }
                            package.Archive = new ArchiveInfo(pkgName, filesDict, mainApp);
                        }

                        // OEM tokens are applied to the package before it joins the product, and
                        // to the product itself only after all its packages are added.
                        ValueSubstituter.ApplySubstitutions<OEMValueAttribute>(package, tokens);
                        productDefinition.Packages.Add(package);
                    }
                }

                ValueSubstituter.ApplySubstitutions<OEMValueAttribute>(productDefinition, tokens);
                productDefinitions.Add(productDefinition);
            }

            return productDefinitions;
        }

        /// <summary>
        /// Takes the first version found, in this order: the InstallerResources value, then the
        /// entry assembly's file version attribute, then its assembly name version. If none exists
        /// it returns an empty string.
        /// </summary>
        private static string ResolveProductVersion()
        {
            if (InstallerResources.ProductVersion is not null)
            {
                return InstallerResources.ProductVersion.ToString()!;
            }

            var asm = ResourceLoader.EntryAssembly;
            if (asm is not null)
            {
                // Preferred: AssemblyFileVersionAttribute (MSBuild <FileVersion>)
                var fileVersion = asm.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;
                if (!string.IsNullOrWhiteSpace(fileVersion))
                {
                    return fileVersion!;
                }

                // Fallback: AssemblyName.Version
                var asmVersion = asm.GetName().Version;
                if (asmVersion is not null)
                {
                    return asmVersion.ToString();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Null or empty entries are skipped. A null array gives an empty list, never null.
        /// </summary>
        private static List<string> CreateSilentModeInstructions(JsonArray? silentInstructionsArray)
        {
            var silentInstructions = new List<string>();
            if (silentInstructionsArray != null)
            {
                foreach (var instrNode in silentInstructionsArray)
                {
                    var instruction = instrNode?.GetValue<string>();
                    if (!string.IsNullOrEmpty(instruction))
                    {
                        silentInstructions.Add(instruction);
                    }
                }
            }
            return silentInstructions;
        }

        /// <summary>
        /// A missing SecurityDefinition gives a default instance rather than null. An absent
        /// SecurityType or CredentialType is parsed from "None", and FirewallInfo stays null unless
        /// its node exists.
        /// </summary>
        private static SecurityDefinition CreateSecurityDefinition(JsonNode? securityDefinitionNode)
        {
            if (securityDefinitionNode == null)
                return new SecurityDefinition();

            var securityTypeStr = securityDefinitionNode["SecurityType"]?.GetValue<string>() ?? "None";
            var credentialTypeStr = securityDefinitionNode["CredentialType"]?.GetValue<string>() ?? "None";

            // Parse to enums directly
            SecurityType securityType = SecurityType.None;
            CredentialType credentialType = CredentialType.None;
            Enum.TryParse(securityTypeStr, true, out securityType);
            Enum.TryParse(credentialTypeStr, true, out credentialType);

            FirewallInfo? firewallInfo = null;
            var firewallInfoNode = securityDefinitionNode["FirewallInfo"];
            if (firewallInfoNode != null)
            {
                var portDefinition = firewallInfoNode["PortDefinition"]?.GetValue<string>() ?? string.Empty;
                // PortDefinition defaults to an empty string. A missing NetworkProfile is parsed
                // from "NotApplicable", ignoring case.
                var networkProfileStr = firewallInfoNode["NetworkProfile"]?.GetValue<string>() ?? "NotApplicable";

                FirewallNetwork networkProfile = FirewallNetwork.NotApplicable;
                Enum.TryParse(networkProfileStr, true, out networkProfile);

                firewallInfo = new FirewallInfo(portDefinition, networkProfile);
            }

            return new SecurityDefinition
            {
                SecurityType = securityType,
                CredentialType = credentialType,
                FirewallInfo = firewallInfo
            };
        }

        /// <summary>
        /// Returns the first type in the entry assembly whose simple Name equals typeName and which
        /// derives from T; namespaces are not compared, and T itself never matches. An empty name
        /// or no match gives null. The type found needs a public parameterless constructor for
        /// Activator.CreateInstance.
        /// </summary>
        public static T? CreateInstanceByTypeName<T>(string? typeName) where T : class
        {
            if (string.IsNullOrEmpty(typeName))
            {
                return null;
            }

            var typeInEntryAssembly = Assembly.GetEntryAssembly()?.GetLoadableTypes().FirstOrDefault(t => t.IsSubclassOf(typeof(T)) && t.Name == typeName);

            if (typeInEntryAssembly == null)
            {
                return null;
            }

            return Activator.CreateInstance(typeInEntryAssembly) is T instance ? instance : null;
        }
    }
}
