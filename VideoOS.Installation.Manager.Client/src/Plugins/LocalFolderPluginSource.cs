using VideoOS.Installation.Manager.Core.Common;

namespace VideoOS.Installation.Manager.Client.Plugins;

/// <summary>
/// A source that only resolves paths under the configured root and never downloads anything.
/// </summary>
internal sealed class LocalFolderPluginSource : IPluginSource
{
    private readonly PluginSourceOptions _options;

    /// <summary>
    /// Initializes a new instance of the <see cref="LocalFolderPluginSource"/> class.
    /// </summary>
    /// <param name="options">Plugin source configuration.</param>
    /// <exception cref="ArgumentNullException"><paramref name="options"/> is <see langword="null"/>.</exception>
    public LocalFolderPluginSource(PluginSourceOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
    }

    public string? ResolveAssemblyPath(WizardPluginDescriptor? descriptor)
    {
        return PluginPathResolver.ResolveAssemblyPath(descriptor, _options.PluginsRoot);
    }

    public Task<string?> EnsureAssemblyAsync(
        WizardPluginDescriptor? descriptor,
        CancellationToken cancellationToken = default)
    {
        // Nothing is fetched here, so the result can point at a file that does not exist; callers
        // must still check existence.
        return Task.FromResult(ResolveAssemblyPath(descriptor));
    }
}
