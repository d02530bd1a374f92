/*
 * Contract for checking online sources for package updates and device packs, and for downloading
 * packages, EULA archives and plugin files.
 */
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Core.ProductDetails;

namespace VideoOS.Installation.Manager.LocalService.Packages;

public interface IOnlinePackagesManager
{
    /// <summary>
    /// Settable flags marking an updates check or a device pack check as pending.
    /// </summary>
    bool PendingUpdatesCheck { get; set; }

    bool PendingDevicePackCheck { get; set; }

    Task CheckForUpdates(CancellationToken cancellationToken, bool enableEulaFetch = false, IReadOnlyList<BlobPackageInfo> blobPackageInfos = null);

    Task CheckForDevicePack(CancellationToken cancellationToken);

    /// <summary>
    /// Progress is given within progressMin to progressMax, 50 to 100 by default, and the call
    /// returns a bool.
    /// </summary>
    Task<bool> DownloadPackage(TaskProperties taskProperties, double progressMin = 50, double progressMax = 100, CancellationToken cancellationToken = default);

    Task DownloadEulaZipFileAsync(string packageUrl, HttpClient client);

    Task<string> DownloadPluginFilesAsync(string blobFolderPath, string pluginId, string assemblyFileName, string version = null, HttpClient client = null, CancellationToken cancellationToken = default);
}
