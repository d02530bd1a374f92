/*
 * Computes the status of a site's product components and of the site itself from the known
 * packages and the tasks started on its host. UpdateSiteInfo builds a working copy of the site and
 * runs UpdateStatusesForLatestPackages on it. SyncSiteInfo then compares the copy with the
 * original and copies any differences back. The site is saved, and it is added to the caller's
 * list only when something changed. UpdateComponent picks matching packages for each component and
 * sets its status, deferring to UpdatePendingComponentStatus when ComponentHasPendingUpdate finds
 * a task for the same component type.
 */
using Microsoft.Extensions.Logging;

namespace VideoOS.Installation.Manager.LocalService;

using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Core.Common;
using VideoOS.Installation.Manager.Core.Common.Enums;
using VideoOS.Installation.Manager.LocalServiceData.DataAccess;

internal static class ServiceHelper
{
    /// <summary>
    /// Processes a single site info, updating its status, saving to the database, and collecting the site info if it changed.
    /// </summary>
    /// <param name="siteInfo">The full site info from the agent</param>
    /// <param name="sitesDb">Database repository for site info</param>
    /// <param name="packagesDb">Database repository for packages</param>
    /// <param name="tasks">Tasks manager</param>
    /// <param name="fullSiteInfos">Collection to add site info if changes occurred</param>
    /// <param name="logger">Logger for error tracking</param>
    internal static async Task UpdateSiteInfo(
        SiteInfoDTO siteInfo,
        IDatabaseServiceSites sitesDb,
        IDatabaseServicePackages packagesDb,
        bool enabledOnlineCheck,
        ITaskList tasks,
        List<SiteInfoDTO> fullSiteInfos,
        ILogger? logger)
    {
        // Any exception, including one from the save, is logged and swallowed, so the caller can
        // go on with other sites; a failing site is not added to fullSiteInfos.
        try
        {
            // Create a minimal DTO with core properties for updating status
            // This avoids deep-copying potentially large collections
            var tempSiteInfo = new SiteInfoDTO
            {
                Hostname = siteInfo.Hostname,
                DisplayName = siteInfo.DisplayName,
                Status = siteInfo.Status,
                HasInstalledComponents = siteInfo.HasInstalledComponents,
                LastReportedTime = siteInfo.LastReportedTime,
                IpAddresses = siteInfo.IpAddresses
            };

            // Create lightweight copies only of what we're updating
            foreach (var component in siteInfo.ProductComponents)
            {
                // Copying each component keeps status changes off the original objects until
                // SyncSiteInfo decides whether to adopt them. AvailableNewerPackages is not
                // copied; UpdateComponent fills it in later.
                var componentCopy = CreateProductComponentDTO(component);
                tempSiteInfo.ProductComponents.Add(componentCopy);
            }

            // Update statuses based on available packages and tasks
            await UpdateStatusesForLatestPackages(tempSiteInfo, packagesDb, enabledOnlineCheck, tasks, logger);

            // Copy the database ID to link them together
            tempSiteInfo.Id = siteInfo.Id;

            // The copy carries siteInfo's hostname, addresses and installed flag, so only the
            // recomputed site status or the component copies can make the two differ.
            var hasChanges = SyncSiteInfo(siteInfo, tempSiteInfo);

            // The site is saved whether or not anything changed; only the change list depends on
            // hasChanges.
            await sitesDb.UpdateSiteAsync(siteInfo, logger);
            if (hasChanges)
            {
                fullSiteInfos.Add(siteInfo);
            }
        }
        catch (Exception ex)
        {
            logger?.LogError("Failed to get info from site {host}. Error: {ex}", siteInfo.Hostname, ex);
        }
    }

    /// <summary>
    /// Nested patch properties are copied as well, so the copy shares no patch object with the
    /// original.
    /// </summary>
    private static ProductComponentDTO CreateProductComponentDTO(ProductComponentDTO component)
    {
        return new ProductComponentDTO
        {
            ComponentType = component.ComponentType,
            DisplayName = component.DisplayName,
            Version = component.Version,
            Patched = component.Patched,
            PatchInstallProperties = component.PatchInstallProperties != null ? CreatePatchInstallPropertiesDTO(component.PatchInstallProperties) : null,
            Status = component.Status,
            SiteInfoId = component.SiteInfoId,
            PatchInstallPropertiesId = component.PatchInstallPropertiesId,
            InstallDate = component.InstallDate
        };
    }

    private static PatchInstallPropertiesDTO CreatePatchInstallPropertiesDTO(PatchInstallPropertiesDTO patchInstallProperties)
    {
        return new PatchInstallPropertiesDTO
        {
            ComponentType = patchInstallProperties.ComponentType,
            DisplayName = patchInstallProperties.DisplayName,
            FilePath = patchInstallProperties.FilePath,
            Version = patchInstallProperties.Version,
            ParentDisplayName = patchInstallProperties.ParentDisplayName,
            ProductComponentId = patchInstallProperties.ProductComponentId,
            IsUsed = patchInstallProperties.IsUsed
        };
    }

    private static void UpdateComponent(ProductComponentDTO component, IEnumerable<PackagePropertiesDTO> allPackages, IEnumerable<TaskBase> activeTasks, ILogger? logger)
    {
        // Components of these two types are never matched against packages and show NA even when a
        // task is active.
        if (component.ComponentType is ProductComponentType.Component or ProductComponentType.ManagementServerPatch)
        {
            component.Status = ComponentStatus.NA;
            return;
        }

        var componentPackages = new List<PackagePropertiesDTO>();
        // Untyped components match packages by name, ignoring case. Typed components that are not
        // hotfix types keep an empty list.
        if (component.ComponentType == ProductComponentType.NotSpecified)
        {
            componentPackages = allPackages.Where(p => p.ComponentType == ProductComponentType.NotSpecified && p.ComponentName.Equals(component.DisplayName, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        else if (component.ComponentType.IsHotfixComponentType())
        {
            // Hotfix packages must have the same component type, the same major version and the
            // same first digit of the minor version. For example, an installed 23.2 matches
            // packages 23.2 and 23.24 but not 23.3 or 24.2. Packages without a version are
            // skipped.
            componentPackages = allPackages.Where(p =>
                p.Version != null && p.Version.Major == component.Version.Major && p.Version.Minor.ToString().Substring(0, 1).Equals(component.Version.Minor.ToString().Substring(0, 1)) && p.ComponentType == component.ComponentType).ToList();
        }

        var hasTaskPending = ComponentHasPendingUpdate(component, activeTasks, out TaskType pendingTaskType, out TaskState pendingTaskState, logger);

        // A component counts as up to date when no matching package is newer than its version, or
        // when it is patched and none is newer than its patch version. For example, version 1.0
        // with packages 0.9 and 1.0 takes this branch and has its list cleared.
        if ((component.Version != null && !componentPackages.Any(l => l.Version > component.Version)) ||
            (component.Patched && component.PatchInstallProperties != null && !componentPackages.Any(l => l.Version > component.PatchInstallProperties.Version)))
        {
            component.AvailableNewerPackages.Clear();

            if (hasTaskPending)
            {
                UpdatePendingComponentStatus(component, pendingTaskType, pendingTaskState);
                logger?.LogDebug("Component '{component}' has a pending {taskType} task in state {taskState}. Setting status to {status}.", component.DisplayName, pendingTaskType, pendingTaskState, component.Status);
            }
            else
            {
                component.Status = ComponentStatus.UpToDate;
            }
            return;
        }

        // Only packages newer than both the installed version and any patch version are kept. A
        // component with a pending task still gets this list.
        component.AvailableNewerPackages = componentPackages.Where(x => x.ComponentType == component.ComponentType && x.Version > component.Version && x.Version > component?.PatchInstallProperties?.Version).ToList();
        // When no task is found, a component already marked Updating keeps that status; otherwise
        // HasAvailableUpdate chooses between UpdatesAvailable and UpToDate.
        if (hasTaskPending)
        {
            UpdatePendingComponentStatus(component, pendingTaskType, pendingTaskState);
        }
        else if (component.Status != ComponentStatus.Updating)
        {
            component.Status = component.HasAvailableUpdate ? ComponentStatus.UpdatesAvailable : ComponentStatus.UpToDate;
        }
    }

    internal static void UpdatePendingComponentStatus(ProductComponentDTO component, TaskType pendingTaskType, TaskState pendingTaskState)
    {
        // Only a Pending task is told apart by type. An install shows Installing for an installed
        // component and NA otherwise, a patch shows Queued, and any other type leaves the status
        // unchanged. A task in any other state shows Updating.
        if (pendingTaskState == TaskState.Pending)
        {
            switch (pendingTaskType)
            {
                case TaskType.Install:
                    component.Status = component.IsInstalled ? ComponentStatus.Installing : ComponentStatus.NA;
                    break;
                case TaskType.Patch:
                    component.Status = ComponentStatus.Queued;
                    break;
            }
        }
        else
        {
            component.Status = ComponentStatus.Updating;
        }
    }

    /// <summary>
    /// Update product components with status based on what is available locally or online and by ongoing tasks. For example, if a newer package than the installed version is available, the status will be updated to UpdateAvailable, or if there is an ongoing installation task, the status will be Installing.
    /// </summary>
    /// <param name="site">Site with product components to update</param>
    /// <param name="db">Database</param>
    /// <param name="tasks">All current tasks</param>
    public static async Task UpdateStatusesForLatestPackages(SiteInfoDTO site, IDatabaseServicePackages db, bool enabledOnlinePackages, ITaskList tasks, ILogger? logger = null)
    {
        List<PackagePropertiesDTO> allPackages;
        // With online checking disabled, only local packages are considered, so newer online
        // packages do not make a component show updates.
        if (enabledOnlinePackages)
        {
            allPackages = await db.FindAllPackagesAsync();
        }
        else
        {
            allPackages = await db.FindLocalPackagesAsync();
        }

        var activeTasksOnHost = tasks.FindStartedOnHost(site.Hostname);

        foreach (var component in site.ProductComponents)
        {
            UpdateComponent(component, allPackages, activeTasksOnHost, logger);
        }

        // Only the first active task decides the site status, and only when its state is Pending,
        // Running or Done. The method then returns, skipping the Error check and the component
        // summary below.
        if (activeTasksOnHost.Any())
        {
            var task = activeTasksOnHost.First();
            // Matched by component type only, so the first component of that type is used; the
            // result is null when none matches.
            var component = site.ProductComponents.FirstOrDefault(c => c.ComponentType == task.TaskProperties?.ComponentType);

            if (task.TaskProperties?.State is TaskState.Pending or TaskState.Running or TaskState.Done)
            {
                switch (task.TaskProperties.TaskType)
                {
                    case TaskType.Install:
                        // When the install targets a component that is missing or not installed,
                        // the site shows Installing; an installed one is Updating.
                        site.Status = component != null && component.IsInstalled ? HostStatus.Updating : HostStatus.Installing;
                        break;
                    case TaskType.Patch:
                        if (component == null)
                        {
                            site.Status = HostStatus.Updating;
                        }
                        else
                        {
                            site.Status = component.Patched ? HostStatus.Updating : HostStatus.Updating;
                        }
                        break;
                    case TaskType.Scan:
                        site.Status = HostStatus.Updating;
                        break;
                    default:
                        break;
                }
                return;
            }
        }

        // Don't set status for sites with failed agent polls.
        if (site.Status == HostStatus.Error)
        {
            // An Error status from a failed agent poll is kept, but only when no active task has
            // already set the status above.
            return;
        }

        // One component with UpdatesAvailable is enough. For example, three components with one
        // showing updates make the site UpdatesAvailable. Components that are Queued or Updating
        // do not count here.
        var anyPending = site.ProductComponents.FirstOrDefault(c => c.Status == ComponentStatus.UpdatesAvailable) != null;
        site.Status = anyPending ? HostStatus.UpdatesAvailable : HostStatus.UpToDate;
    }


    /// <summary>
    /// Check if there is an active task for the same type of product component.
    /// </summary>
    private static bool ComponentHasPendingUpdate(ProductComponentDTO component, IEnumerable<TaskBase> activeTasks, out TaskType taskType, out TaskState taskState, ILogger? logger)
    {
        // These defaults are what the out values hold when no task matches.
        taskType = TaskType.Install;
        taskState = default;

        // The first task with the component's type wins, in the order activeTasks yields them.
        foreach (var taskBase in activeTasks)
        {
            if (taskBase.TaskProperties == null)
            {
                logger?.LogWarning("Task {taskId} has null TaskProperties, skipping check for pending update. Host: {host}", taskBase.RunningTask?.Id, taskBase.TaskProperties?.HostName);
                continue;
            }

            if (taskBase.TaskProperties.ComponentType != component.ComponentType)
            {
                continue;
            }
            taskType = taskBase.TaskProperties.TaskType;
            taskState = taskBase.TaskProperties.State;
            logger?.LogInformation("Still pending task for {component} and host {host}", component.DisplayName, taskBase.TaskProperties.HostName);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Check if site info differs from the other object. If there are differences returns true to trigger update
    /// </summary>
    public static bool SyncSiteInfo(SiteInfoDTO siteInfo, SiteInfoDTO agentSiteInfo)
    {
        var changeSiteInfo = false;
        // Both component lists are sorted by type and then version before the comparison, so their
        // original order does not matter. A count mismatch is detected before the sequences are
        // compared.
        if (siteInfo!.Status != agentSiteInfo.Status
            || siteInfo.HasInstalledComponents != agentSiteInfo.HasInstalledComponents
            || siteInfo.ProductComponents.Count != agentSiteInfo.ProductComponents.Count
            || !siteInfo.ProductComponents.OrderBy(o => o.ComponentType).ThenBy(o => o.Version)
                .SequenceEqual(agentSiteInfo.ProductComponents.OrderBy(o => o.ComponentType).ThenBy(o => o.Version), DTOExtensions.ProductComponentComparer)
            || siteInfo.Hostname != agentSiteInfo.Hostname
            || siteInfo.IpAddresses != agentSiteInfo.IpAddresses)
        {
            siteInfo.Status = agentSiteInfo.Status;
            siteInfo.HasInstalledComponents = agentSiteInfo.HasInstalledComponents;
            // The collection is assigned by reference, so later edits to agentSiteInfo's
            // components also show in siteInfo.
            siteInfo.ProductComponents = agentSiteInfo.ProductComponents;
            siteInfo.Hostname = agentSiteInfo.Hostname;
            siteInfo.IpAddresses = agentSiteInfo.IpAddresses;
            changeSiteInfo = true;
        }

        return changeSiteInfo;
    }
}
