/*
 * Keeps site records in an Entity Framework Core database and mirrors them in DtoCache, where each
 * site DTO is stored twice, under its Guid id and under its lowercased hostname. Every database
 * access goes through _bufferedDatabase.ExecuteWriter or ExecuteReader with a delegate that
 * receives a ServiceDataContext. The work runs synchronously, and the result is then wrapped in a
 * completed Task. Write methods change the database first and then edit or replace the cached
 * DTOs. Most query methods read only the cache, so LoadAllSites has to fill it before lookups can
 * return stored sites. Update merges go through MergeSiteData and EnsureProductComponents, which
 * also decide which PatchInstallProperties rows stay in use.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace VideoOS.Installation.Manager.LocalServiceData.DataAccess;

/// <summary>
/// Implements IDatabaseServiceSites. Both cache keys of a site are meant to point at one DTO
/// object, so an in-place edit made through either key is seen through the other.
/// </summary>
public class DatabaseServiceSites : IDatabaseServiceSites {
    /// <summary>
    /// Passes a ServiceDataContext to each delegate given to ExecuteWriter or ExecuteReader and
    /// returns that delegate's result. Every database call in this class goes through it.
    /// </summary>
    private DualBufferDatabase _bufferedDatabase;

    public DatabaseServiceSites(DualBufferDatabase dataBase) {
        _bufferedDatabase = dataBase;
    }

    #region Sites

    /// <summary>
    /// Throws ArgumentException for an empty Guid or an empty certificate; hostName is not checked.
    /// Returns true only when SaveChanges reports at least one written row.
    /// </summary>
    public async Task<bool> InsertSiteAsync(Guid id, string siteCertificate, string hostName) {
        if (id == Guid.Empty) {
            throw new ArgumentException("Site ID missing.");
        }
        if (string.IsNullOrEmpty(siteCertificate)) {
            throw new ArgumentException("Site certificate missing.");
        }

        return await Task.FromResult(
            _bufferedDatabase.ExecuteWriter((ServiceDataContext ctx) => {
                // Check if site already exists
                if (ctx.SiteInfo
                       .AsNoTracking()
                       .Any(s => s.Id == id || s.Hostname.ToLower() == hostName.ToLower())) {
                    // Zero makes the outer "> 0" false. A duplicate id, or a hostname equal to a
                    // stored one ignoring case, therefore yields false without writing anything.
                    return 0;
                }

                // A single timestamp feeds RegistrationTime, LastModified and LastReportedTime, so
                // all three start out equal.
                var now = DateTime.UtcNow; // Ensure time is set before insert
                var newSite = new Models.SiteInfo {
                    Id = id,
                    SiteCertificate = siteCertificate,
                    Hostname = hostName,
                    DisplayName = hostName,
                    RegistrationTime = now,
                    LastModified = now,
                    LastReportedTime = now,
                    Status = Core.HostStatus.NotResponding // Default status for new sites
                };

                ctx.SiteInfo.Add(newSite);
                // Resets tracked PackageProperties entries that already exist in the database to
                // Unchanged before SaveChanges, so only the new site data is written.
                EnsurePackagePropertiesEntities(ctx);
                var dtoSite = DTOManager.SiteInfoToDTO(newSite);
                dtoSite.Status = newSite.Status; // Ensure DTO status matches the entity status
                // The same DTO instance goes under both keys, so a later in-place edit through the
                // Guid key also shows through the hostname key.
                DtoCache.Set(id, dtoSite);
                DtoCache.Set(hostName.ToLower(), dtoSite);
                return ctx.SaveChanges();
            }) > 0);
    }
    /// <summary>
    /// Returns false when no row has the id. Otherwise it returns true only if SaveChanges counted
    /// changes. Throws ArgumentException when the DTO has an empty Guid.
    /// </summary>
    public async Task<bool> UpdateSiteAsync(Core.SiteInfoDTO siteInfo, Microsoft.Extensions.Logging.ILogger? logger = null) {
        if (siteInfo.Id == Guid.Empty) {
            throw new ArgumentException("Site ID missing. Unable to update site.");
        }
        // Converting before the writer runs lets the merge compare entity objects on both sides.
        var newEntity = DTOManager.SiteInfoFromDTO(siteInfo);
        return await Task.FromResult(_bufferedDatabase.ExecuteWriter((ServiceDataContext ctx) => {
            // Loads the site as a tracked entity together with the navigations that MergeSiteData
            // reads and edits: components, their patch properties and their newer packages.
            var oldEntity = ctx.SiteInfo
                .Include(x => x.ProductComponents!)
                    .ThenInclude(p => p.PatchInstallProperties)
                .Include(x => x.ProductComponents!)
                    .ThenInclude(p => p.AvailableNewerPackages)
                .FirstOrDefault(x => x.Id == newEntity.Id);
            if (oldEntity == null) {
                return false;
            }
            MergeSiteData(oldEntity, newEntity, ctx);
            oldEntity.LastModified = DateTime.UtcNow;
            // Blocks on the async bulk delete inside the synchronous delegate. ExecuteDeleteAsync
            // acts on stored rows straight away, so it removes rows already saved with IsUsed
            // false. A flag cleared by EnsureProductComponents during this call is written by the
            // SaveChanges below, and the row is removed by a later update.
            CleanProductInstallComponentsAsync(ctx).GetAwaiter().GetResult();

            ctx.SiteInfo.Update(oldEntity);
            var nrOfEntries = ctx.SaveChanges();
            logger?.LogDebug("DB UpdateSiteAsync -- saved entries: {entries}", nrOfEntries);

            // Caches the caller's DTO object rather than one built from the merged entity, under
            // the id and the current lowercased hostname.
            DtoCache.Set(oldEntity.Id, siteInfo);
            DtoCache.Set(oldEntity.Hostname.ToLower(), siteInfo);

            return nrOfEntries > 0;
        }));
    }
    /// <summary>
    /// Copies the changed scalar fields, then reconciles components by ComponentType and packages
    /// by Id. The order of steps is: EnsureProductComponents picks the patch rows first, components
    /// missing from the new list are removed next, and matching components are then added or
    /// updated. Status is copied at the end in every case.
    /// </summary>
    private void MergeSiteData(Models.SiteInfo oldEntity, Models.SiteInfo newEntity, ServiceDataContext context) {
        if (oldEntity == null) {
            throw new ArgumentNullException(nameof(oldEntity));
        }

        if (newEntity == null) {
            throw new ArgumentNullException(nameof(newEntity));
        }

        // Update scalar / direct properties if changed
        if (oldEntity.DisplayName != newEntity.DisplayName) {
            oldEntity.DisplayName = newEntity.DisplayName;
        }

        if (oldEntity.HasInstalledComponents != newEntity.HasInstalledComponents) {
            oldEntity.HasInstalledComponents = newEntity.HasInstalledComponents;
        }

        if (oldEntity.Hostname != newEntity.Hostname) {
            oldEntity.Hostname = newEntity.Hostname;
        }

        if (oldEntity.IpAddresses != newEntity.IpAddresses) {
            oldEntity.IpAddresses = newEntity.IpAddresses;
        }

        if (oldEntity.LastReportedTime != newEntity.LastReportedTime) {
            oldEntity.LastReportedTime = newEntity.LastReportedTime;
        }

        // Merge product components (only if lists changed or elements changed)
        if (newEntity.ProductComponents is not null) {
            var productsToProcess = EnsureProductComponents(
                oldEntity.ProductComponents!, newEntity.ProductComponents, context);
            // ComponentType is the matching key. If two incoming entries share a type, both
            // resolve to the same stored component, and the later one's values remain.
            var productComponentTypes = new HashSet<Core.ProductComponentType>(productsToProcess.Select(x => x.ComponentType));


            // remove outdated products
            foreach (var oldProduct in oldEntity.ProductComponents.ToList()) {
                // Walking a ToList copy lets items be removed from ProductComponents inside the
                // loop.
                if (!productComponentTypes.Contains(oldProduct.ComponentType)) {
                    oldEntity.ProductComponents.Remove(oldProduct);
                    // this should delete the orphaned outdatedProduct due to cascade delete
                }
            }

            foreach (var product in productsToProcess) {
                // Find matching product
                var productToUpdate = oldEntity.ProductComponents.FirstOrDefault(x => x.ComponentType == product.ComponentType);
                if (productToUpdate == null) {
                    // An unmatched component is attached as it arrived, including its patch
                    // properties and packages.
                    oldEntity.ProductComponents.Add(product); // Add new product if not found
                } else {
                    // merge newer packages
                    if (product.AvailableNewerPackages != null) {
                        // Example: stored packages {A,B} and incoming packages {B,C}. C is added,
                        // B gets the incoming Version, and A is removed because its Id is not in
                        // this set.
                        var packageIds = new HashSet<Guid>(product.AvailableNewerPackages.Select(x => x.Id));

                        // add or update packages in new list
                        foreach (var package in product.AvailableNewerPackages) {
                            // On an existing package only Version is overwritten; its other fields
                            // keep their stored values.
                            var packageToUpdate = productToUpdate.AvailableNewerPackages!
                                .FirstOrDefault(x => x.Id == package.Id);
                            if (packageToUpdate == null) {
                                // Add new package
                                productToUpdate.AvailableNewerPackages!.Add(package);
                            } else {
                                // Update existing package
                                packageToUpdate.Version = package.Version;
                            }
                        }
                        // remove outdated packages
                        foreach (var oldPackage in productToUpdate.AvailableNewerPackages!.ToList()) {
                            if (!packageIds.Contains(oldPackage.Id)) {
                                productToUpdate.AvailableNewerPackages!.Remove(oldPackage);
                            }
                        }
                    }

                    // Takes the instance chosen by EnsureProductComponents, which is the stored
                    // one when the versions match. When it is null, the foreign key is cleared as
                    // well so the component no longer points at its old patch row.
                    productToUpdate.PatchInstallProperties = product.PatchInstallProperties;
                    if (productToUpdate.PatchInstallProperties == null) {
                        productToUpdate.PatchInstallPropertiesId = null;
                    }
                    productToUpdate.ComponentType = product.ComponentType;
                    productToUpdate.DisplayName = product.DisplayName;
                    productToUpdate.Patched = product.Patched;
                    productToUpdate.Status = product.Status;
                    productToUpdate.Version = product.Version;
                    productToUpdate.InstallDate = product.InstallDate;
                }
            }
        }
        // Copied even when ProductComponents is null, so the site status follows the caller on
        // every merge.
        oldEntity.Status = newEntity.Status;
    }

    /// <summary>
    /// Throws ArgumentException when siteIds is null or empty. Returns the number of rows
    /// ExecuteUpdate changed; ids with no row are not counted. The bulk update runs at once in the
    /// database, outside change tracking and SaveChanges.
    /// </summary>
    public async Task<int> SetSitesAuthorizedAsync(IEnumerable<Guid> siteIds, bool value) {
        if (siteIds == null || !siteIds.Any()) {
            throw new ArgumentException("No site IDs provided.");
        }
        var result = _bufferedDatabase.ExecuteWriter((ServiceDataContext ctx) => {
            var now = DateTime.UtcNow;
            // Granting sets AuthorizationTime to now; revoking keeps the stored time. LastModified
            // changes in both cases.
            return ctx.SiteInfo
                 .Where(s => siteIds.Contains(s.Id))
                 .ExecuteUpdate(setters => setters
                     .SetProperty(s => s.IsAuthorized, value)
                     .SetProperty(s => s.AuthorizationTime, s => value ? now : s.AuthorizationTime)
                     .SetProperty(s => s.LastModified, now));
        });

        // Update the DTO cache accordingly
        foreach (var id in siteIds) {
            // Only sites present in the cache are edited. The Guid entry already holds the edited
            // object, and the hostname entry is set to that same object. The cache times come from
            // separate DateTime.UtcNow calls, so they can differ slightly from the database value.
            if (DtoCache.TryGet(id, out Core.SiteInfoDTO? oldDtoSite)) {
                oldDtoSite!.SecurityInfo.IsAuthorized = value;
                oldDtoSite!.SecurityInfo.AuthorizationTime = value ? DateTime.UtcNow : oldDtoSite!.SecurityInfo.AuthorizationTime;
                oldDtoSite!.LastModified = DateTime.UtcNow;
                DtoCache.Set(oldDtoSite.Hostname.ToLower(), oldDtoSite);
            }
        }
        return await Task.FromResult(result);
    }

    /// <summary>
    /// Matches rows by hostname with SQL LIKE, so the incoming hostname works as a LIKE pattern.
    /// Whether the match ignores case depends on the database. Only Status and LastModified are
    /// written.
    /// </summary>
    public async Task<bool> UpdateSiteInfoStatusAsync(Core.SiteInfoDTO siteInfoDto) {
        var newSiteInfo = DTOManager.SiteInfoFromDTO(siteInfoDto);
        var result = _bufferedDatabase.ExecuteWriter((ServiceDataContext ctx) => {
            var updateTime = DateTime.UtcNow;
            var rowsAffected = ctx.SiteInfo
                .Where(x => EF.Functions.Like(x.Hostname, newSiteInfo.Hostname))
                .ExecuteUpdate(setter => setter
                    .SetProperty(x => x.Status, newSiteInfo.Status)
                    .SetProperty(x => x.LastModified, updateTime)
                );
            // True when at least one row matched the hostname pattern.
            return rowsAffected > 0;
        });

        // Also update the DTO cache
        // The cache entry is found by the DTO's Id, but the database row was matched by hostname,
        // so the two can refer to different sites.
        if (DtoCache.TryGet(newSiteInfo.Id, out Core.SiteInfoDTO? cachedSiteInfo)) {
            // Update the cached site info with the new status
            cachedSiteInfo!.Status = newSiteInfo.Status;
            // The cache is edited whatever the database result was.
            cachedSiteInfo!.LastModified = DateTime.UtcNow;
            DtoCache.Set(newSiteInfo.Hostname.ToLower(), cachedSiteInfo); // Update cache with new hostname key
        }

        return await Task.FromResult(result);
    }

    /// <summary>
    /// Returns false when no site has the id. Otherwise LastModified changes on every call, so a
    /// found site always has something to save.
    /// </summary>
    public async Task<bool> UpdateSiteInfoAndComponentStatusAsync(Core.SiteInfoDTO siteInfoDto,
        Core.ProductComponentType componentType,
        Core.Common.Enums.ComponentStatus status) {
        var newSiteInfo = DTOManager.SiteInfoFromDTO(siteInfoDto);

        var result = _bufferedDatabase.ExecuteWriter((ServiceDataContext ctx) => {
            var siteToUpdate = ctx.SiteInfo
                .Include(x => x.ProductComponents)
                .FirstOrDefault(x => x.Id == newSiteInfo.Id);

            if (siteToUpdate == null) {
                return false;
            }
            siteToUpdate.Status = newSiteInfo.Status;
            siteToUpdate.LastModified = DateTime.UtcNow;
            // Only the first component of the requested type is updated; a site without that
            // component changes only its own Status.
            var productComponent = siteToUpdate.ProductComponents?.FirstOrDefault(c => c.ComponentType == componentType);
            if (productComponent != null) {
                productComponent.Status = status;
            }

            return ctx.SaveChanges() > 0;
        });

        // Also update the DTO cache
        if (DtoCache.TryGet(siteInfoDto.Id, out Core.SiteInfoDTO? dtoSiteInfo)) {
            // Update the cached site info with the new status
            dtoSiteInfo!.Status = newSiteInfo.Status;
            dtoSiteInfo!.LastModified = DateTime.UtcNow;
            // The cached component is found by the same ComponentType rule as the entity, so both
            // copies change the same component.
            var productComponent = dtoSiteInfo!.ProductComponents?.FirstOrDefault(c => c.ComponentType == componentType);
            if (productComponent != null) {
                productComponent.Status = status;
            }
            DtoCache.Set(dtoSiteInfo.Hostname.ToLower(), dtoSiteInfo); // Update cache with new hostname key
        }

        return await Task.FromResult(result);
    }

    /// <summary>
    /// Applies many site and component status updates in one writer call, one transaction and one
    /// SaveChanges. Throws on null and returns false for an empty list. Entries whose site id is
    /// not found are skipped. Several entries for one site are applied in order, so the last Status
    /// wins.
    /// </summary>
    public async Task<bool> UpdateSitesAndComponentStatusesAsync(
        IEnumerable<(Core.SiteInfoDTO siteInfoDto, Core.ProductComponentType componentType, Core.Common.Enums.ComponentStatus status)> updates) {
        if (updates == null) {
            throw new ArgumentNullException(nameof(updates));
        }

        // Materialised once, so the input is enumerated a single time for both the emptiness check
        // and the loop.
        var updateList = updates.ToList();
        if (!updateList.Any()) {
            return false;
        }

        var result = _bufferedDatabase.ExecuteWriter((ServiceDataContext ctx) => {
            // Use a transaction for better performance
            using var transaction = ctx.Database.BeginTransaction();

            // Load all relevant sites in one query
            var siteIds = updateList.Select(u => u.siteInfoDto.Id).Distinct().ToList();
            // Each update searches this in-memory list for its site by Id.
            var sitesToUpdate = ctx.SiteInfo
                .Include(x => x.ProductComponents!)
                    .ThenInclude(p => p.PatchInstallProperties)
                .Include(x => x.ProductComponents!)
                    .ThenInclude(p => p.AvailableNewerPackages)
                .ToList();

            // All updated rows share one LastModified value; cached DTOs get their own timestamps
            // below.
            var now = DateTime.UtcNow;

            // Process all updates in memory
            foreach (var (siteInfoDto, componentType, status) in updateList) {
                var siteToUpdate = sitesToUpdate.FirstOrDefault(s => s.Id == siteInfoDto.Id);
                if (siteToUpdate != null) {
                    siteToUpdate.Status = siteInfoDto.Status;
                    siteToUpdate.LastModified = now;

                    var productComponent = siteToUpdate.ProductComponents?.FirstOrDefault(c => c.ComponentType == componentType);
                    if (productComponent != null) {
                        productComponent.Status = status;
                    }
                    // Update the DTO in the cache

                    if (DtoCache.TryGet(siteInfoDto.Id, out Core.SiteInfoDTO? dtoSiteInfo)) {
                        dtoSiteInfo!.Status = siteInfoDto.Status;
                        dtoSiteInfo!.LastModified = DateTime.UtcNow;

                        var dtoProductComponent = dtoSiteInfo!.ProductComponents?.FirstOrDefault(c => c.ComponentType == componentType);
                        if (dtoProductComponent != null) {
                            dtoProductComponent.Status = status;
                        }
                        DtoCache.Set(dtoSiteInfo.Hostname.ToLower(), dtoSiteInfo);
                    }
                }
            }

            // Single save operation for all changes
            var saved = ctx.SaveChanges();
            // Commits only after SaveChanges returns. If SaveChanges throws, the using declaration
            // disposes the transaction without committing it.
            transaction.Commit();
            return saved > 0;
        });

        return await Task.FromResult(result);
    }

    #endregion // Sites

    #region Site product components

    /// <summary>
    /// Runs a bulk delete of every PatchInstallProperties row flagged IsUsed false, across all
    /// sites, directly in the database.
    /// </summary>
    private async Task CleanProductInstallComponentsAsync(ServiceDataContext context) {
        // delete all unused patch components in the database
        await context.PatchInstallProperties
            .Where(p => !p.IsUsed)
            .ExecuteDeleteAsync();
    }

    /// <summary>
    /// Prepares the incoming list in place before the merge and returns that same list. For each
    /// incoming component whose type is already stored: a first patch row is linked to the stored
    /// component; an equal version reuses the stored instance; a new version or a dropped patch row
    /// flags the stored row IsUsed false. Example: stored version 1 and incoming version 2 flags
    /// row 1 unused, and the merge attaches row 2.
    /// </summary>
    private List<Models.ProductComponent> EnsureProductComponents(
        List<Models.ProductComponent> productComponentsOld, List<Models.ProductComponent> productComponentsNew,
        ServiceDataContext context) {
        ArgumentNullException.ThrowIfNull(productComponentsOld);
        ArgumentNullException.ThrowIfNull(productComponentsNew);

        // ToDictionary throws ArgumentException if the stored list holds two components of the
        // same type.
        var productComponentsOldDict = productComponentsOld.ToDictionary(x => x.ComponentType);
        foreach (var productComponentNew in productComponentsNew) {
            if (productComponentsOldDict.TryGetValue(productComponentNew.ComponentType, out var productComponentOld)) {
                if (productComponentOld.PatchInstallProperties == null
                    && productComponentNew.PatchInstallProperties != null) {
                    // Sets the new patch row's foreign key to the stored component's Id, so the
                    // row is saved under that component.
                    productComponentNew.PatchInstallProperties.ProductComponentId = productComponentOld.Id;
                    // For outdated products without patch info, create a new PatchInstallProperties tracker instance
                } else if (productComponentOld.PatchInstallProperties != null) { // there is old data
                    if (productComponentNew.PatchInstallProperties != null) {
                        // both populated, check versions
                        if (productComponentOld.PatchInstallProperties.Version == productComponentNew.PatchInstallProperties.Version
                            && !ReferenceEquals(productComponentNew.PatchInstallProperties, productComponentOld.PatchInstallProperties)
                            ) {
                            // same version, but different instances -> reuse data, to avoid creating duplicates
                            productComponentNew.PatchInstallProperties = productComponentOld.PatchInstallProperties;
                            // reused props remain IsUsed = true
                        } else {
                            // update product new -> ensure that only one PatchInstallProperties row is in use per product. But never remove it!
                            var patchInstallPropertiesId = productComponentOld.PatchInstallProperties?.Id;
                            // The stored row is already tracked through the Include in
                            // UpdateSiteAsync, so this tracking query returns that same instance.
                            // The flag change is written by the next SaveChanges.
                            var patchInstallPropertiesNotUsed = context.PatchInstallProperties
                                .FirstOrDefault(x => x.Id == patchInstallPropertiesId);
                            if (patchInstallPropertiesNotUsed is not null) { // in the past new PatchInstallProperties object was created
                                patchInstallPropertiesNotUsed.IsUsed = false;
                            }
                        }
                    } else {
                        // keep track that PatchInstallProperties are no longer used
                        var patchInstallPropertiesId = productComponentOld.PatchInstallProperties?.Id;
                        // Same lookup as above, for the case where the incoming component no
                        // longer has patch properties.
                        var patchInstallPropertiesNotUsed = context.PatchInstallProperties
                            .FirstOrDefault(x => x.Id == patchInstallPropertiesId);
                        if (patchInstallPropertiesNotUsed is not null) { // in the past new PatchInstallProperties object was created
                            patchInstallPropertiesNotUsed.IsUsed = false;
                        }
                    }
                }
            }
        }

        return productComponentsNew;
    }

    /// <summary>
    /// For each tracked PackageProperties entry that is not Unchanged, checks whether the entity
    /// exists in the PackageProperties set and, if so, marks it Unchanged. SaveChanges then neither
    /// inserts nor updates it.
    /// </summary>
    private void EnsurePackagePropertiesEntities(ServiceDataContext context) {
        var trackedEntities = context.ChangeTracker.Entries<Models.PackageProperties>().ToList();
        foreach (var entity in trackedEntities) {
            if (context.PackageProperties.Contains(entity.Entity) && entity.State != EntityState.Unchanged) {
                entity.State = EntityState.Unchanged;
            }
        }
    }

    #endregion // Site product components

    #region Query methods

    /// <summary>
    /// Reads only the Guid-keyed entries, so each site appears once although it is cached twice.
    /// The list stays empty until LoadAllSites or InsertSiteAsync fills the cache.
    /// </summary>
    public async Task<List<Core.SiteInfoDTO>> FindAllSitesAsync() {
        return await Task.FromResult(DtoCache.GetAll<Guid, Core.SiteInfoDTO>()
            .ToList());
    }

    /// <summary>
    /// Looks in the cache only; the database is not queried.
    /// </summary>
    public async Task<Core.SiteInfoDTO?> FindSiteByIdAsync(Guid id) {
        DtoCache.TryGet(id, out Core.SiteInfoDTO? dtoSite);
        return await Task.FromResult(dtoSite);
    }

    /// <summary>
    /// Ids missing from the cache are skipped, so the result can be shorter than the input. A
    /// repeated id yields a repeated entry.
    /// </summary>
    public async Task<List<Core.SiteInfoDTO>> FindSitesByIdsAsync(IEnumerable<Guid> ids) {
        var idsList = ids.ToList();
        var result = new List<Core.SiteInfoDTO>();

        foreach (var id in idsList) {
            if (DtoCache.TryGet(id, out Core.SiteInfoDTO? site)) {
                result.Add(site!);
            }
        }

        return await Task.FromResult(result);
    }

    /// <summary>
    /// On a cache hit it also sets LastReportedTime on the cached DTO, not in the database. It then
    /// falls back to Guid-keyed tuple entries in the cache. When neither lookup finds the id, the
    /// default tuple (null, false) is returned.
    /// </summary>
    public async Task<(string? SiteCertificate, bool IsAuthorized)> FindSiteSecurityInfoByIdAsync(Guid id) {
        if (DtoCache.TryGet(id, out Core.SiteInfoDTO? dtoSite)) {
            // Update LastReportedTime for controll
            dtoSite!.LastReportedTime = DateTime.UtcNow;
            // Always return certificate and the authorization status
            string cert = dtoSite.SecurityInfo?.SiteCertificate;
            // A missing SecurityInfo counts as not authorised.
            bool isAuth = dtoSite.SecurityInfo?.IsAuthorized ?? false;
            return (cert, isAuth);
        }
        // If not found in cache, check the unauthorized dictionary
        if (DtoCache.TryGet(id, out (string siteCertificate, bool isAuthorized) dtoUnauthorized)) {
            return dtoUnauthorized;
        }
        return await Task.FromResult(((string siteCertificate, bool isAuthorized))default);
    }

    /// <summary>
    /// Looks in the cache only; unlike the hostname overload, there is no database fallback.
    /// </summary>
    public async Task<bool> SiteExistsAsync(Guid id) {
        if (DtoCache.TryGet(id, out Core.SiteInfoDTO? dtoSite)) {
            return true;
        }

        return await Task.FromResult(false);
    }

    /// <summary>
    /// Drops both cache keys first, then deletes the row. Returns false when no row has the id.
    /// </summary>
    public async Task<bool> DeleteSiteAsync(Guid id) {
        DeleteSiteFromDtoCache(id);

        var result = _bufferedDatabase.ExecuteWriter((ServiceDataContext ctx) => {
            var siteInfo = ctx.SiteInfo.FirstOrDefault(s => s.Id == id);
            if (siteInfo == null) {
                return false;
            }

            ctx.SiteInfo.Remove(siteInfo);
            var nrOfEntries = ctx.SaveChanges();
            return nrOfEntries > 0;
        });
        return await Task.FromResult(result);
    }

    /// <summary>
    /// The lowercased hostname is the cache key, so the lookup ignores case. A cache miss returns
    /// null without querying the database.
    /// </summary>
    public async Task<Core.SiteInfoDTO?> FindSiteByHostnameAsync(string hostname) {
        if (DtoCache.TryGet(hostname.ToLower(), out Core.SiteInfoDTO? dtoSite)) {
            return await Task.FromResult(dtoSite);
        }

        return null;
    }

    /// <summary>
    /// Drops the cache keys found through the lowercased hostname, then deletes the row whose
    /// hostname matches ignoring case.
    /// </summary>
    public async Task<bool> DeleteSiteAsync(string hostname) {
        DeleteSiteFromDtoCache(hostname);

        var result = _bufferedDatabase.ExecuteWriter((ServiceDataContext ctx) => {
            var site = ctx.SiteInfo
                    .AsNoTracking()
                    .FirstOrDefault(x => x.Hostname.ToLower() == hostname.ToLower());
            if (site == null) {
                return false;
            }

            ctx.SiteInfo.Remove(site);
            // The SaveChanges count is not checked; a found row makes the result true.
            ctx.SaveChanges();
            return true;
        });
        return await Task.FromResult(result);
    }

    /// <summary>
    /// Throws on a null or whitespace hostname. Checks the cache first and, on a miss, falls back
    /// to a read-only case-insensitive database query.
    /// </summary>
    public async Task<bool> SiteExistsAsync(string hostname) {
        if (string.IsNullOrWhiteSpace(hostname)) {
            throw new ArgumentException("Hostname cannot be null or empty.", nameof(hostname));
        }

        if (DtoCache.TryGet(hostname.ToLower(), out Core.SiteInfoDTO? dtoSite)) {
            return true;
        }

        var result = _bufferedDatabase.ExecuteReader((ServiceDataContext ctx) => {
            return ctx.SiteInfo
                      .AsNoTracking()
                      .Any(i => string.Equals(i.Hostname.ToLower(), hostname.ToLower()));
        });
        return await Task.FromResult(result);
    }

    #endregion // Query methods

    #region Utility methods

    /// <summary>
    /// The cached DTO supplies the hostname key. If the Guid entry is absent, nothing is removed,
    /// not even a hostname entry.
    /// </summary>
    private void DeleteSiteFromDtoCache(Guid siteId) {
        if (DtoCache.TryGet(siteId, out Core.SiteInfoDTO? dtoSite)) {
            DtoCache.Remove<string, Core.SiteInfoDTO>(dtoSite!.Hostname.ToLower());
            DtoCache.Remove<Guid, Core.SiteInfoDTO>(siteId);
        }
    }

    /// <summary>
    /// The reverse of the Guid overload: the cached DTO supplies the Guid key, and without a
    /// hostname entry nothing is removed.
    /// </summary>
    private void DeleteSiteFromDtoCache(string hostname) {
        var hostnameLower = hostname.ToLower();
        if (DtoCache.TryGet(hostnameLower, out Core.SiteInfoDTO? dtoSite)) {
            DtoCache.Remove<Guid, Core.SiteInfoDTO>(dtoSite!.Id);
            DtoCache.Remove<string, Core.SiteInfoDTO>(hostnameLower);
        }
    }
    #endregion // Utility methods

    #region Server monitor
    /// <summary>
    /// Runs one ExecuteUpdate per site, each sent to the database at once. Unknown ids change
    /// nothing, and the result is true however many rows changed. The cache is not touched, so
    /// cached LastReportedTime values stay as they were.
    /// </summary>
    public Task<bool> UpdateSitesLastReportedState(IEnumerable<(Guid id, DateTime lastReportedTime)> sites) {
        return Task.FromResult(_bufferedDatabase.ExecuteWriter((ServiceDataContext ctx) => {
            var now = DateTime.UtcNow;
            foreach (var (id, lastReportedTime) in sites) {
                ctx.SiteInfo
                    .Where(s => s.Id == id)
                    .ExecuteUpdate(setters => setters
                        .SetProperty(s => s.LastReportedTime, lastReportedTime)
                        .SetProperty(s => s.LastModified, now)
                    );                
            }
            return true;
        }));
    }
    #endregion // Server monitor

    #region Sync

    /// <summary>
    /// Loads all sites from the database and fills the DTO cache with them
    /// </summary>
    public Task<List<Core.SiteInfoDTO>> LoadAllSites(Microsoft.Extensions.Logging.ILogger? logger = null) {
        // TickCount64 counts milliseconds, so the difference below converts straight into the load
        // duration.
        long tsStart = Environment.TickCount64;
        // The rows are only converted to DTOs, so the no-tracking query skips building
        // change-tracking state for every site and component.
        var sitesDto = _bufferedDatabase.ExecuteReader((ServiceDataContext ctx) => DTOManager.SiteInfoListToDTO(ctx.SiteInfo
                .AsNoTracking()
                    .Include(x => x.ProductComponents!)
                        .ThenInclude(p => p.PatchInstallProperties)
                    .Include(x => x.ProductComponents!)
                        .ThenInclude(p => p.AvailableNewerPackages)
                    .ToList()));
        long tsEnd = Environment.TickCount64;
        TimeSpan duration = TimeSpan.FromMilliseconds(tsEnd - tsStart);
        var loadSitesSummary = $"Loading sites from database: {sitesDto.Count}, Time: {duration.TotalSeconds:F3} seconds";
        // Each site is cached under its Guid and its lowercased hostname. If two sites' hostnames
        // differ only in case, they share one hostname key, and the later site in the list keeps
        // it.
        foreach (var siteDto in sitesDto) {
            DtoCache.Set(siteDto.Id, siteDto);
            DtoCache.Set(siteDto.Hostname.ToLower(), siteDto);
            loadSitesSummary += $"\n ID:{siteDto.Id}, Host:{siteDto.Hostname}, IP:{siteDto.IpAddresses}, LastReported:{siteDto.LastReportedTime:s}";
        }
        // The summary string is built in full even when no logger is given; only the logging call
        // is skipped.
        if (logger != null) {
            logger.LogDebug("{loadSitesSummary}", loadSitesSummary);
        }
        return Task.FromResult(sitesDto);
    }

    #endregion // Sync
}
