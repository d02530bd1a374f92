/*
 * Downloads plugin files through whichever LocalServiceClient the provider returns at call time,
 * passing the plugin ID, file name, optional version and cancellation token straight to that
 * client.
 */
namespace VideoOS.Installation.Manager.Client.Plugins;

internal sealed class LocalServicePluginFileDownloader : IPluginFileDownloader
{
    private readonly Func<LocalServiceClient?> _serviceClientProvider;

    public LocalServicePluginFileDownloader(Func<LocalServiceClient?> serviceClientProvider)
    {
        _serviceClientProvider = serviceClientProvider ?? throw new ArgumentNullException(nameof(serviceClientProvider));
    }

    public Task<Stream> DownloadPluginFileAsync(
        string pluginId,
        string fileName,
        string? version = null,
        CancellationToken cancellationToken = default)
    {
        // The provider is asked again on every call, and a null client throws here, before any
        // download starts.
        var serviceClient = _serviceClientProvider() ??
                            throw new InvalidOperationException("No service client is available to download plugin files.");

        return serviceClient.DownloadPluginFileAsync(pluginId, fileName, version, cancellationToken);
    }
}
