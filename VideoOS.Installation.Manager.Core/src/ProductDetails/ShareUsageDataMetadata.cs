/*
 * Holds the EnabledArgument text from product metadata, empty when absent.
 */
using System.Text.Json.Serialization;

namespace VideoOS.Installation.Manager.Core.ProductDetails;

public class ShareUsageDataMetadata
{
    [JsonPropertyName("EnabledArgument")]
    public string EnabledArgument { get; set; } = string.Empty;
}
