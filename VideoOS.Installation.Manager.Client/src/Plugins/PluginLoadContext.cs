using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using Microsoft.Extensions.Logging;
using VideoOS.Installation.Manager.Core.Security;

namespace VideoOS.Installation.Manager.Client.Plugins;

/// <summary>
/// A collectible assembly load context for a single wizard plugin. It resolves the plugin's own
/// managed and native dependencies from the plugin folder while deferring the shared contract
/// assemblies (the plugin SDK, the core contracts and the VMS SDK) to the host's default context.
///
/// Deferring contract assemblies to the default context keeps a single identity for the shared types,
/// so the plugin's types are assignable to the host's. A copy of a contract assembly in the plugin
/// folder is never loaded; the host's copy is used instead.
/// </summary>
internal sealed class PluginLoadContext : AssemblyLoadContext
{
    private readonly AssemblyDependencyResolver _resolver;
    private readonly string _mainAssemblyPath;
    private readonly PluginAssemblyIntegrityValidator _validateIntegrity;
    private readonly ILogger _logger;

    public PluginLoadContext(
        string mainAssemblyPath,
        ILogger logger,
        PluginAssemblyIntegrityValidator? validateIntegrity = null)
        : base(name: "WizardPlugin:" + Path.GetFileNameWithoutExtension(mainAssemblyPath), isCollectible: true)
    {
        _mainAssemblyPath = mainAssemblyPath;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _resolver = new AssemblyDependencyResolver(mainAssemblyPath);
        // Without an injected validator, the default checks the bytes against the integrity
        // sidecar next to the file.
        _validateIntegrity = validateIntegrity
            ?? ((bytes, fileName, integrityFilePath)
                => IntegrityHelper.ValidateIntegrityBytesFromSidecar(bytes, fileName, integrityFilePath, _logger));

        // When the default context fails to resolve an assembly that this context has loaded (for example a
        // plugin type looked up by name from host code), fall back to the assemblies owned by this context.
        //
        // The handler holds the context weakly and deregisters itself on unload, so a long-lived plugin that reloads
        // repeatedly does not accumulate stale bindings in Default.Resolving nor get pinned by a strong capture.
        var self = new WeakReference<PluginLoadContext>(this);
        Func<AssemblyLoadContext, AssemblyName, Assembly?> defaultResolvingHandler =
            (_, assemblyName) => self.TryGetTarget(out var context) ? context.ResolveOwnedAssembly(assemblyName) : null;
        Default.Resolving += defaultResolvingHandler;
        // Removing the handler on unload keeps the default context from calling into an unloaded
        // context.
        Unloading += _ => Default.Resolving -= defaultResolvingHandler;
    }

    /// <summary>
    /// Finds an assembly by simple name among the assemblies loaded into this context, ignoring version and
    /// culture. Used as the <see cref="AssemblyLoadContext.Default"/> resolving fallback.
    /// </summary>
    /// <param name="assemblyName">The name of the assembly to find.</param>
    /// <returns>The matching assembly loaded in this context, or <see langword="null"/> if this context does not own it.</returns>
    private Assembly? ResolveOwnedAssembly(AssemblyName assemblyName)
    {
        foreach (var assembly in Assemblies)
        {
            // Only the simple name is compared, so any version of an owned assembly satisfies the
            // request.
            if (string.Equals(assembly.GetName().Name, assemblyName.Name, StringComparison.OrdinalIgnoreCase))
            {
                return assembly;
            }
        }

        return null;
    }

    /// <summary>
    /// Loads the plugin's main assembly into this context. The assembly image is integrity-verified against
    /// its signed sidecar before loading.
    /// </summary>
    /// <returns>The loaded main assembly.</returns>
    public Assembly LoadMainAssembly()
    {
        return LoadVerifiedFromPath(_mainAssemblyPath);
    }

    protected override Assembly? Load(AssemblyName assemblyName)
    {
        // This check runs before path resolution, so a contract copy in the plugin folder is never
        // even looked up.
        if (IsSharedContract(assemblyName))
        {
            // Shared contracts always come from the host (the default context) so the plugin and the
            // host see one type identity.
            return ResolveHostSharedContract(assemblyName);
        }

        // Returning null for names the plugin's dependency file does not list lets the runtime
        // fall back to the default context.
        var assemblyPath = _resolver.ResolveAssemblyToPath(assemblyName);
        if (assemblyPath == null)
        {
            return null;
        }

        return LoadVerifiedFromPath(assemblyPath);
    }

    /// <summary>
    /// Returns the contract assembly already loaded in the host (default context), matching by name.
    /// If the host has not loaded it yet, the request is deferred to default resolution so it is never
    /// loaded from the plugin folder.
    /// </summary>
    /// <param name="assemblyName">The contract assembly being requested by the plugin.</param>
    /// <returns>The host's loaded contract assembly, or <see langword="null"/> to defer to default resolution.</returns>
    private Assembly? ResolveHostSharedContract(AssemblyName assemblyName)
    {
        foreach (var hostLoaded in Default.Assemblies)
        {
            if (string.Equals(hostLoaded.GetName().Name, assemblyName.Name, StringComparison.OrdinalIgnoreCase))
            {
                return hostLoaded;
            }
        }

        // Not loaded into the host yet: defer to default resolution so it loads in the default context
        // (never from the plugin folder).
        _logger.LogDebug("Shared contract '{Assembly}' was not found among the host's loaded assemblies; deferring to default resolution.", assemblyName.FullName);
        return null;
    }

    private Assembly? LoadVerifiedFromPath(string assemblyPath)
    {
        // The verified bytes themselves are loaded, not the file again, so the file cannot change
        // between the check and the load.
        var bytes = VerifyIntegrityOrThrow(assemblyPath, isNative: false);

        // Loading from a stream leaves no lock on the file, so the cache folder can later be
        // replaced or pruned.
        using var stream = new MemoryStream(bytes);
        return LoadFromStream(stream);
    }

    internal byte[] VerifyIntegrityOrThrow(string filePath, bool isNative)
    {
        var bytes = File.ReadAllBytes(filePath);
        var fileName = Path.GetFileName(filePath);
        var integrityFilePath = IntegrityHelper.GetIntegrityFilePath(filePath);
        if (!_validateIntegrity(bytes, fileName, integrityFilePath))
        {
            var kind = isNative ? "native dependency" : "assembly";

            _logger.LogError(
                "Wizard plugin {Kind} '{Path}' failed integrity verification (missing or invalid integrity file '{IntegrityPath}'); refusing to load.",
                kind,
                filePath,
                integrityFilePath);
            throw new PluginIntegrityException(
                $"Integrity verification failed for plugin {kind} '{filePath}'.");
        }

        return bytes;
    }

    protected override IntPtr LoadUnmanagedDll(string unmanagedDllName)
    {
        var unmanagedPath = _resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
        if (unmanagedPath == null)
        {
            return IntPtr.Zero;
        }

        // Native libraries are checked too, but only the result is used; the library is then
        // loaded from its path.
        VerifyIntegrityOrThrow(unmanagedPath, isNative: true);

        return LoadUnmanagedDllFromPath(unmanagedPath);
    }

    private static bool IsSharedContract(AssemblyName assemblyName)
    {
        var name = assemblyName.Name;
        if (name == null)
        {
            return false;
        }

        // These three names must match the host's shared contract assemblies; adding a shared
        // assembly means adding it here.
        return name.Equals("VideoOS.Installation.Manager.Plugins.Sdk", StringComparison.OrdinalIgnoreCase)
               || name.Equals("VideoOS.Installation.Manager.Core", StringComparison.OrdinalIgnoreCase)
               || name.Equals("VideoOS.Platform", StringComparison.OrdinalIgnoreCase);
    }
}
