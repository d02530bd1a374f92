using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Core.ProductDetails;

namespace VideoOS.Installation.Manager.Agent.ServerServiceClient;

/// <summary>
/// Interface for communicating with the server service to download packages.
/// </summary>
public interface IServerServiceClient
{
    /// <summary>
    /// Gets the list of tasks from the server service.
    /// </summary>
    Task<List<TaskProperties>> GetTasksAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Gets the package properties for installation, including the list of required packages.
    /// </summary>
    Task<PackagePropertiesDTO?> GetPackageForInstallationAsync(Guid packageId, CancellationToken cancellationToken);

    /// <summary>
    /// Downloads the package file from the server.
    /// </summary>
    Task<bool> DownloadPackageAsync(Guid packageId, string localFilePath, CancellationToken stoppingToken);

    /// <summary>
    /// The bool result tells whether the server accepted the task update.
    /// </summary>
    Task<bool> UpdateTaskAsync(TaskProperties task,
        CancellationToken cancellationToken);

    /// <summary>
    /// Site info may be null.
    /// </summary>
    Task<bool> ReportSiteInfoAsync(SiteInfoDTO? siteInfo, CancellationToken cancellationToken);

    /// <summary>
    /// Tells the server the agent is stopping.
    /// </summary>
    Task ReportShutDown();

    /// <summary>
    /// Compared with GetLastConnectionRefusedTime to tell a refused connection from an ordinary
    /// disconnect.
    /// </summary>
    DateTime GetLastConnectedTime();

    /// <summary>
    /// Returns the last time the agent got connection refused (TLS/network level)
    /// </summary>
    DateTime GetLastConnectionRefusedTime();
    
    /// <summary>
    /// Null when no metadata could be fetched.
    /// </summary>
    Task<string?> GetLatestMetadataJsonAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Reports the result of a host system-requirements check to the server, correlated
    /// to the request that triggered it. The server caches the result in-memory only, so
    /// a server restart loses pending results — callers must treat a false return as
    /// "the answer was lost" rather than retrying immediately.
    /// </summary>
    Task<bool> ReportSystemRequirementsResultAsync(string correlationId, HostSystemRequirementsResult result, CancellationToken cancellationToken);
}
