using System.IO;
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Core.Common;

namespace VideoOS.Installation.Manager.Client.Plugins;

internal static class PluginPathResolver
{
    /// <summary>
    /// Resolves a plugin assembly path under <paramref name="pluginsRoot"/> using PluginId as the folder name,
    /// falling back to the assembly file name for legacy layouts. The descriptor values are from the server (untrusted over the LAN),
    /// so the result is constrained to be a non-path-traversal segment path strictly inside the plugins root.
    /// </summary>
    /// <param name="descriptor">The wizard plugin descriptor.</param>
    /// <param name="pluginsRoot">The root folder to search under.</param>
    /// <returns>The resolved absolute path, or <see langword="null"/> when the resolved path is unsafe or outside the root.</returns>
    public static string? ResolveAssemblyPath(WizardPluginDescriptor? descriptor, string pluginsRoot)
    {
        // A null descriptor or a missing assembly name gives null, never a guessed path.
        if (descriptor == null || string.IsNullOrWhiteSpace(descriptor.AssemblyFileName))
        {
            return null;
        }

        var folder = GetFolderName(descriptor);
        if (!IsSafePathSegment(folder) || !IsSafePathSegment(descriptor.AssemblyFileName))
        {
            return null;
        }

        var version = descriptor.Version;
        var hasVersion = !string.IsNullOrWhiteSpace(version);
        // A blank version is allowed and selects the legacy layout without a version folder.
        if (hasVersion && !IsSafePathSegment(version))
        {
            return null;
        }

        var root = Path.GetFullPath(pluginsRoot);
        var candidate = hasVersion
            ? Path.GetFullPath(Path.Combine(root, folder, version!, descriptor.AssemblyFileName))
            : Path.GetFullPath(Path.Combine(root, folder, descriptor.AssemblyFileName));

        // The separator is appended so a sibling such as "PluginsOld" does not pass as being
        // inside "Plugins".
        var rootPrefix = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
        if (!candidate.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return candidate;
    }

    /// <summary>
    /// Resolves an existing plugin assembly path, preferring the client cache and falling back to the server cache.
    /// </summary>
    /// <param name="descriptor">The wizard plugin descriptor.</param>
    /// <param name="clientPluginsRoot">The client plugin cache root.</param>
    /// <param name="serverPluginsRoot">The server plugin cache root.</param>
    /// <returns>The resolved absolute path, or the client path when neither location has the assembly.</returns>
    public static string? ResolveExistingAssemblyPath(
        WizardPluginDescriptor? descriptor,
        string clientPluginsRoot,
        string serverPluginsRoot)
    {
        var clientPath = ResolveAssemblyPath(descriptor, clientPluginsRoot);
        if (!string.IsNullOrEmpty(clientPath) && File.Exists(clientPath!))
        {
            return clientPath;
        }

        var serverPath = ResolveAssemblyPath(descriptor, serverPluginsRoot);
        if (!string.IsNullOrEmpty(serverPath) && File.Exists(serverPath!))
        {
            return serverPath;
        }

        // When neither file exists the client path is preferred, so a later download lands in the
        // client cache.
        return clientPath ?? serverPath;
    }

    /// <summary>
    /// Gets the folder name used by cached wizard plugins.
    /// </summary>
    /// <param name="descriptor">The wizard plugin descriptor.</param>
    /// <returns>The PluginId when present; otherwise the assembly file name without extension.</returns>
    /// <remarks>
    /// The cache layout is <c>{PluginId}/{Version}/{AssemblyFileName}</c>; PluginId gives a stable,
    /// unique, install-directory-friendly key.
    /// </remarks>
    public static string GetFolderName(WizardPluginDescriptor descriptor)
    {
        if (string.IsNullOrWhiteSpace(descriptor.PluginId))
        {
            // Descriptors without a PluginId fall back to the assembly filename.
            return Path.GetFileNameWithoutExtension(descriptor.AssemblyFileName);
        }

        return descriptor.PluginId;
    }

    /// <summary>
    /// Determines whether a path segment can safely be used inside a local plugin cache path.
    /// </summary>
    /// <param name="segment">The path segment to validate.</param>
    /// <returns><see langword="true"/> when the segment is safe; otherwise <see langword="false"/>.</returns>
    public static bool IsSafePathSegment(string? segment)
    {
        return PathHelper.IsSafePathSegment(segment);
    }
}
