/*
 * Turns enum values into display text taken from their Description attributes and back again, and
 * exposes this as a WPF value converter. Lookup tables for each enum type are built by reflection
 * the first time that type is used and are then kept in a shared thread-safe cache, so later
 * conversions are dictionary lookups. Convert maps a single enum value to its text and an array of
 * values to a drop-down list headed by an "All" entry.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using VideoOS.Platform.UI.Controls;

namespace VideoOS.Installation.Manager.Client.Common
{
    public class EnumHelper : IValueConverter
    {
        public static string GetDescription<T>(T enumerationValue)
            where T : Enum
        {
            var enumName = enumerationValue.ToString();
            // The lookup is by the value's name, so a member with no Description attribute, an
            // undefined numeric value, or a combined flags value (whose ToString is not one member
            // name) comes back as its ToString text.
            if (!EnumMetadataCache.GetOrCreate(enumerationValue.GetType()).DescriptionsByName.TryGetValue(enumName, out var description))
            {
                return enumName;
            }

            return description;
        }
        private static ObservableCollection<VideoOSDropDownItem> GetDescriptionsForVideoOSDropDown<T>(T enumValues)
        {
            ArgumentNullException.ThrowIfNull(enumValues);
            if (enumValues is not Array array)
                throw new ArgumentException("Expects array only", nameof(enumValues));

            ObservableCollection<VideoOSDropDownItem> ret = new ObservableCollection<VideoOSDropDownItem>();
            // The list always starts with an "All" entry, and members without a Description
            // attribute are then left out entirely rather than shown by name.
            ret.Add(new VideoOSDropDownItem() { Data = "All" });
            foreach (var val in array)
            {
                var type = val.GetType();
                var memInfo = type.GetMember(val.ToString());
                // GetMember finds nothing for a value that is not a named member, such as an
                // undefined number, so that value is skipped.
                if (memInfo.Length == 0)
                    continue;
                var attributes = memInfo[0].GetCustomAttributes(typeof(DescriptionAttribute), false);
                if (attributes.Length > 0)
                {
                    ret.Add(new VideoOSDropDownItem() { Data = ((DescriptionAttribute)attributes[0]).Description });
                }
            }
            return ret;
        }

        public static T GetValueFromDescription<T>(string description)
            where T : Enum
        {
            if (string.IsNullOrEmpty(description))
            {
                return default(T);
            }

            // The key may be either a member name or a description, compared ordinally and
            // case-sensitively, and an unknown or empty string yields the zero value of T.
            if (!EnumMetadataCache.GetOrCreate(typeof(T)).ValuesByNameOrDescription.TryGetValue(description, out var value))
            {
                return default(T);
            }

            return (T)value;
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is Enum enumValue)
            {
                return GetDescription(enumValue);
            }
            else if (value is Array enumValues)
            {
                return GetDescriptionsForVideoOSDropDown(enumValues);
            }

            // Any other input returns UnsetValue, which makes the binding use its fallback value.
            return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return string.Empty;
        }

        private sealed class EnumMetadataCache
        {
            private static readonly ConcurrentDictionary<Type, EnumMetadataCache> _cachesByType = new();

            private EnumMetadataCache(FrozenDictionary<string, string> descriptionsByName, FrozenDictionary<string, object> valuesByNameOrDescription)
            {
                DescriptionsByName = descriptionsByName;
                ValuesByNameOrDescription = valuesByNameOrDescription;
            }

            public FrozenDictionary<string, string> DescriptionsByName { get; }
            public FrozenDictionary<string, object> ValuesByNameOrDescription { get; }

            public static EnumMetadataCache GetOrCreate(Type enumType)
            {
                // Under concurrent first use GetOrAdd may run Build more than once for one type,
                // but only one result is stored and shared.
                return _cachesByType.GetOrAdd(enumType, type => Build(type));
            }

            private static EnumMetadataCache Build(Type enumType)
            {
                var descriptionsByName = new Dictionary<string, string>(StringComparer.Ordinal);
                var valuesByNameOrDescription = new Dictionary<string, object>(StringComparer.Ordinal);

                // The public static fields of an enum type are its named members, so each member
                // is visited once.
                foreach (var field in enumType.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
                {
                    var value = field.GetValue(null);
                    if (value == null)
                    {
                        continue;
                    }

                    // TryAdd keeps the first mapping for a key, so if member A has the description
                    // "B" and a later member is named B, looking up "B" returns A.
                    valuesByNameOrDescription.TryAdd(field.Name, value);

                    if (Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute)) is DescriptionAttribute descriptionAttribute)
                    {
                        // A null description is stored as empty text, but it is not added as a
                        // reverse-lookup key.
                        descriptionsByName.TryAdd(field.Name, descriptionAttribute.Description ?? string.Empty);
                        if (!string.IsNullOrEmpty(descriptionAttribute.Description))
                        {
                            valuesByNameOrDescription.TryAdd(descriptionAttribute.Description, value);
                        }
                    }
                }

                return new EnumMetadataCache(
                    descriptionsByName.ToFrozenDictionary(StringComparer.Ordinal),
                    valuesByNameOrDescription.ToFrozenDictionary(StringComparer.Ordinal));
            }
        }
    }
}
