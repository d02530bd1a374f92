using Microsoft.Extensions.Logging;

using System.Collections.Concurrent;

using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Core.Common;
using VideoOS.Installation.Manager.Core.Common.Enums;


namespace VideoOS.Installation.Manager.LocalServiceData.DataAccess
{
    /// <summary>
    /// Holds per-site dirty flags over the shared DtoCache; sites live there keyed both by Guid id
    /// and by lower-cased host name.
    /// </summary>
    public sealed class DataStore
    {
        // Items that have changed in the Database and are pending to be saved.
        public ConcurrentDictionary<Guid, bool> ConfigDirtyItems { get; } = new ConcurrentDictionary<Guid, bool>();

        // Items heartbeats that have been received since the last check.
        public ConcurrentDictionary<Guid, bool> HeartbeatDirtyItems { get; } = new ConcurrentDictionary<Guid, bool>();

        // Signalled whenever an item is marked dirty
        private ManualResetEventSlim? _dirtyEvent;


        // Lifecycle
        public void InitializeTrackingResources()
        {
            // Until this runs, marking items dirty signals nothing and WaitForDirtyItems returns
            // at once.
            _dirtyEvent = new ManualResetEventSlim(false);
        }


        // Dirty tracking
        public void MarkConfigDirty(Guid id) {
            // The bool value is unused; the dictionary acts as a set, so marking an id twice
            // leaves one entry.
            ConfigDirtyItems[id] = true;
            // The event is never reset here, so once set, every later wait returns immediately.
            _dirtyEvent?.Set();
        }
        public void MarkHeartbeatDirty(Guid id) {
            HeartbeatDirtyItems[id] = true;
            _dirtyEvent?.Set();
        }


        // Site look-ups/storage
        public bool TryGetSiteById(Guid agentId, out SiteInfoDTO cachedSite)
        {
            return DtoCache.TryGet(agentId, out cachedSite);
        }
        /// <summary>
        /// Copies the agent's reported fields onto the cached site and marks it config-dirty only
        /// when something differs; returns whether a change was applied.
        /// </summary>
        public bool SyncSiteInfoProperties(SiteInfoDTO siteInfo, SiteInfoDTO agentSiteInfo)
        {
            // Check config type properties
            var productComponentsDifferent =
                siteInfo.ProductComponents.Count != agentSiteInfo.ProductComponents.Count ||
                !siteInfo.ProductComponents
                                 .OrderBy(o => o.ComponentType)
                                 .ThenBy(o => o.Version)
                                 .SequenceEqual(
                                     agentSiteInfo.ProductComponents
                                                     .OrderBy(o => o.ComponentType)
                                                     .ThenBy(o => o.Version), 
                                     DTOExtensions.ProductComponentComparer);

            // IpAddresses is compared with != and not element by element.
            if (siteInfo.Status != agentSiteInfo.Status ||
                siteInfo.HasInstalledComponents != agentSiteInfo.HasInstalledComponents ||
                productComponentsDifferent ||
                siteInfo.Hostname != agentSiteInfo.Hostname ||
                siteInfo.IpAddresses != agentSiteInfo.IpAddresses)
            {

                siteInfo.Status = agentSiteInfo.Status;
                siteInfo.HasInstalledComponents = agentSiteInfo.HasInstalledComponents;
                // The cached site takes the agent's list instance itself, not a copy.
                siteInfo.ProductComponents = agentSiteInfo.ProductComponents;
                siteInfo.Hostname = agentSiteInfo.Hostname;
                siteInfo.IpAddresses = agentSiteInfo.IpAddresses;
                MarkConfigDirty(siteInfo.Id);
                return true;
            }

            return false;

        }
        public void UpdateHostHeartbeat(string hostname)
        {
            // Host-name keys are lower-cased on every lookup, so "HOST1" and "host1" find the same
            // site.
            if (DtoCache.TryGet(hostname.ToLower(), out SiteInfoDTO? siteInfo))
            {
                siteInfo.LastReportedTime = DateTime.UtcNow;
                if (!ConfigDirtyItems.ContainsKey(siteInfo.Id)) {
                    // Sites already pending a config flush are not marked for a heartbeat flush
                    MarkHeartbeatDirty(siteInfo.Id);
                }
            }
        }


        // Transitions
        public void TransitionToUnauthorizedSite(
            IDatabaseServiceSites dbServiceSites,
            Guid oldAgentId,
            Guid newAgentId,
            string hostName,
            SiteInfoDTO agentSiteInfo,
            ILogger? logger = null)
        {
            // Delete the old record synchronously, keep the new Agent ID, start tracking for the new ID.
            DeleteSiteByHostname(hostName);

            // The database delete runs only after the cache entries are gone, so a heartbeat
            // arriving in between finds no cached site to update.
            dbServiceSites.DeleteSiteAsync(oldAgentId).GetAwaiter().GetResult();

            // Inserting under the new id marks it config-dirty only when the insert succeeds.
            CreateNewSite(
                          dbServiceSites,
                          newAgentId,
                          agentSiteInfo,
                          logger);
        }


        public bool TryGetSiteByHostname(string hostname, out SiteInfoDTO cachedSiteByHostname)
        {
            // Lower-cased to match the host-name key form used on every lookup.
            return DtoCache.TryGet(hostname.ToLower(), out cachedSiteByHostname);
        }

        // Removes the site from the cache and dirty tracking only; the database is not touched.
        public void DeleteSiteByHostname(string hostname)
        {
            if (TryGetSiteByHostname(hostname, out SiteInfoDTO? cachedSite))
            {
                // Both index entries are removed so neither key can still reach the deleted site.
                DtoCache.Remove<Guid, SiteInfoDTO>(cachedSite.Id);
                DtoCache.Remove<string, SiteInfoDTO>(hostname.ToLower());

                ConfigDirtyItems.TryRemove(cachedSite.Id, out _);
                HeartbeatDirtyItems.TryRemove(cachedSite.Id, out _);
            }
        }


        /// <summary>
        /// Writes every config-dirty site still in the cache and returns those sites, including
        /// sites whose status is NotResponding.
        /// </summary>
        public List<SiteInfoDTO> FlushConfigDirtySites(IDatabaseServiceSites dbServiceSites, ILogger? logger = null)
        {
            // Snapshot the dirty keys
            var itemsToFlush = ConfigDirtyItems.Keys.ToList();
            // With nothing dirty, no database call is made.
            if (itemsToFlush.Count == 0)
            {
                return [];
            }

            // Only the snapshotted ids are cleared, and before the write, so an id marked again
            // during the flush stays dirty for the next pass.
            foreach (var id in itemsToFlush)
            {
                ConfigDirtyItems.TryRemove(id, out _);
            }

            var siteUpdates = new List<SiteInfoDTO>();

            foreach (var id in itemsToFlush)
            {
                // Ids whose site has since left the cache are skipped, yet their flags were still
                // cleared above.
                if (TryGetSiteById(id, out var siteToFlush))
                {
                    siteUpdates.Add(siteToFlush);
                }
            }

            if (siteUpdates.Count > 0) {
                // Sites with status NotResponding are returned to the caller but not written; each tuple
                // carries default component values.
                var siteStatuses = siteUpdates.Where(s => s.Status != HostStatus.NotResponding)
                                              .Select(s => (s, default(ProductComponentType), default(ComponentStatus)));

                if (siteStatuses.Any()) {
                    try
                    {
                        dbServiceSites.UpdateSitesAndComponentStatusesAsync(siteStatuses).GetAwaiter().GetResult();
                    }
                    catch
                    {
                        // A failed write leaves the snapshotted ids dirty for the next pass.
                        foreach (var id in itemsToFlush)
                        {
                            ConfigDirtyItems.TryAdd(id, true);
                        }
                        throw;
                    }
                    logger?.LogDebug("Flushed {count} config dirty site(s) to database.", siteUpdates.Count);
                }
            }            

            return siteUpdates;
        }


        /// <summary>
        /// Same snapshot, clear, write sequence as the config flush, but only id and last reported
        /// time are written.
        /// </summary>
        public List<SiteInfoDTO> FlushHeartbeatDirtySites(IDatabaseServiceSites dbServiceSites, ILogger? logger = null)
        {
            // Snapshot the dirty keys
            var itemsToFlush = HeartbeatDirtyItems.Keys.ToList();
            if (itemsToFlush.Count == 0)
            {
                return [];
            }

            foreach (var id in itemsToFlush)
            {
                HeartbeatDirtyItems.TryRemove(id, out _);
            }

            var siteUpdates = new List<SiteInfoDTO>();

            foreach (var id in itemsToFlush)
            {
                if (TryGetSiteById(id, out var siteToFlush))
                {
                    siteUpdates.Add(siteToFlush);
                }
            }


            if (siteUpdates.Count > 0) {

                var siteHeartbeats = siteUpdates.Select(s => (s.Id, s.LastReportedTime));

                // Blocks the calling thread until the database write completes.
                try
                {
                    dbServiceSites.UpdateSitesLastReportedState(siteHeartbeats).GetAwaiter().GetResult();
                }
                catch
                {
                    foreach (var id in itemsToFlush)
                    {
                        HeartbeatDirtyItems.TryAdd(id, true);
                    }
                    throw;
                }
                logger?.LogDebug("Flushed {count} heartbeat dirty site(s) to database.", siteUpdates.Count);

            }

            return siteUpdates;
        }


        // Dirty item signalling
        public void WaitForDirtyItems(CancellationToken token)
        {
            // Returns immediately without waiting if InitializeTrackingResources has not run.
            _dirtyEvent?.Wait(token);
        }


        // Site Creation
        public void CreateNewSite(
            IDatabaseServiceSites dbServiceSites,
            Guid agentId,
            SiteInfoDTO agentSiteInfo,
            ILogger? logger = null)
        {
            // The site is marked dirty under the given agentId, and that id is not added to the
            // cache here.
            if (dbServiceSites.InsertSiteAsync(
                                          agentId,
                                          agentSiteInfo.SecurityInfo.SiteCertificate,
                                          agentSiteInfo.Hostname).GetAwaiter().GetResult())
            {
                MarkConfigDirty(agentId);
            }
            else
            {
                // On failure nothing is marked dirty, so no later flush picks up this site.
                logger?.LogError("Failed to insert new site for agent {agentId} with hostname {hostname}.", agentId, agentSiteInfo.Hostname);
            }
        }


        // Site Status
        public void UpdateSiteStatus(Guid agentId, HostStatus newStatus)
        {
            if (TryGetSiteById(agentId, out SiteInfoDTO? cachedSite))
            {
                cachedSite.Status = newStatus;
                MarkConfigDirty(agentId);
            }
        }
        /// <summary>
        /// Host-name overload; the dirty mark uses the cached site's own id.
        /// </summary>
        public void UpdateSiteStatus(string hostName, HostStatus newStatus)
        {
            if (TryGetSiteByHostname(hostName, out SiteInfoDTO? cachedSite))
            {
                cachedSite.Status = newStatus;
                MarkConfigDirty(cachedSite.Id);
            }
        }
    }
}
