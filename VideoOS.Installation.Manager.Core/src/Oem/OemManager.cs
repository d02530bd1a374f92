/*
 * Exposes OEM branding values such as names, icons, colours and links, read from an embedded XML
 * resource. The static constructor loads every ResourceItem into the nested resource manager's
 * case-insensitive dictionary before any property is read. Each property then fetches its entry
 * once and caches it in a static field. Required entries are read with throwIfNotFound, so an
 * absent key raises KeyNotFoundException. Optional entries return null when missing or empty and
 * keep a companion flag so that a null result is cached too. Internal setters let tests preset the
 * optional values.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;

namespace VideoOS.Installation.Manager.Core.Oem
{
    public class OemManager
    {
        private static bool _isOemPackageLoaded;

        private static string _companyName;
        private static string _productIconBase64;
        private static string _companyLogoWithNameBase64;
        private static string _smartClientProductName;
        /// <summary>
        /// Optional values pair each field with a Loaded flag because null is a valid cached
        /// result. Without the flag, a missing resource would be looked up again on every read.
        /// </summary>
        private static bool _smartClientProductNameLoaded;
        private static string _smartClientIconBase64;
        private static bool _smartClientIconLoaded;
        private static string _managementClientIconBase64;
        private static bool _managementClientIconLoaded;
        private static string _copyright;
        private static string _brandName;
        private static string _productName;
        private static string _primaryColor;
        private static string _helpLink;
        private static bool _helpLinkLoaded;
        private static string _systemRequirementsUrl;
        private static bool _systemRequirementsUrlLoaded;
        private static string _privacyPolicyUrl;
        private static bool _privacyPolicyUrlLoaded;

        /// <summary>
        /// Used for required branding: a name absent from the dictionary throws
        /// KeyNotFoundException instead of returning null.
        /// </summary>
        private static T GetResource<T>(string resourceName)
        {
            return OemResourceManager.GetResource<T>(resourceName, throwIfNotFound: true);
        }

        private static string GetOptionalResource(string resourceName)
        {
            var value = OemResourceManager.GetResource<string>(resourceName, throwIfNotFound: false);
            // A missing entry and an empty string both come back as null. A blank Value element is
            // decoded to an empty string and so also ends up null here.
            return string.IsNullOrEmpty(value) ? null : value;
        }

        public static string SmartClientProductName
        {
            get
            {
                if (!_smartClientProductNameLoaded)
                {
                    _smartClientProductName = GetOptionalResource("SmartClient_Product_Name");
                    _smartClientProductNameLoaded = true;
                }
                return _smartClientProductName;
            }
        }

        /// <summary>
        /// Sets the value and the flag together so the getter skips the lookup; setting only the
        /// field would be overwritten on the first read.
        /// </summary>
        internal static void SetSmartClientProductNameForTesting(string value)
        {
            _smartClientProductName = value;
            _smartClientProductNameLoaded = true;
        }

        public static string SmartClientIconBase64
        {
            get
            {
                if (!_smartClientIconLoaded)
                {
                    _smartClientIconBase64 = GetOptionalResource("SmartClient_Icon");
                    _smartClientIconLoaded = true;
                }
                return _smartClientIconBase64;
            }
        }

        internal static void SetSmartClientIconBase64ForTesting(string value)
        {
            _smartClientIconBase64 = value;
            _smartClientIconLoaded = true;
        }

        public static string ManagementClientIconBase64
        {
            get
            {
                if (!_managementClientIconLoaded)
                {
                    _managementClientIconBase64 = GetOptionalResource("ManagerClient_Icon");
                    _managementClientIconLoaded = true;
                }
                return _managementClientIconBase64;
            }
        }

        internal static void SetManagementClientIconBase64ForTesting(string value)
        {
            _managementClientIconBase64 = value;
            _managementClientIconLoaded = true;
        }

        public static string CompanyName
        {
            get
            {
                // Required properties are cached only once a non-null value is found. A
                // KeyNotFoundException leaves the field null, so the next read throws again.
                if (_companyName == null)
                {
                    _companyName = GetResource<string>("Company_Name");
                }
                return _companyName;
            }
        }

        public static string Copyright
        {
            get
            {
                if (_copyright == null)
                {
                    _copyright = GetResource<string>("Copyright");
                }
                return _copyright;
            }
        }

        public static string ProductIconBase64
        {
            get
            {
                if (_productIconBase64 == null)
                {
                    _productIconBase64 = GetResource<string>("Product_Icon");
                }
                return _productIconBase64;
            }
        }

        public static string BrandName
        {
            get
            {
                if (_brandName == null)
                {
                    _brandName = GetResource<string>("Brand_Name");
                }
                return _brandName;
            }
        }

        public static string ProductName
        {
            get
            {
                if (_productName == null)
                {
                    _productName = GetResource<string>("Product_Name");
                }
                return _productName;
            }
        }

        public static string PrimaryColor
        {
            get
            {
                if (_primaryColor == null)
                {
                    _primaryColor = GetResource<string>("Primary_Color");
                }
                return _primaryColor;
            }
        }

        public static string HelpLink
        {
            get
            {
                if (!_helpLinkLoaded)
                {
                    _helpLink = GetOptionalResource("ProductHelpLink");
                    _helpLinkLoaded = true;
                }
                return _helpLink;
            }
        }

        internal static void SetHelpLinkForTesting(string value)
        {
            _helpLink = value;
            _helpLinkLoaded = true;
        }

        public static string SystemRequirementsUrl
        {
            get
            {
                if (!_systemRequirementsUrlLoaded)
                {
                    _systemRequirementsUrl = GetOptionalResource("SystemRequirementsUrl");
                    _systemRequirementsUrlLoaded = true;
                }
                return _systemRequirementsUrl;
            }
        }

        internal static void SetSystemRequirementsUrlForTesting(string value)
        {
            _systemRequirementsUrl = value;
            _systemRequirementsUrlLoaded = true;
        }

        public static string PrivacyPolicyUrl
        {
            get
            {
                if (!_privacyPolicyUrlLoaded)
                {
                    _privacyPolicyUrl = GetOptionalResource("PrivacyPolicyUrl");
                    _privacyPolicyUrlLoaded = true;
                }
                return _privacyPolicyUrl;
            }
        }

        internal static void SetPrivacyPolicyUrlForTesting(string value)
        {
            _privacyPolicyUrl = value;
            _privacyPolicyUrlLoaded = true;
        }

        public static string CompanyLogoWithNameBase64
        {
            get
            {
                if (_companyLogoWithNameBase64 == null)
                {
                    _companyLogoWithNameBase64 = GetResource<string>("Company_Logo_With_Name");
                }
                return _companyLogoWithNameBase64;
            }
        }

        private static class OemResourceManager
        {
            private static readonly string _oemResourceKeyName = "Resources.xml";
            /// <summary>
            /// Lookups ignore case, so "company_name" in the XML satisfies a read of
            /// "Company_Name".
            /// </summary>
            private static readonly ConcurrentDictionary<string, object> _resources = new(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Rejects null, empty or whitespace names, although XML loading filters those out
            /// before calling here.
            /// </summary>
            public static void AddResource<T>(string name, T value, bool replaceExisting = false)
            {
                if (string.IsNullOrWhiteSpace(name))
                    throw new ArgumentNullException(nameof(name), "Resource name cannot be null or empty");

                if (replaceExisting)
                {
                    _resources[name] = value;
                    return;
                }

                // Without replaceExisting the first value stored for a name wins. If two
                // assemblies both carry Company_Name, the one read first keeps its value: the
                // executing assembly, then the calling assembly, then the entry assembly.
                _resources.TryAdd(name, value);
            }

            public static T GetResource<T>(string name, bool throwIfNotFound = false)
            {
                // A missing name throws only when throwIfNotFound is set. Otherwise value stays
                // null and the method returns default.
                if (!_resources.TryGetValue(name, out var value) && throwIfNotFound)
                    throw new KeyNotFoundException($"Resource '{name}' not found.");

                // A stored value of the requested type is returned as is. A byte array requested
                // as a string becomes base64 text, and any other mismatch yields default, which is
                // null for string.
                if (value is T typed)
                    return typed;

                // Convert byte[] → string (base64) when needed
                if (typeof(T) == typeof(string) && value is byte[] bytes)
                    return (T)(object)Convert.ToBase64String(bytes);

                return default;
            }

            private static void LoadFromXml(Stream xmlStream)
            {
                if (xmlStream is null)
                    throw new ArgumentNullException(nameof(xmlStream));

                var doc = XDocument.Load(xmlStream);
                // The query is lazy, so a ResourceItem without a Name throws
                // InvalidOperationException only when the foreach reaches it, after earlier items
                // were added. A missing Type counts as System.String.
                var resourceEntries = doc.Descendants("ResourceItem")
                    .Select(item => new
                    {
                        Name = (string)item.Attribute("Name") 
                            ?? throw new InvalidOperationException("Missing Name attribute"),
                        Type = (string)item.Attribute("Type") ?? "System.String",
                        OriginalValue = item.Element("Value")?.Value
                    })
                    .Where(x => !string.IsNullOrWhiteSpace(x.Name));

                foreach (var entry in resourceEntries)
                {
                    // Image and Icon values keep the base64 text from the XML. Every other type is
                    // base64-decoded into UTF-8 text, so string values must be base64 in the file.
                    var value = entry.Type switch
                    {
                        "System.Drawing.Image" => (object)entry.OriginalValue,
                        "System.Drawing.Icon" => (object)entry.OriginalValue,
                        _ => DecodeString(entry.OriginalValue)
                    };
                    // Added without replacement, so a name repeated within one file keeps its
                    // first value.
                    AddResource(entry.Name, value);
                }
            }

            /// <summary>
            /// GetEntryAssembly can return null, which is why nulls are filtered out; Distinct
            /// stops an assembly listed twice from being loaded twice.
            /// </summary>
            public static void LoadEmbeddedOemResource()
            {
                // OEM values may be embedded in Assemblies compiled by the customer
                var assemblies = new[]
                {
                        Assembly.GetExecutingAssembly(),
                        Assembly.GetCallingAssembly(),
                        Assembly.GetEntryAssembly()
                    }.Where(a => a != null).Distinct().ToArray();

                foreach (var asm in assemblies)
                {
                    // Matches on the end of the name, ignoring case, because manifest names carry
                    // a namespace prefix. Only the first matching resource in each assembly is
                    // read.
                    var resName = asm.GetManifestResourceNames()
                        .FirstOrDefault(r => r.EndsWith(_oemResourceKeyName, StringComparison.OrdinalIgnoreCase));
                    if (string.IsNullOrEmpty(resName)) continue;

                    using var stream = asm.GetManifestResourceStream(resName);
                    if (stream == null) continue;
                    {
                        LoadFromXml(stream);
                    }
                }
            }

            private static string DecodeString(string base64)
            {
                if (string.IsNullOrWhiteSpace(base64))
                    return string.Empty;

                // Text that is not valid base64 throws FormatException, which aborts the whole
                // load.
                var bytes = Convert.FromBase64String(base64);
                return Encoding.UTF8.GetString(bytes);
            }
        }

        /// <summary>
        /// Runs once, before the first use of any OemManager member, so the dictionary is filled
        /// before any property reads it. If loading throws because of bad XML, invalid base64 or a
        /// missing Name, every later access throws TypeInitializationException.
        /// </summary>
        static OemManager()
        {
            if (!_isOemPackageLoaded)
            {
                OemResourceManager.LoadEmbeddedOemResource();
                _isOemPackageLoaded = true;
            }
        }

        /// <summary>
        /// Returns concatenated first letters (abbreviation style) of all whitespace-separated tokens in the provided names.
        /// Example: GetAbbreviation("Proactive Control","Human Recognition") => "PCHR".
        /// </summary>
        /// <param name="names">Phrase(s) to extract letters from.</param>
        /// <returns>Concatenated first letters preserving original casing. Empty string if nothing valid supplied.</returns>
        public static string GetAbbreviation(params string[] names)
        {
            // Null or empty input gives an empty string, and null or blank entries within the
            // array are skipped.
            if (names == null || names.Length == 0) return string.Empty;
            var sb = new StringBuilder();
            foreach (var name in names)
            {
                if (string.IsNullOrWhiteSpace(name)) continue;
                // Splits only on the space character and drops empty tokens, so "  Video  OS "
                // yields "VO". Words separated by a tab stay one token.
                foreach (var token in name.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Takes the first character as written, so casing is kept: "iOS app" gives
                    // "ia".
                    sb.Append(token.First());
                }
            }
            return sb.ToString();
        }
    }
}
