/*
 * Reads a RequirementHandler by choosing the entry-assembly subclass whose simple name equals the
 * JSON TypeName property and deserializing the object as that type. Writing serializes the runtime
 * type, so subclass properties are included.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

using VideoOS.Installer.Framework.Interop;
using VideoOS.Installer.Framework.Utilities;

namespace VideoOS.Installer.Framework.Serialization;

public class RequirementHandlerConverter : JsonConverter<RequirementHandler>
{
    /// <inheritdoc/>
    public override RequirementHandler? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var classes = ResourceLoader.EntryAssembly.GetLoadableTypes().Where(ih => ih.IsSubclassOf(typeof(RequirementHandler)));
        using (var jsonDocument = JsonDocument.ParseValue(ref reader))
        {
            // A missing TypeName makes GetProperty throw KeyNotFoundException.
            JsonElement typeProp = jsonDocument.RootElement.GetProperty("TypeName");
            var type = classes.Where(ih => ih.Name == typeProp.GetString()).FirstOrDefault();
            if (type != null)
            {
                return JsonSerializer.Deserialize(jsonDocument.RootElement, type) as RequirementHandler;
            }
        }
        // An unmatched TypeName returns null instead of throwing.
        return null;
    }

    /// <inheritdoc/>
    public override void Write(Utf8JsonWriter writer, RequirementHandler value, JsonSerializerOptions options)
        => JsonSerializer.Serialize(writer, (object)value, options);
}
