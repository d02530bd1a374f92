using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;

namespace VideoOS.Installer.Framework.Utilities;

/// <summary>
///   Helper function to substitute values in strings.
/// </summary>
public static class ValueSubstituter
{
    /// <summary>
    /// Apply value substitutions for all string properties decorated with the specified substitution attribute.
    /// </summary>
    /// <typeparam name="T">Attribute type to search for.</typeparam>
    /// <param name="target">Object instance to inspect.</param>
    /// <param name="customValues">Access to custom values.</param>
    public static void ApplySubstitutions<T>(object? target, IDictionary<string, string>? customValues)
        where T : Attribute
    {
        // A null target or dictionary leaves the object untouched.
        if (target == null || customValues == null)
        {
            return;
        }

        var type = target.GetType();
        foreach (var prop in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (prop.GetCustomAttribute<T>() == null)
            {
                continue;
            }

            // Only handle string properties.
            if (prop.PropertyType != typeof(string) || !prop.CanRead || !prop.CanWrite)
            {
                continue;
            }

            if (prop.GetValue(target) is not string current)
            {
                continue;
            }

            // A missing key throws partway through, which can leave earlier properties already
            // replaced.
            var replaced = Substitute(current, customValues);
            prop.SetValue(target, replaced);
        }
    }

    /// <summary>
    /// Replaces placeholders in the input string using the provided dictionary.
    /// Placeholders must be in the format {Name} where Name is a valid identifier used as key in the dictionary.
    /// </summary>
    /// <param name="input">The text containing placeholders.</param>
    /// <param name="values">The dictionary containing placeholder names and their corresponding values.</param>
    /// <returns>The input string with placeholders replaced by their values.</returns>
    /// <exception cref="KeyNotFoundException">Thrown when a placeholder key is not found in the dictionary.</exception>
    public static string Substitute(string input, IDictionary<string, string> values)
    {
        if (string.IsNullOrEmpty(input) || values == null)
        {
            return input;
        }

        // Replace placeholders like {Name}
        return Regex.Replace(input, "\\{(\\w+)\\}", match =>
        {
            string key = match.Groups[1].Value;
            if (!values.TryGetValue(key, out var value))
            {
                // Any unmatched placeholder fails the whole call rather than being kept literally.
                throw new KeyNotFoundException($"No substitution value provided for placeholder '{key}'.");
            }

            return value;
        });
    }
}
