using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VideoOS.Installation.Manager.Core.ProductDetails;

/// <summary>
/// Expands and compacts version-grouped entries in <c>ProductsMetadata.json</c>.
///
/// A grouped entry looks like:
/// <code>
/// {
///   "metadata": { "name": "Example Product 2021 R1", "productId": "{421ACDDE-...}", ... },
///   "versions": {
///     "1.0.2.12091": { "version": "1.0.2.12091", "productCode": "{421...}", "productVersionCode": "12091" },
///     "1.0.2.12365": { "version": "1.0.2.12365", "productCode": "{54A...}",  "productVersionCode": "12365" }
///   }
/// }
/// </code>
///
/// Expanding a group merges <c>metadata</c> with each version's properties
/// (version properties take precedence) producing one <see cref="ProductMetadata"/>
/// per version, all sharing the same <c>ProductId</c>. A version's
/// <c>productCode</c> wins over any inherited <c>productCode</c> in
/// <c>metadata</c>.
///
/// Compacting does the inverse: products sharing a <c>productId</c> (or name,
/// when the id is missing) are emitted as a single group, with properties
/// identical across all versions hoisted into <c>metadata</c>.
/// </summary>
public static class ProductMetadataGrouping
{
    public const string METADATA_PROPERTY = "metadata";
    public const string VERSIONS_PROPERTY = "versions";

    private const string VERSION_FIELD = "version";

    /// <summary>
    /// Returns true when <paramref name="entry"/> is a grouped entry, i.e. it
    /// carries both a <c>metadata</c> and a <c>versions</c> property.
    /// The comparison is case-insensitive.
    /// </summary>
    public static bool IsGroupedEntry(JsonObject entry)
    {
        return FindKey(entry, METADATA_PROPERTY) != null && FindKey(entry, VERSIONS_PROPERTY) != null;
    }

    /// <summary>
    /// Expands one grouped entry into one <see cref="ProductMetadata"/> per
    /// version. Version specific properties override the shared
    /// <c>metadata</c> ones.
    /// </summary>
    public static List<ProductMetadata> ExpandGroup(JsonObject metadata, JsonObject versions)
    {
        var expanded = new List<ProductMetadata>();

        foreach (KeyValuePair<string, JsonNode?> versionEntry in versions)
        {
            // A non-object version value expands as if it had no properties of its own, so it
            // inherits the shared metadata unchanged.
            JsonObject versionProperties = versionEntry.Value as JsonObject ?? new JsonObject();

            // Start from the shared metadata and let the version overlay win.
            var merged = (JsonObject)metadata.DeepClone();
            DeepMerge(merged, versionProperties);

            // The dictionary key only fills in the version when neither the metadata nor the
            // version body set one, so an explicit "version" property wins over the key.
            if (GetProperty(merged, VERSION_FIELD) == null)
            {
                merged[VERSION_FIELD] = versionEntry.Key;
            }

            // A null result throws rather than skipping, so one bad version fails the whole
            // catalog read.
            ProductMetadata product = ProductMetadata.Deserialize(merged.ToJsonString())
                ?? throw new InvalidOperationException($"Failed to expand version '{versionEntry.Key}'.");

            expanded.Add(product);
        }

        return expanded;
    }

    /// <summary>
    /// Serializes a flat product list back into the grouped representation.
    /// Products sharing the same <c>productId</c> are folded into a single
    /// group whose <c>metadata</c> only retains properties identical across
    /// every version.
    /// </summary>
    public static JsonArray Compact(IEnumerable<ProductMetadata> products)
    {
        var groups = new List<List<ProductMetadata>>();
        // Group keys match case-insensitively, so ids differing only in case fold into one group.
        // Groups keep first-seen order through the index list.
        var groupsByKey = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        foreach (ProductMetadata product in products)
        {
            string key = GetGroupKey(product);

            if (!groupsByKey.TryGetValue(key, out int index))
            {
                index = groups.Count;
                groupsByKey[key] = index;
                groups.Add(new List<ProductMetadata>());
            }

            groups[index].Add(product);
        }

        var result = new JsonArray();
        foreach (List<ProductMetadata> group in groups)
        {
            result.Add(CompactGroup(group));
        }

        return result;
    }

    /// <summary>
    /// Builds a single grouped object from a non-empty list of products that
    /// all share the same <c>productId</c>.
    /// </summary>
    private static JsonObject CompactGroup(List<ProductMetadata> group)
    {
        var serialized = group
            .Select(product => (product, node: (JsonObject)JsonSerializer.SerializeToNode(product, ProductsMetadata.JsonOptions)!))
            .ToList();

        // metadata: every property present on all versions with an equal value.
        var metadataObject = new JsonObject();
        foreach (KeyValuePair<string, JsonNode?> property in serialized[0].node)
        {
            // The version is never hoisted, because it becomes the key under "versions" instead.
            if (IsVersionField(property.Key))
            {
                continue;
            }

            // A property counts as shared only if every version has it with an equal value; a
            // single version therefore puts all its properties into metadata and leaves an empty
            // version object. With two versions differing only in productCode, everything else
            // moves to metadata.
            bool identical = serialized.All(entry =>
            {
                JsonNode? value = GetProperty(entry.node, property.Key);
                // A property missing from any version blocks hoisting, so it stays per version
                // rather than being invented for versions that lacked it.
                return value != null && JsonEquals(value, property.Value);
            });

            if (identical)
            {
                metadataObject[property.Key] = property.Value?.DeepClone();
            }
        }

        // versions: the properties that differ (or are missing) per version.
        var versionsObject = new JsonObject();
        foreach ((ProductMetadata product, JsonObject node) in serialized)
        {
            var versionProperties = new JsonObject();
            foreach (KeyValuePair<string, JsonNode?> property in node)
            {
                // Anything hoisted into metadata is left out here, so expanding merges it back
                // from metadata with the same value.
                if (IsVersionField(property.Key) || FindKey(metadataObject, property.Key) != null)
                {
                    continue;
                }

                versionProperties[property.Key] = property.Value?.DeepClone();
            }

            // Version keys compare case-insensitively; a duplicate would otherwise overwrite an
            // earlier version and silently drop it.
            if (FindKey(versionsObject, product.Version) != null)
            {
                throw new InvalidOperationException(
                    $"Duplicate version '{product.Version}' detected while compacting product group '{GetGroupKey(product)}'. " +
                    "Each version within a product group must be unique.");
            }

            versionsObject[product.Version] = versionProperties;
        }

        return new JsonObject
        {
            [METADATA_PROPERTY] = metadataObject,
            [VERSIONS_PROPERTY] = versionsObject,
        };
    }

    /// <summary>
    /// Recursively overlays <paramref name="overrides"/> onto
    /// <paramref name="target"/>. Nested objects are merged key by key; scalar
    /// values and arrays are replaced outright. Property names are matched
    /// case-insensitively.
    /// </summary>
    public static void DeepMerge(JsonObject target, JsonObject overrides)
    {
        foreach (KeyValuePair<string, JsonNode?> property in overrides)
        {
            string? existingKey = FindKey(target, property.Key);

            // Only object-on-object recurses; an object replacing a scalar, or a scalar replacing
            // an object, replaces the whole value.
            if (property.Value is JsonObject nestedOverride && existingKey != null
                && target[existingKey] is JsonObject nestedTarget)
            {
                DeepMerge(nestedTarget, nestedOverride);
                continue;
            }

            if (existingKey != null)
            {
                // The old key is removed first so the override's own spelling of the name is what
                // remains, instead of two keys differing only in case.
                target.Remove(existingKey);
            }

            target[property.Key] = property.Value?.DeepClone();
        }
    }

    /// <summary>
    /// Case-insensitive property lookup.
    /// </summary>
    public static JsonNode? GetProperty(JsonObject obj, string name)
    {
        string? key = FindKey(obj, name);
        return key != null ? obj[key] : null;
    }

    private static string GetGroupKey(ProductMetadata product)
    {
        // A missing or blank id falls back to the name, so unrelated products sharing a name
        // without ids are grouped together.
        return string.IsNullOrWhiteSpace(product.ProductId) ? product.Name : product.ProductId;
    }

    private static bool IsVersionField(string name)
    {
        return string.Equals(name, VERSION_FIELD, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Structural equality for the scalar, array and object shapes found in
    /// metadata files.
    /// </summary>
    private static bool JsonEquals(JsonNode? left, JsonNode? right)
    {
        if (left == null || right == null)
        {
            return left == null && right == null;
        }

        if (left is JsonObject leftObject && right is JsonObject rightObject)
        {
            return JsonObjectEquals(leftObject, rightObject);
        }

        if (left is JsonArray leftArray && right is JsonArray rightArray)
        {
            return JsonArrayEquals(leftArray, rightArray);
        }

        if (left is JsonValue leftValue && right is JsonValue rightValue)
        {
            return JsonValueEquals(leftValue, rightValue);
        }

        return false;
    }

    private static bool JsonObjectEquals(JsonObject left, JsonObject right)
    {
        // Equal counts plus every left key found on the right means the key sets match, since keys
        // are unique case-insensitively.
        if (left.Count != right.Count)
        {
            return false;
        }

        foreach (KeyValuePair<string, JsonNode?> property in left)
        {
            string? rightKey = FindKey(right, property.Key);
            if (rightKey == null || !JsonEquals(property.Value, right[rightKey]))
            {
                return false;
            }
        }

        return true;
    }

    private static bool JsonArrayEquals(JsonArray left, JsonArray right)
    {
        if (left.Count != right.Count)
        {
            return false;
        }

        // Arrays compare in order; the same items in another order count as different and stay per
        // version.
        for (int i = 0; i < left.Count; i++)
        {
            if (!JsonEquals(left[i], right[i]))
            {
                return false;
            }
        }

        return true;
    }

    private static bool JsonValueEquals(JsonValue left, JsonValue right)
    {
        return JsonNode.DeepEquals(left, right);
    }

    private static string? FindKey(JsonObject obj, string name)
    {
        foreach (KeyValuePair<string, JsonNode?> property in obj)
        {
            if (string.Equals(property.Key, name, StringComparison.OrdinalIgnoreCase))
            {
                return property.Key;
            }
        }

        return null;
    }
}
