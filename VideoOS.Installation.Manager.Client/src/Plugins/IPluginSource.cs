using VideoOS.Installation.Manager.Core.Common;

namespace VideoOS.Installation.Manager.Client.Plugins;

/// <summary>
/// Where wizard plugin assemblies come from: resolves the path of an existing assembly, and makes
/// sure one is present (fetching it when the source can), returning its path or null.
/// </summary>
public interface IPluginSource
{
    string? ResolveAssemblyPath(WizardPluginDescriptor? descriptor);

    Task<string?> EnsureAssemblyAsync(WizardPluginDescriptor? descriptor, CancellationToken cancellationToken = default);
}

/// <summary>
/// Fetches one plugin file (assembly or integrity manifest) of a plugin version from the server.
/// </summary>
internal interface IPluginFileDownloader
{
    Task<Stream> DownloadPluginFileAsync(string pluginId, string fileName, string? version = null, CancellationToken cancellationToken = default);
}

/// <summary>
/// Checks the bytes of a plugin file against its integrity sidecar before they are loaded.
/// </summary>
internal delegate bool PluginAssemblyIntegrityValidator(byte[] fileBytes, string fileName, string integrityFilePath);
