using System.Text.Json;
using System.Text.Json.Serialization;

namespace VideoOS.Installer.Framework.Serialization;

/// <summary>
///   Helper class for engine serialization.
/// </summary>
public static class JsonExtender
{
    /// <summary>
    /// Null properties are omitted on write, so a round trip restores those members to their
    /// defaults.
    /// </summary>
    private static readonly JsonSerializerOptions _defaultSerializer = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    ///  Extension method to serialize to json.
    /// </summary>
    /// <param name="value">Value to serialize.</param>
    /// <typeparam name="T">Type to convert.</typeparam>
    /// <returns>Json string.</returns>
    public static string ToJson<T>(this T value)
    {
        return JsonSerializer.Serialize(value, _defaultSerializer);
    }

    /// <summary>
    ///   Extension method to deserialize json to object.
    /// </summary>
    /// <param name="jsonData">Json string.</param>
    /// <typeparam name="T">Type to convert.</typeparam>
    /// <returns>Instance of type.</returns>
    public static T? FromJson<T>(this string jsonData)
    {
        // Matching is case-sensitive because no naming policy is set, and literal null input
        // returns default.
        return JsonSerializer.Deserialize<T>(jsonData, _defaultSerializer);
    }
}
