/*
 * Keeps a process-wide, case-insensitive store of named resources. Values come from AddResource
 * calls, from embedded Resources.xml streams in the executing, calling or entry assembly, or
 * lazily from registered resolvers that GetResource asks in order when a name is missing; the
 * first non-null resolver result is cached. XML values of most types are base64-decoded to UTF-8
 * text, while image and icon values stay as base64 strings.
 */
using System.Collections.Concurrent;
using System.Xml;
using System.Xml.Linq;

namespace VideoOS.Installer.Framework.Oem;

public static class OemResourceManager
{
    private static readonly string OEM_RESOURCE_KEY_NAME = "Resources.xml";
    private static readonly ConcurrentDictionary<string, object> _resources = new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);

    private static List<ResourceResolver> _resolvers = new List<ResourceResolver>();

    public static void AddResource<T>(string name, T value, bool replaceExisting = false)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentNullException(nameof(name), "Resource name cannot be null or empty");
        }

        // Without replaceExisting an existing entry wins and the new value is dropped without
        // error.
        if (replaceExisting)
        {
            _resources[name] = value!;
            return;
        }

        _resources.TryAdd(name, value!);
    }

    public static void AddResourceResolver(ResourceResolver resolver)
    {
        if (resolver == null)
        {
            throw new ArgumentNullException(nameof(resolver), "Resource resolver cannot be null");
        }

        // The same delegate is not registered twice; delegate equality compares both target and
        // method.
        if (!_resolvers.Contains(resolver))
        {
            _resolvers.Add(resolver);
        }
    }

    public static T GetResource<T>(string name, bool throwIfNotFound = false)
    {
        if (!_resources.TryGetValue(name, out var value))
        {
            foreach (var resolver in _resolvers)
            {
                // Resolvers run in registration order; one that reports success but yields null is
                // skipped and the next is tried.
                if (resolver(name, out value) && value != null)
                {
                    _resources[name] = value;
                    break;
                }
            }
        }

        // A value of another type, or no value at all, fails this test and falls through to the
        // checks below.
        if (value is T typed)
        {
            return typed;
        }

        // Support byte[] -> string (base64) conversion
        if (typeof(T) == typeof(string) && value is byte[] bytes)
        {
            // A byte array asked for as string comes back as its base64 text.
            return (T)(object)Convert.ToBase64String(bytes);
        }

        // Without throwIfNotFound a missing or mismatched resource gives default(T), such as null
        // for string or 0 for int.
        if (throwIfNotFound)
        {
            throw new KeyNotFoundException($"Resource '{name}' not found.");
        }

        return default!;
    }

    /// <summary>
    /// Loads resources from an XML file and populates the ResourceManager.
    /// </summary>
    public static void LoadFromXml(Stream xmlStream)
    {
        if (xmlStream == null)
        {
            throw new ArgumentNullException(nameof(xmlStream));
        }

        var document = XDocument.Load(xmlStream);

        var items = document
            .Descendants("ResourceItem")
            .Select(item => new
            {
                Name = (string?)item.Attribute("Name")
                    ?? throw new InvalidOperationException("Missing Name attribute"),
                Type = (string?)item.Attribute("Type") ?? "System.String",
                OriginalValue = item.Element("Value")?.Value
            })
            .Where(x => !string.IsNullOrWhiteSpace(x.Name));

        foreach (var item in items)
        {
            // Type defaults to System.String when the attribute is absent, so untyped items are
            // base64-decoded.
            object value = item.Type switch
            {
                "System.Drawing.Image" => item.OriginalValue!,
                "System.Drawing.Icon" => item.OriginalValue!,
                _ => DecodeString(item.OriginalValue!)

            };
            AddResource(item.Name, value);
        }
    }

    internal static void LoadEmbeddedOemResource()
    {
        var xmlSettings = new XmlDocument()
        {
            XmlResolver = null
        };

        // Load embedded resources
        var candidateAssemblies = new[]
        {
            System.Reflection.Assembly.GetExecutingAssembly(),
            System.Reflection.Assembly.GetCallingAssembly(),
            System.Reflection.Assembly.GetEntryAssembly()!
        }.Where(a => a != null).Distinct().ToArray();

        foreach (var asm in candidateAssemblies)
        {
            var asmName = asm.GetName()?.Name ?? string.Empty;

            // Find resource names that target this assembly (case-insensitive suffix)
            var resourceName = asm.GetManifestResourceNames()
                                  .FirstOrDefault(r => r.EndsWith(OEM_RESOURCE_KEY_NAME, StringComparison.OrdinalIgnoreCase));

            // Each candidate assembly carrying such a resource is loaded; because AddResource
            // keeps existing names, the earlier assembly in the list wins for a duplicate name.
            if (!string.IsNullOrEmpty(resourceName))
            {
                using var resourceStream = asm.GetManifestResourceStream(resourceName);
                if (resourceStream != null)
                {
                    LoadFromXml(resourceStream);
                }
            }
        }
    }

    private static string DecodeString(string base64)
    {
        // Blank input gives an empty string instead of a decode error; malformed base64 makes
        // FromBase64String throw.
        if (string.IsNullOrWhiteSpace(base64))
        {
            return string.Empty;
        }
        var data = Convert.FromBase64String(base64);
        return System.Text.Encoding.UTF8.GetString(data);
    }
}
