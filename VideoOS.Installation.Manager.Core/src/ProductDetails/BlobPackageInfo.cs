namespace VideoOS.Installation.Manager.Core.ProductDetails;

/// <summary>
/// Represents the information needed to locate a blob package in a generic blob storage or other
/// catalog.
/// </summary>
/// <param name="BlobFolderPath">The folder path in the blob storage where the packages are located (e.g. "ClientPlugins/Preview")</param>
/// <param name="ComponentType">The component type of the package</param>
/// <param name="Version">The version of the package</param>
/// <param name="FileName">The exact file name (e.g. "Vendor-ClientPlugin_1.0.0.0.zip")</param>
/// <param name="HasEula">Whether the package has an EULA file alongside it</param>
/// <param name="ReleaseNotesFileName">Filename of the release notes file alongside this package, or null if none</param>
public record BlobPackageInfo(string BlobFolderPath, ProductComponentType ComponentType, Version Version, string FileName, bool HasEula = false, string? ReleaseNotesFileName = null)
{
    /// <summary>
    /// The full blob path (folder + filename) that can be passed directly to the storage layer.
    /// </summary>
    public string BlobItemPath => BlobFolderPath.TrimEnd('/') + "/" + FileName;
}
