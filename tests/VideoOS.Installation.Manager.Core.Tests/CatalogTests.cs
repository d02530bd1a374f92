/*
 * Checks how ProductsMetadata reads a product catalog. Product entries resolve references to
 * shared installer frameworks, wizard plug-ins and requirements, and grouped metadata/versions
 * entries expand into one product per version. ProductMetadataFilter and ProductMetadataGrouping
 * then filter, prune and regroup the result. Broken references, cycles and malformed sections must
 * make the read throw.
 */
using System.Text.Json.Nodes;
using VideoOS.Installation.Manager.Core.ProductDetails;

namespace VideoOS.Installation.Manager.Core.Tests;

public class CatalogTests
{
    /// <summary>
    /// The msi framework extends base. The products cover a plain entry with overrides, a
    /// metadata/versions group, an entry of another brand and a number that is not a product.
    /// </summary>
    private const string Catalog = """
    {
      "schemaVersion": "2.0", "contentVersion": "3.1",
      "installerFrameworks": {
        "base": { "name": "base", "installCommand": "--quiet", "logPathArgument": "--log" },
        "msi": { "extends": "base", "uninstallCommand": "--uninstall --quiet" }
      },
      "wizardPlugins": { "Vendor": { "name": "Vendor", "pluginId": "vendor.wizard", "assemblyFileName": "Vendor.Wizard", "minSdkVersion": "1.0" } },
      "requirements": { "ram": { "minRamGb": 8, "isCritical": true } },
      "products": [
        { "name": "Recorder", "productId": "rec", "version": "1.0.0.0", "componentType": "recordingserver", "framework": "msi",
          "installCommand": "--own", "brands": ["ExampleView"], "dependencies": [{ "productId": "MGMT" }, { "productId": "gone" }, {}],
          "wizardPlugin": { "use": "vendor", "minSdkVersion": "2.0" }, "requirements": { "ram": { "minRamGb": 16 } },
          "uninstallPath": { "type": "Registry", "scanRegexPattern": "^Recorder" } },
        { "metadata": { "name": "Management", "productId": "mgmt", "componentType": "ManagementServer", "installExperience": "calbevia" },
          "versions": { "2.0.0.0": { "fileName": "m2.exe" }, "2.1.0.0": { "fileName": "m21.exe", "isDemo": true } } },
        { "name": "Other brand", "productId": "ob", "version": "1.0", "brands": ["Else"], "componentType": "Nonsense" },
        42
      ]
    }
    """;

    [Fact]
    public void Catalog_is_resolved_expanded_filtered_and_compacted()
    {
        var catalog = ProductsMetadata.Deserialize(Catalog)!;
        Assert.True(catalog.IsSchemaSupported());
        Assert.True(catalog.HasNewerContentThan(new Version(3, 0)));
        // There are four products: the group yields one per version, and 42 is not read as a
        // product.
        Assert.Equal(new[] { "1.0.0.0", "2.0.0.0", "2.1.0.0", "1.0" }, catalog.Products.Select(p => p.Version));

        var recorder = catalog.Products[0];
        // The product's own install command wins, the uninstall command comes from msi, and the
        // log path argument is inherited from base through extends.
        Assert.Equal(("--own", "--uninstall --quiet", "--log"), (recorder.InstallCommand, recorder.UninstallCommand, recorder.LogPathArgument));
        Assert.Equal(ProductComponentType.RecordingServer, recorder.GetKnownComponentType());
        var plugin = recorder.GetWizardPlugin()!.ToDescriptor();
        // The reference "vendor" finds the "Vendor" entry despite the case difference, and the
        // product's minSdkVersion 2.0 replaces the catalog's 1.0.
        Assert.Equal(("vendor.wizard", "Vendor.Wizard", "2.0"), (plugin.PluginId, plugin.AssemblyFileName, plugin.MinSdkVersion));
        Assert.Equal(UninstallPathType.Registry, recorder.UninstallPath!.Type);
        // The unknown component type "Nonsense" gives null instead of an error.
        Assert.Null(catalog.Products[3].GetKnownComponentType());

        var managed = catalog.Products[1];
        Assert.Equal(("mgmt", "m2.exe", ProductInstallExperience.Calbevia), (managed.ProductId, managed.FileName, managed.GetInstallExperience()));

        // Brand matching ignores case, and the product whose only brand is Else is dropped.
        var forBrand = ProductMetadataFilter.FilterForBrand(catalog.Products, "exampleview");
        Assert.DoesNotContain(forBrand, p => p.ProductId == "ob");
        var forChannel = ProductMetadataFilter.FilterForChannel(forBrand, "production");
        Assert.DoesNotContain(forChannel, p => p.IsDemo);
        // For the Preview channel nothing is filtered, and the same list instance comes back.
        Assert.Same(forBrand, ProductMetadataFilter.FilterForChannel(forBrand, "Preview"));
        ProductMetadataFilter.PruneDanglingDependencies(forChannel);
        // Pruning drops the dependency on "gone" and the empty one, while "MGMT" stays even though
        // the product id is lower case.
        Assert.Equal("MGMT", Assert.Single(recorder.Dependencies!).ProductId);

        // Compact regroups the two mgmt versions into one object with a metadata part and a
        // versions part, and ExpandGroup turns that object back into per-version products.
        var groups = ProductMetadataGrouping.Compact(catalog.Products.Where(p => p.ProductId == "mgmt"));
        var group = Assert.IsType<JsonObject>(Assert.Single(groups));
        Assert.Equal("Management", group["metadata"]!["Name"]!.GetValue<string>());
        var again = ProductMetadataGrouping.ExpandGroup(group["metadata"]!.AsObject(), group["versions"]!.AsObject());
        Assert.Equal(new[] { "m2.exe", "m21.exe" }, again.Select(p => p.FileName));
        Assert.Equal(new[] { false, true }, again.Select(p => p.IsDemo));
    }

    [Fact]
    public void Requirement_references_take_catalog_values_with_block_overrides()
    {
        var resolver = ProductCatalogResolver.FromRoot(JsonNode.Parse(Catalog)!.AsObject());
        var block = JsonNode.Parse("""{ "requirements": { "RAM": { "minRamGb": 16 } } }""")!.AsObject();

        // The reference "RAM" finds the "ram" entry; the block's minRamGb of 16 wins, while
        // isCritical comes from the catalog.
        var resolved = resolver.ResolveMetadata(block)["requirements"]!["RAM"]!;
        // A bare true takes the catalog entry unchanged.
        var plain = resolver.ResolveMetadata(JsonNode.Parse("""{ "requirements": { "ram": true } }""")!.AsObject())["requirements"]!["ram"]!;

        Assert.True(resolver.HasCatalogs);
        Assert.Equal((16, true), (resolved["minRamGb"]!.GetValue<int>(), resolved["isCritical"]!.GetValue<bool>()));
        Assert.Equal(8, plain["minRamGb"]!.GetValue<int>());
        // Resolving leaves the input block as it was.
        Assert.Equal("""{"requirements":{"RAM":{"minRamGb":16}}}""", block.ToJsonString());
    }

    /// <summary>
    /// Each case must throw: an unknown framework, plug-in or requirement reference, an extends
    /// cycle that closes through a differently cased name, a base that does not exist, or a
    /// wizardPlugins section that is an array.
    /// </summary>
    [Theory]
    [InlineData("""{ "products": [{ "framework": "nope" }] }""")]
    [InlineData("""{ "products": [{ "wizardPlugin": "nope" }] }""")]
    [InlineData("""{ "products": [{ "requirements": { "disk": true } }] }""")]
    [InlineData("""{ "installerFrameworks": { "a": { "extends": "b" }, "b": { "extends": "A" } }, "products": [] }""")]
    [InlineData("""{ "installerFrameworks": { "a": { "extends": "missing" } }, "products": [] }""")]
    [InlineData("""{ "wizardPlugins": [1], "products": [] }""")]
    public void Broken_references_and_catalogs_fail_the_read(string json)
        => Assert.Throws<InvalidOperationException>(() => ProductsMetadata.Deserialize(json));

    [Fact]
    public void Catalog_header_rules()
    {
        // A top-level array is not a catalog and reads as null.
        Assert.Null(ProductsMetadata.Deserialize("[]"));
        Assert.False(ProductsMetadata.Deserialize("""{ "schemaVersion": "3.0" }""")!.IsSchemaSupported());
        // With only an upper-case, numeric schemaVersion, the read gives schema version 1.0 and no
        // products.
        var bare = ProductsMetadata.Deserialize("""{ "SCHEMAVERSION": 2 }""")!;
        Assert.Equal((new Version(1, 0), 0), (bare.SchemaVersion, bare.Products.Count));

        // Product ids that differ only in case and share a version count as a duplicate for
        // Compact.
        var twice = new[] { new ProductMetadata { ProductId = "p", Version = "1.0" }, new ProductMetadata { ProductId = "P", Version = "1.0" } };
        Assert.Throws<InvalidOperationException>(() => ProductMetadataGrouping.Compact(twice));
    }

    /// <summary>
    /// The channel replaces the segment after ClientPlugins. The path is returned unchanged when
    /// nothing follows ClientPlugins, when there is no ClientPlugins segment, or when the channel
    /// is blank.
    /// </summary>
    [Theory]
    [InlineData("Vendor/ClientPlugins/Preview/x", "Production", "Vendor/ClientPlugins/Production/x")]
    [InlineData("Vendor/ClientPlugins", "Production", "Vendor/ClientPlugins")]
    [InlineData("Vendor/Other/Preview", "Production", "Vendor/Other/Preview")]
    [InlineData("Vendor/ClientPlugins/Preview", " ", "Vendor/ClientPlugins/Preview")]
    public void Plugin_path_follows_the_update_channel(string path, string channel, string expected)
        => Assert.Equal(expected, ProductMetadataFilter.ApplyUpdateChannelToPluginPath(path, channel));
}
