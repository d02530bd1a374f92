using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using VideoOS.Installer.Framework.Utilities;

namespace VideoOS.Installer.Framework.Serialization;

/// <summary>
///   Custom json converter for <see cref="InstallerHandler"/>.
/// </summary>
/// <remarks>
///   This is for serialisation and deserialization.
///   For serialization: Making `with` records to serialize with all derived properties.
///   For deserialization: Mapping to correct class, to produce an instance with the properties.
/// </remarks>
public class InstallerHandlerConverter : JsonConverter<InstallerHandler>
{
    /// <inheritdoc />
    public override bool CanConvert(Type typeToConvert) =>
        typeToConvert == typeof(InstallerHandler);

    /// <inheritdoc />
    public override InstallerHandler? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Only subclasses defined in the entry assembly can be resolved; handlers from other
        // assemblies come back as null.
        var types = ResourceLoader.EntryAssembly.GetLoadableTypes().Where(ih => ih.IsSubclassOf(typeof(InstallerHandler)));
        using var jsonDoc = JsonDocument.ParseValue(ref reader);

        // A missing TypeName property throws a KeyNotFoundException.
        JsonElement prop = jsonDoc.RootElement
            .GetProperty(nameof(InstallerHandler.TypeName));

        var type = types.Where(ih => ih.Name == prop.GetString()).FirstOrDefault();
        // The subtype is deserialized with default options, so custom options are not carried into
        // this call.
        return type != null ? JsonSerializer.Deserialize(jsonDoc.RootElement, type) as InstallerHandler : null;
    }

    /// <inheritdoc />
    public override void Write(Utf8JsonWriter writer, InstallerHandler value, JsonSerializerOptions options) =>
        JsonSerializer.Serialize(writer, (object)value, options);
}
