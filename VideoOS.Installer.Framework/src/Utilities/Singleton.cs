using System;

namespace VideoOS.Installer.Framework.Utilities;

/// <summary>
/// Helper class to implement a Singleton base class pattern.
/// </summary>
/// <typeparam name="T">Type to implement.</typeparam>
public class Singleton<T>
{
    /// <summary>
    /// The real instance.
    /// </summary>
    private static T? _instance = CreateInstance(_instance);

    public Singleton()
    {
    }

    /// <summary>
    /// Gets the singleton instance of the class.
    /// </summary>
    /// <returns>Singleton instance of the class.</returns>
    public static T Instance => CreateInstance(_instance);

    /// <summary>
    /// Create the singleton class instance.
    /// </summary>
    /// <returns>Class instance.</returns>
    /// <exception cref="InvalidOperationException">Thrown if class fail to instantiate.</exception>
    public static T CreateInstance(T? instance = default)
    {
        // Passing a non-null instance keeps and returns the cached field, ignoring the argument; T
        // needs a public parameterless constructor.
        if (instance == null)
        {
            _instance = Activator.CreateInstance<T>();

            if (_instance == null)
            {
                throw new InvalidOperationException("Cannot create instance of type " + typeof(T).Name);
            }
        }

        return _instance!;
    }
}
