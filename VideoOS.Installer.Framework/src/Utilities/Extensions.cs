using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;

namespace VideoOS.Installer.Framework.Utilities;

/// <summary>
///   Helper class to implement general extensions methods.
/// </summary>
public static class Extensions
{
    /// <summary>
    ///  Check a <see cref="IEnumerable{T}"/> for duplicate items.
    /// </summary>
    /// <param name="enumerable">Enumerable with values.</param>
    /// <typeparam name="T">Generic type.</typeparam>
    /// <returns>True if any duplicate values were found.</returns>
    public static bool HasDuplicates<T>(this IEnumerable<T> enumerable)
    {
        var hashset = new HashSet<T>();

        // Any stops at the first failed Add, so enumeration halts at the first duplicate; an empty
        // sequence gives false.
        return enumerable.Any(item => hashset.Add(item) == false);
    }

    /// <summary>
    ///  Display values a readable file sizes.
    /// </summary>
    /// <param name="i">Input value, number.</param>
    /// <returns>Readable text, including size unit.</returns>
    public static string AsReadableFileSize(this long i)
    {
        // For long.MinValue the negation overflows and stays negative, so that value falls into
        // the Bytes branch.
        long absolute_i = (i < 0 ? -i : i);
        (string suffix, long readable) = absolute_i switch
        {
            >= 0x1000000000000000 => ("EB", i >> 50),
            >= 0x4000000000000 => ("PB", i >> 40),
            >= 0x10000000000 => ("TB", i >> 30),
            >= 0x40000000 => ("GB", i >> 20),
            >= 0x100000 => ("MB", i >> 10),
            >= 0x400 => ("KB", i),
            _ => ("Bytes", 0)
        };

        (string suff, double val) = (Suffix: suffix, Readable: (double)readable);

        if (absolute_i < 0x400)
        {
            return FormattableString.Invariant($"{i} {suff}");
        }

        double number = val / 1024;
        return FormattableString.Invariant($"{number:F3} {suff}");
    }

    /// <summary>
    ///   The types of an assembly that load here: a windowed entry assembly started without its
    ///   desktop runtime (the console commands) still gives its handler and option types.
    /// </summary>
    public static IEnumerable<Type> GetLoadableTypes(this System.Reflection.Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (System.Reflection.ReflectionTypeLoadException ex)
        {
            return ex.Types.Where(t => t != null).Select(t => t!);
        }
    }

    /// <summary>
    ///   Convert string data to a <see cref="SecureString"/>.
    /// </summary>
    /// <param name="data">String data.</param>
    /// <returns>Converted value.</returns>
    public static SecureString AsSecureString(this string data)
    {
        var result = new SecureString();
        // The resulting SecureString is left writable; callers own it and should dispose of it.
        data.ToCharArray().ToList().ForEach(result.AppendChar);

        return result;
    }
}
