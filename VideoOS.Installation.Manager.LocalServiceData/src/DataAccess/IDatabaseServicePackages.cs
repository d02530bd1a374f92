using VideoOS.Installation.Manager.Core;

namespace VideoOS.Installation.Manager.LocalServiceData.DataAccess;

public interface IDatabaseServicePackages
{
    /// <summary>
    /// Takes both "Online" and "Local" packages; the returned int is whatever the implementation
    /// reports for the insert.
    /// </summary>
    public Task<int> InsertPackageAsync(PackagePropertiesDTO entity);

    /// <summary>
    /// Attempts to insert a local package. Returns (success, sitesUpdated).
    /// </summary>
    public Task<(bool success, bool sitesUpdated)> InsertLocalPackageAsync(PackagePropertiesDTO packageProperties);

    /// <summary>
    /// Updates an existing package with the values from the provided DTO. Intended for changing only the mutable fields like "LastUsed".
    /// </summary>
    public Task<bool> UpdatePackageAsync(PackagePropertiesDTO entity);

    /// <summary>
    /// Finds all packages in the database (both "Online" and "Local" types).
    /// </summary>
    public Task<List<PackagePropertiesDTO>> FindAllPackagesAsync();

    /// <summary>
    /// Finds a package by its id (both "Online" and "Local" types).
    /// </summary>
    public Task<PackagePropertiesDTO?> FindPackageByIdAsync(Guid id);

    /// <summary>
    /// Deletes a "Local" package by file name.
    /// Returns (success, sitesUpdated): whether a package row was deleted, and whether sites changed.
    /// </summary>
    public Task<(bool success, bool sitesUpdated)> DeleteLocalPackageAsync(string fileName);

    /// <summary>
    /// Deletes an "Online" package by file name.
    /// </summary>
    public Task<bool> DeleteOnlinePackageAsync(string fileName);

    /// <summary>
    /// Looks for a "Local" package by file name and returns DTO or null if not found.
    /// </summary>
    public Task<PackagePropertiesDTO?> FindLocalPackageByFileNameAsync(string fileName);
    /// <summary>
    /// Counterpart of FindLocalPackageByFileNameAsync for "Online" packages; returns null when no
    /// package of that type has the file name.
    /// </summary>
    public Task<PackagePropertiesDTO?> FindOnlinePackageByFileNameAsync(string fileName);

    /// <summary>
    /// Returns only "Local" packages; element type is nullable, so callers should be ready to see
    /// null entries.
    /// </summary>
    public Task<List<PackagePropertiesDTO?>> FindLocalPackagesAsync();
    public Task<List<PackagePropertiesDTO?>> FindOnlinePackagesAsync();
}
