/*
 * Deserializes BaseProductOptions polymorphically: the JSON object's TypeName property picks a
 * subclass by simple name from the entry assembly's loadable types, and the object is deserialized
 * as that type. Afterwards string properties marked as service passwords are replaced with their
 * encrypted form. Writing serializes the runtime type, so subclass properties are emitted too.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

using VideoOS.Installer.Framework.Deployment;
using VideoOS.Installer.Framework.Utilities;

namespace VideoOS.Installer.Framework.Serialization
{
    public class ProductOptionsConverter : JsonConverter<BaseProductOptions>
    {
        /// <inheritdoc/>
        public override bool CanConvert(Type typeToConvert) => typeToConvert == typeof(BaseProductOptions);

        /// <inheritdoc/>
        public override BaseProductOptions? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions serializerOptions)
        {
            // Only subclasses are candidates; BaseProductOptions itself never matches.
            var classes = ResourceLoader.EntryAssembly.GetLoadableTypes().Where(ih => ih.IsSubclassOf(typeof(BaseProductOptions)));
            using (var jsonDocument = JsonDocument.ParseValue(ref reader))
            {
                // GetProperty throws KeyNotFoundException when TypeName is absent.
                JsonElement typeProp = jsonDocument.RootElement.GetProperty("TypeName");
                // Matching uses the short class name, so among two same-named types in different
                // namespaces the first found is chosen.
                var type = classes.Where(ih => ih.Name == typeProp.GetString()).FirstOrDefault();
                if (type != null)
                {
                    var result = JsonSerializer.Deserialize(jsonDocument.RootElement, type) as BaseProductOptions;
                    var properties = type.GetProperties();
                    foreach (var property in properties)
                    {
                        string? value = property.GetValue(result) as string;
                        if (!string.IsNullOrEmpty(value))
                        {
                            var encryptionAttribute = property.GetCustomAttribute<EncryptedOptionAttribute>();
                            // A password string is encrypted as it is read, so it is
                            // held encrypted in memory. Null or empty strings are skipped.
                            if (encryptionAttribute != null && encryptionAttribute.Info == EncryptedOptionInfo.ServicePassword)
                            {
                                value = EncryptionHelper.Encrypt(value);
                            }
                            // Other non-empty string properties are written back whether changed
                            // or not; TypeName keeps its deserialized value.
                            if (property.Name != nameof(BaseProductOptions.TypeName))
                            {
                                property.SetValue(result, value);
                            }
                        }
                    }
                    return result;
                }
            }
            // An unknown TypeName yields null rather than an exception.
            return null;
        }

        /// <inheritdoc/>
        public override void Write(Utf8JsonWriter writer, BaseProductOptions productOptions, JsonSerializerOptions serializerOptions)
            => JsonSerializer.Serialize(writer, (object)productOptions, serializerOptions);
    }
}
