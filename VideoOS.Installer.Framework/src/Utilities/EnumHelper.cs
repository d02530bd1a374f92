using System;
using System.ComponentModel;
using System.Reflection;

namespace VideoOS.Installer.Framework.Utilities;

/// <summary>
/// Helper class to get descriptions of enum values.
/// </summary>
public static class EnumHelper
{
    /// <summary>
    /// Get the description of the enum value.
    /// </summary>
    /// <param name="enumValue">Enum Value.</param>
    /// <returns>Value of Description attribute.</returns>
    /// <exception cref="ArgumentException">For not found item.</exception>
    public static string GetEnumDescription(this Enum enumValue)
    {
        // Combined flag values or undefined numbers have no matching field, so they end up in the
        // ArgumentException below.
        var fi = enumValue.GetType().GetField(enumValue.ToString());

        if (fi != null)
        {
            if (Attribute.GetCustomAttribute(fi, typeof(DescriptionAttribute)) is DescriptionAttribute attribute)
            {
                return attribute.Description;
            }
        }

        // A field without a DescriptionAttribute also throws, so every member passed here must
        // carry one.
        throw new ArgumentException(@"Item not found.", nameof(enumValue));
    }
}
