using System.Text.Json;
using System.Text.Json.Nodes;

namespace VideoOS.Installation.Manager.Core.ProductDetails;

/// <summary>
/// Resolves the `installerFrameworks`, `wizardPlugins` and `requirements` catalogs defined in a
/// ProductDetails.json document and substitutes references inside product blocks.
///
/// Loading (catalog sections):
/// - installerFrameworks : name matched case-insensitively, each entry pre-resolved for extends chains
/// - wizardPlugins       : same as installerFrameworks
/// - requirements        : same as installerFrameworks
///
/// Design decisions:
/// - Reference override: explicit fields in the referencing block override the catalog values.
/// - Case-insensitive matching for keys.
/// - Fields of a referenced framework are copied into the block only where the block does not set them.
/// </summary>
public sealed class ProductCatalogResolver
{
    public const string INSTALLER_FRAMEWORKS_PROPERTY = "installerFrameworks";
    public const string WIZARD_PLUGINS_PROPERTY = "wizardPlugins";
    public const string REQUIREMENTS_PROPERTY = "requirements";

    internal const string FRAMEWORK_REFERENCE_PROPERTY = "framework";
    internal const string WIZARD_PLUGIN_PROPERTY = "wizardPlugin";
    internal const string EXTENDS_PROPERTY = "extends";
    internal const string USE_PROPERTY = "use";
    internal const string NAME_PROPERTY = "name";

    private readonly IReadOnlyDictionary<string, JsonObject> _installerFrameworks;
    private readonly IReadOnlyDictionary<string, JsonObject> _wizardPlugins;
    private readonly IReadOnlyDictionary<string, JsonObject> _requirements;

    private ProductCatalogResolver(IReadOnlyDictionary<string, JsonObject> installerFrameworks, IReadOnlyDictionary<string, JsonObject> wizardPlugins, IReadOnlyDictionary<string, JsonObject> requirements)
    {
        _installerFrameworks = installerFrameworks;
        _wizardPlugins = wizardPlugins;
        _requirements = requirements;
    }

    /// <summary>
    /// Builds a resolver from the raw ProductDetails.json root document. Missing catalog sections
    /// are treated as empty. Each catalog entry is pre-resolved for `extends` chains here so that
    /// hydrating a product does not need to walk them repeatedly.
    /// </summary>
    public static ProductCatalogResolver FromRoot(JsonObject root)
    {
        JsonObject installerFrameworks = LoadCatalog(root, INSTALLER_FRAMEWORKS_PROPERTY);
        JsonObject wizardPlugins = LoadCatalog(root, WIZARD_PLUGINS_PROPERTY);
        JsonObject requirements = LoadCatalog(root, REQUIREMENTS_PROPERTY);

        return new ProductCatalogResolver(
            PreResolveCatalog(installerFrameworks, INSTALLER_FRAMEWORKS_PROPERTY),
            PreResolveCatalog(wizardPlugins, WIZARD_PLUGINS_PROPERTY),
            PreResolveCatalog(requirements, REQUIREMENTS_PROPERTY));
    }

    /// <summary>
    /// Indicates whether any catalog section is defined.
    /// </summary>
    public bool HasCatalogs => _installerFrameworks.Count > 0 || _wizardPlugins.Count > 0 || _requirements.Count > 0;

    internal IReadOnlyDictionary<string, JsonObject> InstallerFrameworks => _installerFrameworks;
    internal IReadOnlyDictionary<string, JsonObject> WizardPlugins => _wizardPlugins;
    internal IReadOnlyDictionary<string, JsonObject> Requirements => _requirements;

    /// <summary>
    /// Returns a copy of the given product metadata block with catalog references ("framework",
    /// "wizardPlugin", "requirements") expanded. Explicit fields on the referencing entries override
    /// catalog values. The input object is not modified.
    /// </summary>
    public JsonObject ResolveMetadata(JsonObject metadata)
    {
        // Work on a deep copy so the caller's block is left unchanged. Later steps write into this
        // copy with the pre-resolved catalog entries.
        JsonObject clone = (JsonObject)metadata.DeepClone();
        ResolveFrameworkReference(clone);
        ResolveWizardPluginReference(clone);
        ResolveRequirementReferences(clone);
        return clone;
    }

    private void ResolveFrameworkReference(JsonObject block)
    {
        string? reference = GetString(block, FRAMEWORK_REFERENCE_PROPERTY);
        if (reference == null) return;

        if (!_installerFrameworks.TryGetValue(reference, out JsonObject? framework))
            throw new InvalidOperationException($"Framework reference '{reference}' not found in the '{INSTALLER_FRAMEWORKS_PROPERTY}' catalog.");

        // Clone the framework so the catalog entry can be reused by other products. Strip its
        // "name" so the catalog label does not land in the product block.
        JsonObject frameworkClone = (JsonObject)framework.DeepClone();
        Remove(frameworkClone, NAME_PROPERTY);

        // Only fill in fields that the referencing block does not explicitly set, so explicit
        // values always win over catalog values. This way if the framework has a
        // powerShell property, it will be added to the metadata only if the metadata does not
        // already have one. This is a design decision made to ensure explicit values are always 
        // honored where there are conflicts.
        foreach (KeyValuePair<string, JsonNode?> entry in frameworkClone)
        {
            // FindKey matches case-insensitively, so a block key "PowerShell" blocks a catalog
            // "powerShell" and the key is not duplicated. This is a shallow fill, not a deep
            // merge: a nested object the block sets replaces the catalog's whole object.
            if (FindKey(block, entry.Key) == null)
            {
                block[entry.Key] = entry.Value?.DeepClone();
            }
        }

        // The reference is dropped after expansion, so running this again on the result does
        // nothing.
        Remove(block, FRAMEWORK_REFERENCE_PROPERTY);
    }

    private void ResolveWizardPluginReference(JsonObject block)
    {
        string? key = FindKey(block, WIZARD_PLUGIN_PROPERTY);
        if (key == null) return;

        JsonNode? value = block[key];

        // Form 1 — bare string reference: "wizardPlugin": "Vendor"
        if (value is JsonValue jsonValue && jsonValue.GetValueKind() == JsonValueKind.String)
        {
            string reference = jsonValue.GetValue<string>();
            if (!_wizardPlugins.TryGetValue(reference, out JsonObject? plugin))
                throw new InvalidOperationException($"WizardPlugin reference '{reference}' not found in the '{WIZARD_PLUGINS_PROPERTY}' catalog.");

            JsonObject pluginClone = (JsonObject)plugin.DeepClone();
            Remove(pluginClone, NAME_PROPERTY);
            block[key] = pluginClone;
            return;
        }

        // Form 2 — referencing object: "wizardPlugin": { "use": "Vendor", ...overrides }
        if (value is JsonObject refObj)
        {
            string? use = GetString(refObj, USE_PROPERTY);
            // An object without a string "use" is taken as an inline plugin definition and left
            // unchanged.
            if (use != null)
            {
                JsonObject overrides = (JsonObject)refObj.DeepClone();

                if (!_wizardPlugins.TryGetValue(use, out JsonObject? plugin))
                    throw new InvalidOperationException($"WizardPlugin reference '{use}' not found in the '{WIZARD_PLUGINS_PROPERTY}' catalog.");

                JsonObject pluginClone = (JsonObject)plugin.DeepClone();
                Remove(pluginClone, NAME_PROPERTY);
                // "use" is removed from the overrides before the merge, so it never shows up in
                // the resolved plugin.
                Remove(overrides, USE_PROPERTY);

                // Explicit overrides beat the catalog entry.
                ProductMetadataGrouping.DeepMerge(pluginClone, overrides);
                block[key] = pluginClone;
            }
        }
    }

    private void ResolveRequirementReferences(JsonObject block)
    {
        string? containerKey = FindKey(block, REQUIREMENTS_PROPERTY);

        // A missing or non-object requirements container, such as an array, is left as it is. Only
        // an object keyed by catalog names is expanded.
        if (containerKey == null || block[containerKey] is not JsonObject usageObject) return;

        JsonObject resolvedUsage = new JsonObject();
        foreach (KeyValuePair<string, JsonNode?> usageEntry in usageObject)
        {
            // The lookup is case-insensitive, but the output keeps the block's own spelling of the
            // key.
            if (!_requirements.TryGetValue(usageEntry.Key, out JsonObject? catalogEntry))
                throw new InvalidOperationException($"Requirement reference '{usageEntry.Key}' not found in the '{REQUIREMENTS_PROPERTY}' catalog.");

            JsonObject resolvedObj = (JsonObject)catalogEntry.DeepClone();
            // A non-object usage value, such as true or null, pulls in the catalog entry
            // unchanged. Only an object adds overrides.
            if (usageEntry.Value is JsonObject usageEntryObject)
                ProductMetadataGrouping.DeepMerge(resolvedObj, (JsonObject)usageEntryObject.DeepClone());

            resolvedUsage[usageEntry.Key] = resolvedObj;
        }

        // The container is replaced wholesale. Every usage entry must exist in the catalog, or the
        // whole resolution throws.
        block[containerKey] = resolvedUsage;
    }

    /// <summary>
    /// Fully resolves a catalog entry, following `extends` chains. The returned object is a fresh
    /// copy without the `extends` property. Detects circular references.
    /// </summary>
    private static JsonObject ResolveCatalogEntry(JsonObject catalog, string catalogName, string entryName, HashSet<string> visiting)
    {
        string key = FindKey(catalog, entryName) ?? throw new InvalidOperationException($"Catalog '{catalogName}' does not contain an entry named '{entryName}'.");

        if (catalog[key] is not JsonObject entry)
            throw new InvalidOperationException($"Catalog '{catalogName}' entry '{entryName}' must be an object.");

        // Keys come from FindKey, so "A" and "a" count as the same entry here too. For example, A
        // extends B extends A throws when the walk reaches A again.
        if (!visiting.Add(key))
            throw new InvalidOperationException($"Circular 'extends' reference detected in catalog '{catalogName}' at entry '{entryName}'.");

        JsonObject resolved;
        string? parentName = GetString(entry, EXTENDS_PROPERTY);
        if (parentName != null)
        {
            // The parent is resolved first, recursively, so a chain C→B→A applies A, then B's
            // overrides, then C's.
            JsonObject parent = (JsonObject)ResolveCatalogEntry(catalog, catalogName, parentName, visiting).DeepClone();
            JsonObject childOverrides = (JsonObject)entry.DeepClone();
            Remove(childOverrides, EXTENDS_PROPERTY);
            ProductMetadataGrouping.DeepMerge(parent, childOverrides); // child overrides parent
            resolved = parent;
        }
        else
        {
            resolved = (JsonObject)entry.DeepClone();
        }

        // Covers the root case and any "extends" the merge brought in from a parent. The resolved
        // entry never keeps "extends".
        Remove(resolved, EXTENDS_PROPERTY);
        // Removed on the way out so that a diamond, where two children extend one shared parent,
        // is not mistaken for a cycle.
        visiting.Remove(key);
        return resolved;
    }

    private static string? GetString(JsonObject obj, string name)
    {
        // Non-string values, such as a number or an object, are treated the same as an absent
        // property, so they are not seen as references.
        return ProductMetadataGrouping.GetProperty(obj, name) is JsonValue value && value.GetValueKind() == JsonValueKind.String
            ? value.GetValue<string>()
            : null;
    }

    private static JsonObject LoadCatalog(JsonObject root, string propertyName)
    {
        JsonNode? node = ProductMetadataGrouping.GetProperty(root, propertyName);
        if (node is not JsonObject obj)
        {
            // Only a section that is absent or JSON null becomes empty. Any other non-object value
            // throws.
            if (node == null) return new JsonObject();
            throw new InvalidOperationException($"Catalog '{propertyName}' must be a JSON object.");
        }
        return obj;
    }

    private static IReadOnlyDictionary<string, JsonObject> PreResolveCatalog(JsonObject catalog, string catalogName)
    {
        // If the catalog has two keys differing only in case, the later one overwrites the earlier
        // here.
        Dictionary<string, JsonObject> result = new Dictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);
        foreach (KeyValuePair<string, JsonNode?> kv in catalog)
        {
            // A fresh visiting set for each entry. The result is full resolution of every entry on
            // each walk, without memoisation.
            result[kv.Key] = ResolveCatalogEntry(catalog, catalogName, kv.Key, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        }

        return result;
    }

    private static void Remove(JsonObject obj, string name)
    {
        string? key = FindKey(obj, name);
        if (key != null) obj.Remove(key);
    }

    private static string? FindKey(JsonObject obj, string name)
    {
        foreach (KeyValuePair<string, JsonNode?> kv in obj)
        {
            // Returns the first key that matches case-insensitively, in the object's own property
            // order.
            if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)) return kv.Key;
        }

        return null;
    }
}
