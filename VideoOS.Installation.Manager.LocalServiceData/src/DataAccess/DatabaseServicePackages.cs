/*
 * Keeps package records in the database and mirrors them in DtoCache, where each package is stored
 * under its Id and under its lower-cased file name plus a local or online suffix. Reads check the
 * cache first. Lookups by name or Id return null on a cache miss, so they only find packages after
 * FindAllPackagesAsync, an insert or an update has stored them. Inserting or deleting a local
 * package also edits each site's components, their lists of newer packages and their statuses, in
 * both the database and the cached SiteInfoDTO copies, and marks changed sites dirty through
 * DataStore. Every method runs synchronously and returns an already-completed task.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Core.Common;
using VideoOS.Installation.Manager.Core.Common.Enums;
using VideoOS.Installation.Manager.LocalServiceData.Models;

namespace VideoOS.Installation.Manager.LocalServiceData.DataAccess
{
    /// <summary>
    /// Database and cache access for package records, implementing IDatabaseServicePackages on top
    /// of DualBufferDatabase and DtoCache.
    /// </summary>
    public class DatabaseServicePackages : IDatabaseServicePackages
    {
        private readonly IDbContextFactory<ServiceDataContext> _dbContextFactory;
        /// <summary>
        /// Database reads go through ExecuteReader and writes through ExecuteWriter, each given a
        /// delegate that receives a ServiceDataContext.
        /// </summary>
        private readonly DualBufferDatabase _bufferedDatabase;
        /// <summary>
        /// Used only to mark a site's configuration dirty after a local package insert or delete
        /// changes that site.
        /// </summary>
        private readonly DataStore _dataStore;
        /// <summary>
        /// The suffixes keep a local and an online package with the same file name apart in the
        /// cache; for example "Setup.exe" becomes the key "setup.exe:local:" or
        /// "setup.exe:online:".
        /// </summary>
        private const string LOCAL_PACKAGE = ":local:";
        private const string ONLINE_PACKAGE = ":online:";


        public DatabaseServicePackages(IDbContextFactory<ServiceDataContext> dbContextFactory, DualBufferDatabase bufferedDatabase, DataStore dataStore)
        {
            _dataStore = dataStore;
            _bufferedDatabase = bufferedDatabase;
            _dbContextFactory = dbContextFactory;
        }

        /// <summary>
        /// Cache-only lookup that never queries the database and returns null on a miss.
        /// Lower-casing the name makes the match case-insensitive. A null fileName throws.
        /// </summary>
        public async Task<PackagePropertiesDTO> FindLocalPackageByFileNameAsync(string fileName)
        {
            if (DtoCache.TryGet<string, PackagePropertiesDTO>(fileName.ToLower() + LOCAL_PACKAGE, out var package))
            {
                return await Task.FromResult(package);
            }

            return null;
        }

        /// <summary>
        /// Same as the local lookup, but with the online suffix.
        /// </summary>
        public async Task<PackagePropertiesDTO> FindOnlinePackageByFileNameAsync(string fileName)
        {
            if (DtoCache.TryGet<string, PackagePropertiesDTO>(fileName.ToLower() + ONLINE_PACKAGE, out var package))
            {
                return await Task.FromResult(package);
            }

            return null;
        }

        /// <summary>
        /// If any package is cached under a Guid key, the cache is treated as the full set and
        /// filtered. Only when it is empty does the database get queried, and that result is not
        /// written back to the cache.
        /// </summary>
        public async Task<List<PackagePropertiesDTO>> FindLocalPackagesAsync()
        {
            var all = DtoCache.GetAll<Guid, PackagePropertiesDTO>().ToList();
            if (all.Any())
            {
                return await Task.FromResult(all.Where(p => p.Location == PackageLocation.Local).ToList());
            }

            var t0 = Environment.TickCount64;
            // AsNoTracking is used because the rows are only converted to DTOs and never saved.
            var allPackages = _bufferedDatabase.ExecuteReader((ServiceDataContext ctx) => DTOManager.PackagePropertiesListToDTO(
                ctx.PackageProperties.AsNoTracking().Where(p => p.Location == PackageLocation.Local).ToList()));
            var t1 = Environment.TickCount64;
            return await Task.FromResult(allPackages);
        }

        /// <summary>
        /// Mirrors FindLocalPackagesAsync for online packages, with the same cache-first check and
        /// uncached database fallback.
        /// </summary>
        public async Task<List<PackagePropertiesDTO>> FindOnlinePackagesAsync()
        {
            var all = DtoCache.GetAll<Guid, PackagePropertiesDTO>().ToList();
            if (all.Any())
            {
                return await Task.FromResult(all.Where(p => p.Location == PackageLocation.Online).ToList());
            }

            var t0 = Environment.TickCount64;
            var allPackages = _bufferedDatabase.ExecuteReader((ServiceDataContext ctx) => DTOManager.PackagePropertiesListToDTO(
                ctx.PackageProperties.AsNoTracking().Where(p => p.Location == PackageLocation.Online).ToList()));
            var t1 = Environment.TickCount64;
            return await Task.FromResult(allPackages);
        }

        /// <summary>
        /// Returns the cache as is when it holds any package. Otherwise it loads every row and
        /// fills the cache, which makes the name and Id lookups above work.
        /// </summary>
        public async Task<List<PackagePropertiesDTO>> FindAllPackagesAsync()
        {
            var all = DtoCache.GetAll<Guid, PackagePropertiesDTO>().ToList();
            if (all.Any())
            {
                return await Task.FromResult(all);
            }

            var t0 = Environment.TickCount64;
            var allPackages = _bufferedDatabase.ExecuteReader((ServiceDataContext ctx) => DTOManager.PackagePropertiesListToDTO(
                ctx.PackageProperties.AsNoTracking().ToList()));
            var t1 = Environment.TickCount64;
            foreach (var p in allPackages)
            {
                // Each package is cached twice, under its Id and under its name key. Any Location
                // other than Online gets the local suffix.
                DtoCache.Set(p.Id, p);
                if (p.Location == PackageLocation.Online)
                    DtoCache.Set(p.FileName.ToLower() + ONLINE_PACKAGE, p);
                else
                    DtoCache.Set(p.FileName.ToLower() + LOCAL_PACKAGE, p);
            }
            return await Task.FromResult(allPackages);
        }

        /// <summary>
        /// Cache-only lookup by Id. It returns null on a miss without falling back to the database.
        /// </summary>
        public async Task<PackagePropertiesDTO> FindPackageByIdAsync(Guid id)
        {
            if (DtoCache.TryGet<Guid, PackagePropertiesDTO>(id, out var packageProps))
            {
                return await Task.FromResult(packageProps);
            }

            return null;
        }

        /// <summary>
        /// This method must only handle inserting records for online packages
        /// </summary>
        public async Task<int> InsertPackageAsync(PackagePropertiesDTO packageProperties)
        {
            // The entity is mapped before the write so that, after SaveChanges, its Id can be
            // copied back to the caller's DTO at the next step.
            var packProps = DTOManager.PackagePropertiesFromDTO(packageProperties);
            var retVal = _bufferedDatabase.ExecuteWriter((ServiceDataContext ctx) =>
            {
                ctx.PackageProperties.Add(packProps);
                return ctx.SaveChanges();
            });
            // The DTO is given the entity's Id after the save, so the cache entries and the
            // caller's object share the stored key.
            packageProperties.Id = packProps.Id;
            DtoCache.Set(packProps.Id, packageProperties);
            // Always cached under the online suffix, whatever Location the DTO carries. The result
            // is the row count from SaveChanges.
            DtoCache.Set(packProps.FileName.ToLower() + ONLINE_PACKAGE, packageProperties);
            return await Task.FromResult(retVal);
        }

        /// <summary>
        /// Returns success false when a local package with the same file name already exists, and
        /// sitesUpdated true when any save wrote changes. The whole body runs inside one
        /// ExecuteWriter call on one context.
        /// </summary>
        public async Task<(bool success, bool sitesUpdated)> InsertLocalPackageAsync(PackagePropertiesDTO packageProperties)
        {
            return await Task.FromResult(_bufferedDatabase.ExecuteWriter((ServiceDataContext ctx) =>
             {
                 var configDirtySiteIds = new List<Guid>();
                 try
                 {
                     // Loads every site with its components and their newer-package lists into the
                     // tracked context, so that edits made in the loop below are written by
                     // SaveChanges.
                     ctx.SiteInfo.Include(x => x.ProductComponents)
                         .ThenInclude(x => x.AvailableNewerPackages).Load();
                     var sitesListWithComponents = ctx.SiteInfo.Include(x => x.ProductComponents)
                         .ThenInclude(x => x.AvailableNewerPackages);

                     var entity = DTOManager.PackagePropertiesFromDTO(packageProperties);

                     // check whether the package is already in the database
                     var fileNameLower = packageProperties.FileName.ToLower();
                     // Blocks on the async query because the writer delegate is synchronous. The
                     // match is limited to local packages and ignores case.
                     var packageInDb = ctx.PackageProperties.FirstOrDefaultAsync(p =>
                         p.Location == PackageLocation.Local && p.FileName.ToLower() == fileNameLower)
                         .GetAwaiter()
                         .GetResult();

                     foreach (var siteInfo in sitesListWithComponents)
                     {
                         var siteUpdated = false;
                         // CanUpdate picks the first component of the same type that the package
                         // can update: for hotfix types the same major version and first minor
                         // digit, otherwise a strictly higher version.
                         var component = siteInfo.ProductComponents.FirstOrDefault(p => CanUpdate(p, entity));
                         // When a matching row already exists, that row is linked instead of the
                         // new entity, so no second row with the same name is added through the
                         // navigation.
                         if (component != null)
                         {
                             // Skips the site when the installed version, or an installed patch's
                             // version, is already at or above the package. For example, with
                             // component 2.1, patch 2.3 and package 2.2, the site is skipped. The
                             // continue also bypasses the cache update for this site.
                             if (component.Version >= entity.Version ||
                                 (component != null && component.Patched && component.PatchInstallProperties != null &&
                                  component.PatchInstallProperties.Version >= entity.Version))
                             {
                                 // packagePropertyVersion is not newer than installed, hence
                                 // continue to next
                                 continue;
                             }

                             // remove previous available update record of type local
                             component.AvailableNewerPackages.RemoveAll(p => p.Location == PackageLocation.Local);

                             // insert new available update record
                             component.AvailableNewerPackages.Add(packageInDb ?? entity);

                             // A component already Queued keeps that status. Only
                             // other statuses move to UpdatesAvailable.
                             if (component.Status != ComponentStatus.Queued)
                             {
                                 // update status
                                 component.Status = ComponentStatus.UpdatesAvailable;
                                 // siteUpdated is set only when a status really changes. A Queued
                                 // component whose site is already UpdatesAvailable gets the new
                                 // package, but the site is not marked dirty.
                                 siteUpdated = true;
                             }

                             // check status of the site also
                             if (siteInfo.Status == HostStatus.UpToDate)
                             {
                                 // An UpToDate site moves to UpdatesAvailable. Any other site
                                 // status is left alone.
                                 siteInfo.Status = HostStatus.UpdatesAvailable;
                                 siteUpdated = true;
                             }
                         }

                         // update the cache as well
                         if (DtoCache.TryGet<Guid, SiteInfoDTO>(siteInfo.Id, out var siteInfoCached))
                         {
                             // The cached DTO goes through the same steps, using the DTO overload
                             // of CanUpdate and adding the caller's DTO instead of the entity.
                             var componentCached = siteInfoCached.ProductComponents.FirstOrDefault(p => CanUpdate(p, entity));
                             if (componentCached != null)
                             {
                                 // A continue here jumps to the next site before the dirty check
                                 // below, so this site's Id is not collected in that pass.
                                 if (componentCached.Version >= entity.Version ||
                                     (componentCached != null && componentCached.Patched && componentCached.PatchInstallProperties != null &&
                                      componentCached.PatchInstallProperties.Version >= entity.Version))
                                 {
                                     // packagePropertyVersion is not newer than installed, hence
                                     // continue to next
                                     continue;
                                 }

                                 // remove previous available update record of type local
                                 componentCached.AvailableNewerPackages.RemoveAll(p => p.Location == PackageLocation.Local);

                                 // insert new available update record
                                 componentCached.AvailableNewerPackages.Add(packageProperties);

                                 if (componentCached.Status != ComponentStatus.Queued)
                                 {
                                     // update status
                                     componentCached.Status = ComponentStatus.UpdatesAvailable;
                                     siteUpdated = true;
                                 }

                                 // check status of the site also
                                 if (siteInfoCached.Status == HostStatus.UpToDate)
                                 {
                                     siteInfoCached.Status = HostStatus.UpdatesAvailable;
                                     siteUpdated = true;
                                 }
                             }
                         }

                         if (siteUpdated)
                         {
                             // Ids are only collected here. They are marked dirty in the finally
                             // block, so marking still happens if a later save or query throws.
                             configDirtySiteIds.Add(siteInfo.Id);
                         }
                     }

                     // set the entityChanged flag in case there is updated site info to save to database
                     var entityChanged = ctx.SaveChanges() > 0;

                     // For an existing record nothing is inserted and success is false. The DTO
                     // takes the stored Id, unless that Id is empty, and the cache entries are
                     // pointed at it.
                     if (packageInDb != null)
                     {
                         // reuse the id of the existing record
                         if (packageInDb.Id != Guid.Empty)
                         {
                             packageProperties.Id = packageInDb.Id;
                             DtoCache.Set(packageProperties.Id, packageProperties);
                             DtoCache.Set(fileNameLower + LOCAL_PACKAGE, packageProperties);
                         }
                         return (false, entityChanged);
                     }

                     // The entity may already be tracked and saved because it was added to a
                     // component's newer-package list above. Adding it only while detached avoids
                     // a second insert of the same object.
                     if (ctx.Entry(entity).State == EntityState.Detached)
                         ctx.PackageProperties.Add(entity);
                     // True if this save or the earlier site save changed any rows.
                     var retVal = ctx.SaveChanges() > 0 || entityChanged;

                     // lookup id from the database for the inserted record
                     var insertedPackageInDb = ctx.PackageProperties.AsNoTracking().FirstOrDefaultAsync(p =>
                         p.Location == PackageLocation.Local && p.FileName.ToLower() == fileNameLower)
                         .GetAwaiter()
                         .GetResult();
                     // The new row is read back to learn its stored Id. If no row is found, the
                     // DTO keeps the Id it came with.
                     if (insertedPackageInDb != null)
                     {
                         packageProperties.Id = insertedPackageInDb.Id;
                     }
                     // Cached under the Id and the local name key, so the cache-only lookups can
                     // now find it.
                     DtoCache.Set(packageProperties.Id, packageProperties);
                     DtoCache.Set(fileNameLower + LOCAL_PACKAGE, packageProperties);
                     return (true, retVal);
                 }
                 finally
                 {
                     // Runs on both normal return and exception, and marks each collected site
                     // exactly as often as it was added to the list.
                     foreach (var siteId in configDirtySiteIds)
                     {
                         _dataStore.MarkConfigDirty(siteId);
                     }
                 }
             }));
        }

        /// <summary>
        /// Copies the DTO's fields onto the tracked row with the same Id. When no row matches,
        /// SaveChanges has nothing to write and the result is false.
        /// </summary>
        public async Task<bool> UpdatePackageAsync(PackagePropertiesDTO entity)
        {
            var updated = _bufferedDatabase.ExecuteWriter((ServiceDataContext ctx) =>
             {
                 var packProps = ctx.PackageProperties.FirstOrDefault(x => x.Id == entity.Id);
                 if (packProps == null)
                     return ctx.SaveChanges() > 0;

                 packProps.Signer = entity.Signer;
                 packProps.Version = entity.Version;
                 packProps.Url = entity.Url;
                 packProps.Uploaded = entity.Uploaded;
                 packProps.UninstallParameters = entity.UninstallParameters;
                 packProps.InstallParameters = entity.InstallParameters;
                 packProps.ComponentType = entity.ComponentType;
                 packProps.FileName = entity.FileName;
                 packProps.HasDigitalSignature = entity.HasDigitalSignature;
                 packProps.Hash = entity.Hash;
                 packProps.Location = entity.Location;
                 packProps.SignatureExpires = entity.SignatureExpires;
                 packProps.ReleaseNotes = entity.ReleaseNotes;
                 packProps.IsPackageSignatureValid = entity.IsPackageSignatureValid;
                 return ctx.SaveChanges() > 0;

             });

            // The cache is updated whether or not a row was found, keyed by the DTO's current file
            // name and Location.
            DtoCache.Set(entity.Id, entity);
            if (entity.Location == PackageLocation.Online)
                DtoCache.Set(entity.FileName.ToLower() + ONLINE_PACKAGE, entity);
            else
                DtoCache.Set(entity.FileName.ToLower() + LOCAL_PACKAGE, entity);
            return await Task.FromResult(updated);
        }

        /// <summary>
        /// Returns success true when at least one local row with that name was deleted, and
        /// sitesUpdated true when the site and component edits changed rows. Sites are marked dirty
        /// right away inside the loop.
        /// </summary>
        public async Task<(bool success, bool sitesUpdated)> DeleteLocalPackageAsync(string fileName)
        {
            var result = _bufferedDatabase.ExecuteWriter((ServiceDataContext ctx) =>
             {
                 // Brings sites, components and their newer-package lists into the tracked context
                 // so the loop can edit them and SaveChanges can write them.
                 ctx.SiteInfo.Include(x => x.ProductComponents)
                     .ThenInclude(x => x.AvailableNewerPackages).Load();

                 var fileNameLower = fileName.ToLower();
                 foreach (var siteInfo in ctx.SiteInfo)
                 {
                     var siteUpdated = false;
                     // The component is found by a package with this file name in any location,
                     // but the removal below drops only the local entries.
                     var component = siteInfo.ProductComponents.FirstOrDefault(x => x.AvailableNewerPackages.Any(p => p.FileName.ToLower() == fileNameLower));
                     if (component != null)
                     {
                         // remove previous available update record of type local
                         component.AvailableNewerPackages.RemoveAll(p => p.Location == PackageLocation.Local && p.FileName.ToLower() == fileNameLower);

                         // check component status
                         component.Status = component.AvailableNewerPackages.All(p => p.Location != PackageLocation.Local)
                             ? ComponentStatus.UpToDate : ComponentStatus.UpdatesAvailable;
                         // The component becomes UpToDate once no local package is left, even if
                         // online ones remain. For example, with local X and online Y, deleting X
                         // sets UpToDate.
                         siteUpdated = true;
                     }

                     // check site status
                     if (siteInfo.ProductComponents.All(c => c.Status is ComponentStatus.UpToDate) && siteInfo.Status == HostStatus.UpdatesAvailable)
                     {
                         // A site goes back to UpToDate only when every component is UpToDate and
                         // it was UpdatesAvailable. Otherwise an UpToDate site that had a matching
                         // component becomes UpdatesAvailable.
                         siteInfo.Status = HostStatus.UpToDate;
                         siteUpdated = true;
                     }
                     else if (siteInfo.Status == HostStatus.UpToDate && component != null)
                     {
                         siteInfo.Status = HostStatus.UpdatesAvailable;
                         siteUpdated = true;
                     }

                     // update the cache as well
                     if (DtoCache.TryGet<Guid, SiteInfoDTO>(siteInfo.Id, out var siteInfoCached))
                     {
                         // The cached copy mirrors the database edits. Its site-status checks run
                         // only when a cached component matched.
                         var componentCached = siteInfoCached.ProductComponents.FirstOrDefault(x => x.AvailableNewerPackages.Any(p => p.FileName.ToLower() == fileNameLower));
                         if (componentCached != null)
                         {
                             // remove previous available update record of type local
                             componentCached.AvailableNewerPackages.RemoveAll(p => p.Location == PackageLocation.Local && p.FileName.ToLower() == fileNameLower);

                             // check component status
                             componentCached.Status = componentCached.AvailableNewerPackages.All(p => p.Location != PackageLocation.Local)
                                 ? ComponentStatus.UpToDate : ComponentStatus.UpdatesAvailable;
                             siteUpdated = true;

                             // check site status
                             if (siteInfoCached.ProductComponents.All(c => c.Status is ComponentStatus.UpToDate) && siteInfoCached.Status == HostStatus.UpdatesAvailable)
                             {
                                 siteInfoCached.Status = HostStatus.UpToDate;
                                 siteUpdated = true;
                             }
                             else if (siteInfoCached.Status == HostStatus.UpToDate && componentCached != null)
                             {
                                 siteInfoCached.Status = HostStatus.UpdatesAvailable;
                                 siteUpdated = true;
                             }
                         }
                     }

                     if (siteUpdated)
                     {
                         // Marked dirty per site during the loop, unlike the insert path, which
                         // marks sites in a finally block.
                         _dataStore.MarkConfigDirty(siteInfo.Id);
                     }
                 }

                 // set the entity changed flag if there is any updated site info to save to database
                 var entityChanged = ctx.SaveChanges() > 0;

                 // check if any package deleted from the db
                 var deleteCount = ctx.PackageProperties.Where(p => p.Location == PackageLocation.Local && p.FileName.ToLower() == fileNameLower).ExecuteDelete();
                 // SaveChanges runs first, so the association removals are stored before
                 // ExecuteDelete removes the package rows directly in the database, outside the
                 // tracked context.
                 return (deleteCount > 0, entityChanged);

             }, true);

            // The name key is used to find the cached Id, so both entries are removed. If the name
            // key is not cached, neither entry is touched.
            if (DtoCache.TryGet<string, PackagePropertiesDTO>(fileName.ToLower() + LOCAL_PACKAGE, out var package))
            {
                DtoCache.Remove<Guid, PackagePropertiesDTO>(package.Id);
                DtoCache.Remove<string, PackagePropertiesDTO>(fileName.ToLower() + LOCAL_PACKAGE);
            }

            return await Task.FromResult(result);
        }

        /// <summary>
        /// Deletes matching online rows directly and drops their cache entries. Sites and
        /// components are not changed.
        /// </summary>
        public async Task<bool> DeleteOnlinePackageAsync(string fileName)
        {
            var result = _bufferedDatabase.ExecuteWriter((ServiceDataContext ctx) =>
            {
                var fileNameLower = fileName.ToLower();
                var deleteCount =
                    ctx.PackageProperties.Where(p => p.Location == PackageLocation.Online && p.FileName.ToLower() == fileNameLower).ExecuteDelete();
                return deleteCount > 0;
            });
            if (DtoCache.TryGet<string, PackagePropertiesDTO>(fileName.ToLower() + ONLINE_PACKAGE, out var package))
            {
                DtoCache.Remove<Guid, PackagePropertiesDTO>(package.Id);
                DtoCache.Remove<string, PackagePropertiesDTO>(fileName.ToLower() + ONLINE_PACKAGE);
            }
            return await Task.FromResult(result);
        }


        /// <summary>
        /// DTO overload, used on cached site copies. It returns false for a different type or a
        /// null package version. For hotfix types it compares the major version and the first
        /// character of the minor: component 4.12 and package 4.15 give "1" and "1", so true, and
        /// 4.2 and 4.25 also pass. Otherwise the package must be strictly higher.
        /// </summary>
        private bool CanUpdate(ProductComponentDTO component, PackageProperties package)
        {
            if (component.ComponentType != package.ComponentType)
            {
                return false;
            }

            if (package.Version == null)
            {
                return false;
            }

            if (component.ComponentType.IsHotfixComponentType())
            {
                if (package.Version.Major != component.Version.Major)
                {
                    return false;
                }

                return package.Version.Minor.ToString().Substring(0, 1).Equals(component.Version.Minor.ToString().Substring(0, 1));
            }

            return package.Version > component.Version;
        }
        /// <summary>
        /// Entity overload with the same rules, used on the tracked database components.
        /// </summary>
        private static bool CanUpdate(ProductComponent component, PackageProperties package)
        {
            if (component.ComponentType != package.ComponentType)
            {
                return false;
            }

            if (package.Version == null)
            {
                return false;
            }

            if (component.ComponentType.IsHotfixComponentType())
            {
                if (package.Version.Major != component.Version.Major)
                {
                    return false;
                }

                // Only the leading digit of Minor is compared, so for hotfix types the package may
                // be lower than the component and still match.
                return package.Version.Minor.ToString().Substring(0, 1).Equals(component.Version.Minor.ToString().Substring(0, 1));
            }

            // For non-hotfix types an equal version returns false, so only strictly newer packages
            // count as updates.
            return package.Version > component.Version;
        }


    }
}
