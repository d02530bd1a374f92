/*
 * Reads ProductsMetadata.json into a schema version, a content version and a flat product list,
 * and answers whether the schema is supported and whether the content is newer than a given
 * version. Deserialize parses the root, looks up both versions case-insensitively, and
 * ReadProducts walks the Products array. A catalog resolver built from the same root rewrites each
 * flat entry, and each grouped entry's shared metadata, before deserializing. Grouped entries then
 * expand into one product per version through ProductMetadataGrouping.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VideoOS.Installation.Manager.Core.ProductDetails;

public class ProductsMetadata
{
    public Version ContentVersion { get; set; } = new();
    public Version SchemaVersion { get; set; } = DefaultSchemaVersion;

    public List<ProductMetadata> Products { get; set; } = new();

    public const string FILE_NAME = "ProductsMetadata.json";

    public static readonly Version SupportedSchemaVersion = new(2, 0);
    public static readonly Version DefaultSchemaVersion = new(1, 0);

    /// <summary>
    /// Shared with ProductMetadataGrouping, which uses these options when expanding and compacting,
    /// so reading and writing agree on casing and escaping.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        // Prevents &, <, >, +, [, ], {, }, ` and non-ASCII characters from
        // being HTML/JS-escaped.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Returns null when the root is valid JSON but not an object, such as a top-level array, while
    /// malformed JSON makes JsonNode.Parse throw.
    /// </summary>
    public static ProductsMetadata? Deserialize(string json)
    {
        if (JsonNode.Parse(json) is not JsonObject root)
        {
            return null;
        }

        // Top level keys are resolved case-insensitively.
        return new ProductsMetadata
        {
            SchemaVersion = ParseVersion(root, nameof(SchemaVersion)) ?? DefaultSchemaVersion,
            ContentVersion = ParseVersion(root, nameof(ContentVersion)) ?? new Version(),
            Products = ReadProducts(root)
        };
    }

    /// <summary>
    /// Reads the <c>Products</c> array with support for both the flat layout
    /// and version-grouped entries (see <see cref="ProductMetadataGrouping"/>).
    /// Flat entries, and the shared <c>metadata</c> of grouped entries, are
    /// passed through the catalog resolver.
    /// </summary>
    private static List<ProductMetadata> ReadProducts(JsonObject root)
    {
        var products = new List<ProductMetadata>();

        // A missing Products key, or one holding a non-array value, gives an empty list instead of
        // null.
        if (ProductMetadataGrouping.GetProperty(root, nameof(Products)) is not JsonArray array)
        {
            return products;
        }

        // One resolver per file, built from the root, so every entry resolves against the same
        // catalog data.
        var resolver = ProductCatalogResolver.FromRoot(root);

        foreach (JsonNode? item in array)
        {
            // Nulls, strings and other non-object items in the array are skipped without error.
            if (item is not JsonObject entry)
            {
                continue;
            }

            if (ProductMetadataGrouping.IsGroupedEntry(entry))
            {
                // A metadata or versions value that is not an object falls back to an empty
                // object, so an empty versions object adds no products.
                var metadata = ProductMetadataGrouping.GetProperty(entry, ProductMetadataGrouping.METADATA_PROPERTY) as JsonObject ?? new JsonObject();
                var versions = ProductMetadataGrouping.GetProperty(entry, ProductMetadataGrouping.VERSIONS_PROPERTY) as JsonObject ?? new JsonObject();

                JsonObject resolvedMetadata = resolver.ResolveMetadata(metadata);

                products.AddRange(ProductMetadataGrouping.ExpandGroup(resolvedMetadata, versions));
            }
            else
            {
                // Flat entries deserialize the resolved object, not the raw entry, and a null
                // result is dropped.
                ProductMetadata? product = JsonSerializer.Deserialize<ProductMetadata>(
                    resolver.ResolveMetadata(entry).ToJsonString(), JsonOptions);

                if (product != null)
                {
                    products.Add(product);
                }
            }
        }

        return products;
    }

    private static Version? ParseVersion(JsonObject root, string propertyName)
    {
        JsonNode? node = ProductMetadataGrouping.GetProperty(root, propertyName);
        if (node == null)
        {
            return null;
        }

        // A string value such as "2.1" is parsed as is, and a number 2.1 becomes the text "2.1". A
        // bare number 2 becomes "2", which Version.TryParse rejects, so the caller falls back to
        // its default.
        string? text = node.GetValueKind() == JsonValueKind.String
            ? node.GetValue<string>()
            : node.ToJsonString();

        return Version.TryParse(text, out Version? parsed) ? parsed : null;
    }

    public bool IsSchemaSupported()
    {
        // Anything up to 2.0 passes, so a missing schema defaulting to 1.0 passes and 2.1 fails.
        return SchemaVersion <= SupportedSchemaVersion;
    }

    public bool HasNewerContentThan(Version other)
    {
        // Strictly greater, so equal versions return false, and a missing ContentVersion of 0.0
        // never counts as newer.
        return ContentVersion > other;
    }
}
