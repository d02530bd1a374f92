/*
 * Loads wizard plugin assemblies into their own load contexts and keeps one instance per plugin.
 * The registry and lock are static, so every loader instance shares them whatever its source. Load
 * resolves the path and builds a cache key and version token. Under the lock it returns a cached
 * instance whose token matches, or unloads the stale one. It then checks SDK compatibility and
 * file presence, loads the assembly, picks and instantiates the plugin type, verifies its id and
 * caches it. Unload removes an entry and unloads its context.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Microsoft.Extensions.Logging;
using VideoOS.Installation.Manager.Core.Common;
using VideoOS.Installation.Manager.Plugins.Sdk;
using System.Threading;

namespace VideoOS.Installation.Manager.Client.Plugins
{
    /// <summary>
    /// Client-side registry of loaded wizard plugins, keyed by plugin id and guarded by a lock.
    /// Resolves an assembly via <see cref="IPluginSource.ResolveAssemblyPath"/> when no path is given.
    /// </summary>
    internal sealed class WizardPluginLoader
    {
        /// <summary>
        /// The version token detects a changed plugin on the next Load, and the context is kept so
        /// it can be unloaded later.
        /// </summary>
        private sealed record LoadedPlugin(
            string VersionToken,
            PluginLoadContext Context,
            IWizardPlugin Plugin);

        private readonly IPluginSource _source;

        /// <summary>
        /// Keys compare case-insensitively, so "Foo" and "foo" refer to the same cached plugin.
        /// </summary>
        private static readonly Dictionary<string, LoadedPlugin> _loadedPlugins =
            new(StringComparer.OrdinalIgnoreCase);
        private static readonly Lock _loadLock = new();

        public WizardPluginLoader(IPluginSource source)
        {
            _source = source ?? throw new ArgumentNullException(nameof(source));
        }

        /// <summary>
        /// Test-only reset of the static plugin cache. Unloads every loaded context.
        /// </summary>
        internal static void ResetRegistryForTesting()
        {
            // Each context is unloaded before the dictionary is cleared, so no cached context is
            // dropped without being unloaded.
            using (_loadLock.EnterScope())
            {
                foreach (var entry in _loadedPlugins.Values)
                {
                    entry.Context.Unload();
                }

                _loadedPlugins.Clear();
            }
        }

        /// <summary>
        /// Resolve, load, and instantiate the plugin assembly for the descriptor. Cached.
        /// </summary>
        public IWizardPlugin? Load(WizardPluginDescriptor descriptor, ILogger logger, string assemblyPath = null)
        {
            // An explicit path overrides the source. The error below fires for any empty path, not
            // only a missing file name.
            assemblyPath ??= _source.ResolveAssemblyPath(descriptor);
            if (string.IsNullOrEmpty(assemblyPath))
            {
                logger.LogError("Wizard plugin descriptor has no assembly file name; cannot load plugin.");
                return null;
            }

            // The key and token are computed outside the lock; the token may read the file's
            // timestamp.
            var cacheKey = BuildCacheKey(descriptor, assemblyPath);
            var versionToken = ResolveVersionToken(descriptor, assemblyPath);
            using (_loadLock.EnterScope())
            {
                if (_loadedPlugins.TryGetValue(cacheKey, out var cached))
                {
                    // For example, cached "1.2.0" and current "1.2.0" reuse the instance, while
                    // "1.3.0" evicts it. Two empty tokens count as equal.
                    if (string.Equals(cached.VersionToken, versionToken, StringComparison.OrdinalIgnoreCase))
                    {
                        return cached.Plugin;
                    }

                    logger.LogInformation(
                        "Wizard plugin '{Path}' version changed from '{OldVersion}' to '{NewVersion}'; unloading the previous plugin context before reloading.",
                        assemblyPath,
                        cached.VersionToken,
                        versionToken);

                    // The old context is unloaded before the new load is attempted. If the reload
                    // then fails, nothing remains cached for this key.
                    EvictAndUnload(cacheKey, cached);
                }

                // The SDK check comes before the file check, so an incompatible descriptor is
                // rejected even when the file is missing.
                if (!IsSdkVersionCompatible(descriptor.MinSdkVersion, logger, assemblyPath))
                {
                    return null;
                }

                // A missing folder is logged as a warning that the standard experience will be
                // used. A missing file in an existing folder, or a bare file name with no folder,
                // is an error.
                if (!File.Exists(assemblyPath))
                {
                    var folder = Path.GetDirectoryName(assemblyPath);
                    if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
                    {
                        logger.LogWarning(
                            "Wizard plugin folder '{Folder}' does not exist; the plugin install experience is unavailable and the standard experience will be used.",
                            folder);
                    }
                    else
                    {
                        logger.LogError("Wizard plugin assembly not found at '{Path}'.", assemblyPath);
                    }

                    return null;
                }

                try
                {
                    // Every uncached load creates a new context, and the plugin's types come from
                    // that context.
                    var context = new PluginLoadContext(assemblyPath, logger);
                    var assembly = context.LoadMainAssembly();
                    var pluginType = ResolvePluginType(assembly, descriptor.EntryPointType, logger);
                    if (pluginType is null)
                    {
                        return null;
                    }

                    // Activator.CreateInstance needs a public parameterless constructor. If there
                    // is none it throws, and the catch below turns that into a logged null.
                    if (Activator.CreateInstance(pluginType) is not IWizardPlugin plugin)
                    {
                        logger.LogError(
                            "Type '{Type}' in '{Path}' does not implement IWizardPlugin.",
                            pluginType.FullName,
                            assemblyPath);
                        return null;
                    }

                    // The id is compared case-sensitively, unlike the case-insensitive cache key.
                    // The check is skipped when the descriptor has no id.
                    if (!string.IsNullOrWhiteSpace(descriptor.PluginId)
                        && !string.Equals(descriptor.PluginId, plugin.Id, StringComparison.Ordinal))
                    {
                        logger.LogError(
                            "Wizard plugin id mismatch: metadata expected '{Expected}' but assembly '{Path}' reported '{Actual}'.",
                            descriptor.PluginId,
                            assemblyPath,
                            plugin.Id);
                        return null;
                    }

                    // The indexer replaces any entry under this key with the new context and
                    // token.
                    _loadedPlugins[cacheKey] = new LoadedPlugin(
                        versionToken,
                        context,
                        plugin);

                    return plugin;
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Failed to load wizard plugin from '{Path}'.", assemblyPath);
                    return null;
                }
            }
        }

        /// <summary>
        /// Unloads the <see cref="PluginLoadContext"/> for the descriptor's wizard plugin assembly.
        /// </summary>
        /// <returns><c>true</c> when a cached load context existed and was unloaded.</returns>
        public bool Unload(WizardPluginDescriptor descriptor, string assemblyPath = null)
        {
            // Uses the same path and key rules as Load, so it finds the entry Load created for the
            // same descriptor.
            assemblyPath ??= _source.ResolveAssemblyPath(descriptor);
            if (string.IsNullOrEmpty(assemblyPath))
            {
                return false;
            }

            var cacheKey = BuildCacheKey(descriptor, assemblyPath);
            using (_loadLock.EnterScope())
            {
                if (!_loadedPlugins.TryGetValue(cacheKey, out var cached))
                {
                    return false;
                }

                EvictAndUnload(cacheKey, cached);
                return true;
            }
        }

        /// <summary>
        /// The key is the trimmed PluginId, then the file name without its extension, then the full
        /// path. With a blank id, C:\p\Foo.Wizard.dll gives "Foo.Wizard", and a path ending in a
        /// separator falls through to the full path.
        /// </summary>
        private static string BuildCacheKey(WizardPluginDescriptor descriptor, string assemblyPath)
        {
            if (!string.IsNullOrWhiteSpace(descriptor.PluginId))
            {
                return descriptor.PluginId.Trim();
            }

            var assemblyName = Path.GetFileNameWithoutExtension(assemblyPath);
            if (!string.IsNullOrEmpty(assemblyName))
            {
                return assemblyName;
            }

            return Path.GetFullPath(assemblyPath);
        }

        /// <summary>
        /// Both callers already hold the lock. The entry is removed first, so it never stays listed
        /// after its context is unloaded.
        /// </summary>
        private static void EvictAndUnload(string cacheKey, LoadedPlugin entry)
        {
            _loadedPlugins.Remove(cacheKey);
            entry.Context.Unload();
        }

        /// <summary>
        /// The trimmed descriptor version wins, so "1.2.0 " becomes "1.2.0". Otherwise the token is
        /// the file's last-write time in ticks, so rewriting the file changes the token. For a
        /// missing file, GetLastWriteTimeUtc returns a fixed placeholder time instead of throwing.
        /// </summary>
        private static string ResolveVersionToken(WizardPluginDescriptor descriptor, string assemblyPath)
        {
            if (!string.IsNullOrWhiteSpace(descriptor.Version))
            {
                return descriptor.Version.Trim();
            }

            try
            {
                var ticks = File.GetLastWriteTimeUtc(assemblyPath).Ticks;
                return ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (IOException)
            {
                // If the timestamp cannot be read, the token is empty.
                return string.Empty;
            }
            catch (UnauthorizedAccessException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Validates that the host SDK satisfies the plugin's declared minimum SDK version.
        /// Returns false (with an error log) when the host SDK is too old to run the plugin.
        /// </summary>
        private static bool IsSdkVersionCompatible(string minSdkVersion, ILogger logger, string assemblyPath)
        {
            var result = CheckSdkCompatibility(minSdkVersion);
            if (!result.IsCompatible)
            {
                logger.LogError(
                    "Wizard plugin '{Path}' requires plugin SDK version '{Required}' but the host provides '{Host}'; the plugin will not be loaded.",
                    assemblyPath,
                    result.RequiredVersion,
                    result.HostVersion);
            }

            return result.IsCompatible;
        }

        /// <summary>
        /// Pure SDK-version compatibility check, extracted for unit-testability.
        /// A null, empty, or unparseable <paramref name="minSdkVersion"/> is treated as
        /// "no requirement" and is always compatible.
        /// </summary>
        internal static SdkCompatibilityResult CheckSdkCompatibility(string minSdkVersion)
        {
            // Version.TryParse needs two to four numeric parts, so "2" fails to parse and counts
            // as no requirement.
            if (string.IsNullOrWhiteSpace(minSdkVersion) || !Version.TryParse(minSdkVersion, out var requiredVersion))
            {
                return new SdkCompatibilityResult(IsCompatible: true, RequiredVersion: null, HostVersion: null);
            }

            var hostVersion = typeof(IWizardPlugin).Assembly.GetName().Version;
            var compatible = hostVersion is null || hostVersion >= requiredVersion;
            return new SdkCompatibilityResult(compatible, requiredVersion, hostVersion);
        }

        internal readonly record struct SdkCompatibilityResult(
            bool IsCompatible,
            Version? RequiredVersion,
            Version? HostVersion);

        /// <summary>
        /// Resolves the wizard plugin type. When <paramref name="entryPointType"/> is provided it is
        /// the single source of truth.
        /// </summary>
        private static Type? ResolvePluginType(Assembly assembly, string? entryPointType, ILogger logger)
        {
            // When an entry point is named, a missing or wrong type returns null and the exported
            // types are not scanned.
            if (!string.IsNullOrWhiteSpace(entryPointType))
            {
                // The lookup is case-sensitive and returns null instead of throwing when the type
                // is missing.
                var type = assembly.GetType(entryPointType, throwOnError: false, ignoreCase: false);
                if (type is not null)
                {
                    if (typeof(IWizardPlugin).IsAssignableFrom(type))
                    {
                        return type;
                    }

                    // Type was found but does not implement IWizardPlugin — report the interface identity so
                    // cross-context misses are distinguishable from "no such type".
                    var hostSdkAssembly = typeof(IWizardPlugin).Assembly;
                    // IsAssignableFrom compares type identity. This search matches only by full
                    // name, to find an IWizardPlugin that looks the same but comes from another
                    // assembly copy.
                    var implemented = Array.Find(
                        type.GetInterfaces(),
                        i => string.Equals(i.FullName, typeof(IWizardPlugin).FullName, StringComparison.Ordinal));
                    logger.LogError(
                        "Configured entry-point type '{Type}' was found but does not implement the host's IWizardPlugin. " +
                        "Host IWizardPlugin from '{HostSdk}' (context '{HostContext}'); plugin implements '{PluginInterface}' from '{PluginSdk}' (context '{PluginContext}').",
                        entryPointType,
                        hostSdkAssembly.FullName,
                        AssemblyLoadContext.GetLoadContext(hostSdkAssembly)?.Name ?? "Default",
                        implemented?.FullName ?? "(none)",
                        implemented?.Assembly.FullName ?? "(none)",
                        implemented != null ? AssemblyLoadContext.GetLoadContext(implemented.Assembly)?.Name ?? "Default" : "(none)");
                    return null;
                }

                logger.LogError(
                    "Configured entry-point type '{Type}' was not found in assembly '{Assembly}'. Available exported types: [{Exported}].",
                    entryPointType,
                    assembly.FullName,
                    string.Join(", ", SafeGetExportedTypeNames(assembly)));
                return null;
            }

            // Without an entry point, only public, concrete types assignable to the host's
            // IWizardPlugin qualify.
            var candidates = assembly
                .GetExportedTypes()
                .Where(t => t is not null && !t.IsAbstract && !t.IsInterface && typeof(IWizardPlugin).IsAssignableFrom(t))
                .ToList();

            // A type marked with WizardPluginAttribute is preferred. Otherwise the first
            // qualifying type in the order GetExportedTypes returns them is used.
            var pluginType = candidates.FirstOrDefault(t => t.GetCustomAttribute<WizardPluginAttribute>() is not null)
                ?? candidates.FirstOrDefault();

            if (pluginType is null)
            {
                logger.LogError("No IWizardPlugin implementation found in '{Assembly}'.", assembly.FullName);
            }

            return pluginType;
        }

        private static IEnumerable<string> SafeGetExportedTypeNames(Assembly assembly)
        {
            try
            {
                // If one of the three listed exceptions is thrown, the list becomes a single entry
                // with the exception type and message, so the not-found log can still be written.
                return assembly.GetExportedTypes().Select(t => t.FullName ?? t.Name);
            }
            catch (Exception ex) when (ex is ReflectionTypeLoadException or FileNotFoundException or TypeLoadException)
            {
                return new[] { $"{ex.GetType().Name}: {ex.Message}" };
            }
        }
    }
}
