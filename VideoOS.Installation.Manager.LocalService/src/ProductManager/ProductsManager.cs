using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Options;
using System.IO.Compression;
using System.Security.Cryptography;
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Core.Common;
using VideoOS.Installation.Manager.Core.Common.Enums;
using VideoOS.Installation.Manager.Core.ProductDetails;
using VideoOS.Installation.Manager.Core.Security;
using VideoOS.Installation.Manager.LocalService.SignalR;
using VideoOS.Installation.Manager.LocalServiceData.DataAccess;

namespace VideoOS.Installation.Manager.LocalService.ProductManager;

public class ProductsManager : IProductsManager
{
    private readonly IDatabaseServiceSites _sitesDb;
    private readonly IDatabaseServicePackages _packagesDb;
    private readonly IHubContext<ProductsHub, IProductsHub> _productsHubContext;
    private readonly IHubContext<SitesHub, ISitesHub> _sitesHubContext;
    private readonly ILogger<ProductsManager> _logger;
    private readonly IOptionsMonitor<ServerOptions> _serverOptions;
    private readonly ITaskList _taskList;
    private readonly IPackageUrlBuilder _packageUrlBuilder;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, SiteInfoDTO> _pendingSiteUpdates = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, byte> _pendingHostDeletions = new();
    private readonly System.Timers.Timer _debounceTimer;
    private ProductsMetadata _productsData;
    private ProductMetadataResolver? _metadataResolver;
    private byte[] _cachedMetadataBytes;
    private readonly System.Threading.Tasks.TaskCompletionSource _metadataLoadedTcs = new(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly object _metadataCacheLock = new();
    private readonly SemaphoreSlim _processingLock = new(1, 1);

    /// <summary>
    /// Gets the version of the metadata.
    /// </summary>
    public Version MetadataVersion { get; private set; } = new(0, 0);

    public ProductsManager(
        IDatabaseServiceSites sitesDb,
        IDatabaseServicePackages packagesDb,
        IHubContext<ProductsHub, IProductsHub> productsHubContext,
        IHubContext<SitesHub, ISitesHub> sitesHubContext,
        ILogger<ProductsManager> logger,
        IOptionsMonitor<ServerOptions> serverOptions,
        ITaskList taskList,
        IPackageUrlBuilder packageUrlBuilder)
    {
        _sitesDb = sitesDb;
        _packagesDb = packagesDb;
        _productsHubContext = productsHubContext;
        _sitesHubContext = sitesHubContext;
        _logger = logger;
        _serverOptions = serverOptions;
        _taskList = taskList;
        _packageUrlBuilder = packageUrlBuilder;
            
        // Initialize debounce timer to batch SignalR updates and host deletions
        _debounceTimer = new System.Timers.Timer(500); // 500ms debounce window
        // Elapsed runs on thread-pool threads and may overlap the previous tick.
        // ProcessBatchedUpdatesAsync protects itself with _processingLock, and the async lambda is
        // async void, which is why it catches all exceptions itself.
        _debounceTimer.Elapsed += async (_, _) => await ProcessBatchedUpdatesAsync();
        _debounceTimer.AutoReset = true;
        _debounceTimer.Start();
    }

    /// <summary>
    /// Queues sites update for batched processing.
    /// Updates are batched and processed every 500ms to reduce SignalR traffic.
    /// </summary>
    /// <param name="siteInfos">The sites to queue for update.</param>
    public void QueueSitesUpdate(List<SiteInfoDTO> siteInfos)
    {
        // A later update for the same host name replaces the earlier one before the next tick. The
        // null-forgiving operator does not guard anything: a null list throws here.
        foreach (var siteInfo in siteInfos!)
        {
            // Use hostname as key to coalesce multiple updates to the same host
            // Later updates override earlier ones
            _pendingSiteUpdates[siteInfo.Hostname] = siteInfo;
        }
    }

    /// <summary>
    /// Queues host deletion for batched processing.
    /// Deletions are batched and processed every 500ms to reduce SignalR traffic.
    /// When a host is queued for deletion, any pending site updates for that host are cancelled.
    /// </summary>
    /// <param name="hostIds">The host IDs to queue for deletion.</param>
    public void QueueHostDeletion(params Guid[] hostIds)
    {
        foreach (var hostId in hostIds)
        {
            // Deleting the same host twice before a tick sends one notification, because TryAdd
            // ignores the duplicate.
            _pendingHostDeletions.TryAdd(hostId, 0);
        }
    }

    #region Getting Tasks

    public async Task<List<ProductInfoDTO>> GetAllProductsAsync()
    {
        var sites = await _sitesDb.FindAllSitesAsync();
        // Get the latest products from all hosts
        return await GetProductsOfSitesAsync(sites);
    }

    #endregion

    #region Products Processing

    /// <summary>
    /// Determines whether the status describes an operation that is queued or running.
    /// </summary>
    internal static bool IsInProgressStatus(ComponentStatus status)
        => status is ComponentStatus.Updating
            or ComponentStatus.Uninstalling
            or ComponentStatus.Queued
            or ComponentStatus.Installing;

    /// <summary>
    /// Resolves an in-progress status against the active tasks of the host.
    /// When no matching task exists any more, the status falls back to the installed state.
    /// </summary>
    internal static ComponentStatus ResolveInProgressStatus(
        ComponentStatus currentStatus,
        ProductComponentType componentType,
        Version? targetVersion,
        bool isInstalled,
        bool hasAvailableUpdate,
        Dictionary<ProductComponentType, ActiveTaskState> tasksByType,
        Version? installedVersion = null)
    {
        // A missing entry leaves taskState null; every later check treats null as "no task", so
        // the status falls back to Installed or NewVersionAvailable.
        tasksByType.TryGetValue(componentType, out var taskState);
        var fallbackStatus = hasAvailableUpdate
            ? ComponentStatus.UpdatesAvailable
            : ComponentStatus.UpToDate;

        // An Uninstalling status survives only while an uninstall task exists for the component
        // type; the version is not checked, because any uninstall of that type applies.
        if (currentStatus == ComponentStatus.Uninstalling)
        {
            return taskState is { HasUninstall: true } ? currentStatus : fallbackStatus;
        }

        // A queued row stays Queued when an uninstall is pending for its type, even when no
        // version matches, so a queued uninstall is not shown as finished.
        if (currentStatus == ComponentStatus.Queued && taskState is { HasUninstall: true })
        {
            return currentStatus;
        }

        // A task matches when its version set holds either the target (latest) version or the
        // installed version, so both an upgrade to the target and a reinstall or uninstall of the
        // current version keep the row in progress.
        var hasMatchingTask = taskState != null
            && ((targetVersion != null && taskState.AllVersions.Contains(targetVersion))
                || (installedVersion != null && taskState.AllVersions.Contains(installedVersion)));
        if (!hasMatchingTask)
        {
            return fallbackStatus;
        }

        var isRunning = (targetVersion != null && taskState!.RunningVersions.Contains(targetVersion))
            || (installedVersion != null && taskState!.RunningVersions.Contains(installedVersion));
        // Only a Queued status is promoted once its version is running: an installed component
        // becomes Updating and a new one Installing. Updating, Installing and matched Uninstalling
        // are returned as they are.
        if (currentStatus == ComponentStatus.Queued && isRunning)
        {
            return isInstalled ? ComponentStatus.Updating : ComponentStatus.Installing;
        }

        return currentStatus;
    }

    private async Task<List<ProductInfoDTO>> GetProductsOfSitesAsync(List<SiteInfoDTO> sites)
    {
        try
        {
            // Unreachable hosts are dropped before any lookup, so their products and their hosts
            // never appear in the result, not even as stale rows.
            sites = sites
                .Where(s => s.Status != HostStatus.NotResponding)
                .ToList();

            var lookups = await BuildPackageLookupsAsync();
            var productInfos = new List<ProductInfoDTO>();

            foreach (var site in sites)
            {
                CollectProductsForSite(
                    site,
                    lookups,
                    productInfos);
            }

            // Group to get the distinct list of products and pick latest status for each
            var distinctProducts = GetDistinctProducts(productInfos);

            foreach (var productInfo in distinctProducts)
            {
                _logger.LogDebug(
                    "Processed product '{name}' with state {state}, status {status}, installed version {installedVersion} and latest version {latestVersion}.",
                    productInfo.Name,
                    productInfo.State,
                    productInfo.Status,
                    productInfo.InstalledVersion,
                    productInfo.LatestVersion);
            }
                
            return distinctProducts;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "An error occurred while retrieving all products.");
            throw;
        }
    }

    private async Task<PackageLookups> BuildPackageLookupsAsync()
    {
        var onlinePackages = await _packagesDb.FindOnlinePackagesAsync();
        var localPackages = await _packagesDb.FindLocalPackagesAsync();
            
        // Entries with an empty Id or a null Version are useless for task version resolution and
        // are left out. When Ids repeat, the first entry wins, so ToDictionary never throws on a
        // duplicate key.
        var localPackagesById = localPackages
            .Where(p => p.Id != Guid.Empty && p.Version != null)
            .GroupBy(p => p.Id)
            .ToDictionary(g => g.Key, g => g.First());
            
        var onlinePackagesById = onlinePackages
            .Where(p => p.Id != Guid.Empty && p.Version != null)
            .GroupBy(p => p.Id)
            .ToDictionary(g => g.Key, g => g.First());
            
        // File names are matched without regard to case, both in grouping and in the resulting
        // dictionary, so "A.zip" and "a.zip" share one entry, and the first in list order wins.
        var localPackagesByFileName = localPackages
            .Where(p => !string.IsNullOrEmpty(p.FileName) && p.Version != null)
            .GroupBy(p => p.FileName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            
        var onlinePackagesByFileName = onlinePackages
            .Where(p => !string.IsNullOrEmpty(p.FileName) && p.Version != null)
            .GroupBy(p => p.FileName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        return new PackageLookups(
            onlinePackages,
            localPackages,
            localPackagesById,
            onlinePackagesById,
            localPackagesByFileName,
            onlinePackagesByFileName);
    }

    private void CollectProductsForSite(
        SiteInfoDTO site,
        PackageLookups lookups,
        List<ProductInfoDTO> productInfos)
    {
        // Active tasks are resolved before any rows are built, because both the installed rows and
        // the available-package rows use them to settle in-progress statuses.
        var tasksByType = BuildActiveTasksByType(site, lookups);
        var componentsByKeyAndVersion = new Dictionary<(string ProductKey, string Version), ProductComponentDTO>(site.ProductComponents.Count);
        // Track the highest installed version per product key so that when several
        // installed components map to the same product name (separate server and client
        // components for AppServer, Service, MobileServer, SmartClient), the higher one
        // wins — otherwise a still-installed V2 client takes over the V3 row that
        // GetProductsOfSitesAsync already collapses to the latest version.
        var installedComponentsByKey = new Dictionary<string, ProductComponentDTO>(site.ProductComponents.Count, StringComparer.OrdinalIgnoreCase);

        // Installed components must be registered first. The available-package pass reads
        // componentsByKeyAndVersion and installedComponentsByKey to skip versions already
        // installed and to decide between Installable and Updatable.
        AddInstalledComponentProducts(site, tasksByType, productInfos, componentsByKeyAndVersion, installedComponentsByKey);

        var availablePackages = CollectAvailablePackages(site, lookups);

        AddAvailablePackageProducts(site, availablePackages, tasksByType, productInfos, componentsByKeyAndVersion, installedComponentsByKey);
    }

    private Dictionary<ProductComponentType, ActiveTaskState> BuildActiveTasksByType(
        SiteInfoDTO site,
        PackageLookups lookups)
    {
        var tasksByType = new Dictionary<ProductComponentType, ActiveTaskState>();
        // The first pass covers only tasks started on this host and records uninstall flags and
        // running versions. The second pass below adds versions only, with no running flag.
        var hostTasks = _taskList
            .FindStartedOnHost(site.Hostname)
            .Where(t => t.TaskProperties?.TaskType is TaskType.Install or TaskType.Uninstall);

        foreach (var task in hostTasks)
        {
            var tp = task.TaskProperties;
            if (!tasksByType.TryGetValue(tp.ComponentType, out var state))
            {
                state = new ActiveTaskState();
                tasksByType.Add(tp.ComponentType, state);
            }

            if (tp.TaskType == TaskType.Uninstall)
            {
                state.HasUninstall = true;
            }

            var version = ResolveTaskPackageVersion(
                tp,
                lookups.LocalPackagesById,
                lookups.OnlinePackagesById,
                lookups.LocalPackagesByFileName,
                lookups.OnlinePackagesByFileName);
            if (version != null)
            {
                state.AllVersions.Add(version);
                // Only TaskState.Running counts as running, so a found task in another state adds
                // its version to AllVersions alone and the row stays Queued.
                if (tp.State == TaskState.Running)
                {
                    state.RunningVersions.Add(version);
                }
            }
        }

        // Also resolve active tasks from the whole task list for the component types present on this site.
        var relevantTypes = new HashSet<ProductComponentType>(
            site.ProductComponents.Select(c => c.ComponentType));

        // This scans tasks of every host, not just this one. A pending, handed-over, downloading or
        // running install of the same version anywhere still counts as matching for this site, but
        // only for component types installed here.
        var activeTasks = _taskList.AllTasks.Values.Where(t =>
            t.TaskProperties is { TaskType: TaskType.Install or TaskType.Uninstall, State: TaskState.Running or TaskState.Pending or TaskState.Starting or TaskState.Uploading });

        foreach (var task in activeTasks)
        {
            var tp = task.TaskProperties;
            var taskVersion = ResolveTaskPackageVersion(
                tp,
                lookups.LocalPackagesById,
                lookups.OnlinePackagesById,
                lookups.LocalPackagesByFileName,
                lookups.OnlinePackagesByFileName);
            if (taskVersion == null)
            {
                continue;
            }

            // Determine the effective component type. For tasks whose
            // ComponentType was not set (e.g. legacy data), try to infer from the
            // package file name using the metadata.
            var taskComponentType = tp.ComponentType;
            // A task without a component type is mapped through the metadata file name. If the
            // lookup fails, the type stays None and is kept only if a component of type None
            // exists on the site.
            if (taskComponentType == ProductComponentType.NotSpecified && !string.IsNullOrEmpty(tp.PackageFileName))
            {
                var meta = TryGetKnownPackageVersionAndType(tp.PackageFileName);
                if (meta.HasValue)
                    taskComponentType = meta.Value.ComponentType;
            }

            if (relevantTypes.Contains(taskComponentType))
            {
                if (!tasksByType.TryGetValue(taskComponentType, out var state))
                {
                    state = new ActiveTaskState();
                    tasksByType.Add(taskComponentType, state);
                }

                state.AllVersions.Add(taskVersion);
            }
        }

        return tasksByType;
    }

    private void AddInstalledComponentProducts(
        SiteInfoDTO site,
        Dictionary<ProductComponentType, ActiveTaskState> tasksByType,
        List<ProductInfoDTO> productInfos,
        Dictionary<(string ProductKey, string Version), ProductComponentDTO> componentsByKeyAndVersion,
        Dictionary<string, ProductComponentDTO> installedComponentsByKey)
    {
        foreach (var component in site.ProductComponents)
        {
            var productInfo = CreateProductInfoDTO(component, site);

            // If component status is still in progress, check it against the active tasks of the host.
            if (IsInProgressStatus(productInfo.Status))
            {
                productInfo.Status = ResolveInProgressStatus(
                    productInfo.Status,
                    component.ComponentType,
                    productInfo.LatestVersion,
                    component.IsInstalled,
                    component.HasAvailableUpdate,
                    tasksByType,
                    component.CurrentVersion);
            }

            // Safeguard: when the host is offline, do not report "Queued" for an already-installed component.
            // This can be caused by stale transient component status in bulk updates.
            if (productInfo.Status == ComponentStatus.Queued
                && string.IsNullOrEmpty(AgentsCommunicator.CheckConnection(site.Hostname)))
            {
                // The continue skips registration in both lookup dictionaries too, so the
                // available-package pass may still add an Installable row for the same product.
                if (!component.IsInstalled)
                {
                    // New product (not installed) queued on an offline host — nothing to display.
                    _logger.LogDebug(
                        "Skipping component '{componentName}' for site '{siteName}' because it is queued for installation but the host is currently offline.",
                        component.DisplayName,
                        site.Hostname);
                    continue; // Skip adding to productInfos — host is offline, nothing to display.
                }
                else
                {
                    // Installed product (upgrade) — revert to Installed or NewVersionAvailable since no InstallationTask will run.
                    _logger.LogDebug(
                        "Resetting Queued status for installed component '{componentName}' on offline host '{siteName}'.",
                        component.DisplayName,
                        site.Hostname);
                    // This repeats the fallback used by ResolveInProgressStatus, so an offline
                    // upgrade shows the same state as one whose task has disappeared.
                    productInfo.Status = component.HasAvailableUpdate
                        ? ComponentStatus.UpdatesAvailable
                        : ComponentStatus.UpToDate;
                }
            }

            productInfos.Add(productInfo);
            // Detect components with multiple versions even when differently named
            // e.g. Software.SmartClient-Gold.DL with 3 different versions
            // we handle it by putting emphasis on component type in addition to product name
            var productKey = ProductVersionHelper.GetProductKey(component.ComponentType, component.DisplayName);

            // Keep the highest installed version per product key so that, when a
            // product resolves to multiple installed components (e.g. server + client),
            // the newest one is used when matching available packages.
            if (installedComponentsByKey.TryGetValue(productKey, out var existing))
            {
                // Version comparison treats null as lower than any version, so a component with a
                // null CurrentVersion never replaces one that has a version.
                if (component.CurrentVersion > existing.CurrentVersion)
                {
                    installedComponentsByKey[productKey] = component;
                }
            }
            else
            {
                installedComponentsByKey.Add(productKey, component);
            }

            // This keys on component.Version, not CurrentVersion. The key has to match the
            // package.Version string built in AddAvailablePackageProducts to suppress the
            // duplicate row.
            var versionKey = component.Version?.ToString();
            if (!string.IsNullOrEmpty(versionKey))
            {
                // Register installed versions with their component so that available packages
                // with the same version are not added a second time.
                componentsByKeyAndVersion.TryAdd((productKey, versionKey), component);
            }
        }
    }

    private List<PackagePropertiesDTO> CollectAvailablePackages(
        SiteInfoDTO site,
        PackageLookups lookups)
    {
        // Choose the latest version from either local or online packages
        var jsonProducts = CollectLatestJsonProductPackages(
            lookups.OnlinePackages,
            lookups.LocalPackages,
            _serverOptions.CurrentValue.PackagesOnlineCheckEnabled,
            site);

        // Several metadata entries can share one component name (different file names). Only the
        // highest version per name is kept, and names are compared without regard to case.
        return jsonProducts
            .GroupBy(p => p.ComponentName, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(p => p.Version)
                .First())
            .ToList();
    }

    private void AddAvailablePackageProducts(
        SiteInfoDTO site,
        List<PackagePropertiesDTO> availablePackages,
        Dictionary<ProductComponentType, ActiveTaskState> tasksByType,
        List<ProductInfoDTO> productInfos,
        Dictionary<(string ProductKey, string Version), ProductComponentDTO> componentsByKeyAndVersion,
        Dictionary<string, ProductComponentDTO> installedComponentsByKey)
    {
        foreach (var package in availablePackages)
        {
            // Detect multiple versions of the same package from different products.
            // If the candidate version matches an already-installed version, skip adding the package
            // entry here because the installed component row is already represented.
            var productKey = ProductVersionHelper.GetProductKey(package.ComponentType, package.ComponentName);
            var versionKey = package.Version?.ToString();
            // An exact installed or already-added version for this product key means a row already
            // exists; a second row would show the same version twice.
            if (!string.IsNullOrEmpty(versionKey) && componentsByKeyAndVersion.ContainsKey((productKey, versionKey)))
            {
                continue;
            }
                
            // Check if component is already installed by name
            installedComponentsByKey.TryGetValue(productKey, out var existingComponent);

            // If no installed version of this product is lower than the package version,
            // skip adding it here (no update available).
            if (existingComponent != null
                && package.Version != null
                && !componentsByKeyAndVersion.Any(kvp => kvp.Key.ProductKey == productKey
                    && kvp.Value != null
                    && kvp.Value.CurrentVersion != null
                    && kvp.Value.CurrentVersion < package.Version))
            {
                continue;
            }

            var status = existingComponent?.Status ?? ComponentStatus.NA;
            var productState = existingComponent == null
                ? ProductState.NewProduct
                : ProductState.AvailableVersion;

            // Apply in-progress task semantics on the candidate display row. For an installed
            // component, pass package.Version as target so that active tasks for that version match.
            // Without an installed component, an active task for the package version on an
            // online host marks the row as queued or running.
            if (IsInProgressStatus(status) && existingComponent != null)
            {
                // hasAvailableUpdate is passed as true because this row exists only when the
                // package is newer than an installed version, so the fallback is
                // NewVersionAvailable.
                status = ResolveInProgressStatus(
                    status,
                    existingComponent.ComponentType,
                    package.Version,
                    existingComponent.IsInstalled,
                    true,
                    tasksByType,
                    existingComponent.CurrentVersion);
            }
            else if (existingComponent == null && package.Version != null
                     && !string.IsNullOrEmpty(AgentsCommunicator.CheckConnection(site.Hostname))
                     && tasksByType.TryGetValue(package.ComponentType, out var taskState)
                     && taskState.AllVersions.Contains(package.Version))
            {
                productState = ProductState.UpToDate;
                status = taskState.RunningVersions.Contains(package.Version)
                    ? ComponentStatus.Updating
                    : ComponentStatus.Queued;
            }

            var hostInfoDto = AddHostFromSiteInfo(site);
            var productInfo = new ProductInfoDTO
            {
                Name = package.ComponentName,
                CanUninstall = existingComponent != null ? CanUninstall(existingComponent) : productState == ProductState.UpToDate,
                IsPatch = existingComponent is { Patched: true },
                IsLatestVersionOnline = package.Location == PackageLocation.Online,
                LatestVersion = package.Version,
                Status = status,
                State = productState,
                Hosts = [hostInfoDto],
                SystemRequirements = GetSystemRequirementItems(package.FileName),
                // JSON metadata lookup
                Category = ResolveProductCategory(package.ComponentName, package.Version),
                InstallExperience = ResolveInstallExperience(package.ComponentName, package.Version),
                WizardPlugin = ResolveWizardPlugin(package.ComponentName, package.Version),
                RequiresManagementServer = ResolveRequiresManagementServer(package.ComponentName, package.Version)
            };

            // The installed version comes from the component when there is one, otherwise from the
            // package only for a task-created Installed row; Installable rows keep it unset.
            if (existingComponent?.CurrentVersion != null)
            {
                productInfo.InstalledVersion = existingComponent.CurrentVersion;
            }
            else if (productState == ProductState.UpToDate)
            {
                productInfo.InstalledVersion = package.Version;
            }

            productInfos.Add(productInfo);
                
            // Add to tracking to avoid duplicates
            if (!string.IsNullOrEmpty(versionKey)) componentsByKeyAndVersion.TryAdd((productKey, versionKey), null);
        }
    }

    /// <summary>
    /// Rows are merged across hosts by name, installed version and latest version. Among equal
    /// keys, the row with the highest-priority status is kept and carries the hosts of all rows in
    /// the group.
    /// </summary>
    internal static List<ProductInfoDTO> GetDistinctProducts(List<ProductInfoDTO> productInfos)
    {
        // First, filter products whose installed version has a higher version available for the same host and product
        var latestInstalledVersions = productInfos
            .Where(p => !ProductVersionHelper.HasNewerVersionForSameHostAndInstalledVersion(p, productInfos) &&
                        !ProductVersionHelper.HasHigherInstalledVersionForSameHostAndProduct(p, productInfos))
            .ToList();

        return latestInstalledVersions
            .GroupBy(p => new { p.Name, p.InstalledVersion, p.LatestVersion })
            .Select(g =>
            {
                // OrderByDescending is stable, so among equal priorities the first row in input
                // order (site order, then the order rows were added) is kept.
                var selectedProduct = g.OrderByDescending(p => GetStatusAggregationPriority(p.Status)).First();

                // Consolidate the hosts list to distinct by HostId (safety measure for legacy data)
                selectedProduct.Hosts = g.SelectMany(p => p.Hosts).DistinctBy(h => h.Id).ToList();
                return selectedProduct;
            })
            .ToList();
    }

    /// <summary>
    /// Running states share the top priority so that a host busy with any operation determines the
    /// merged row over queued or idle hosts. For example, Queued (4) on one host and Installed (2)
    /// on another gives Queued.
    /// </summary>
    private static int GetStatusAggregationPriority(ComponentStatus status)
    {
        return status switch
        {
            ComponentStatus.Updating => 5, // Highest priority - update running
            ComponentStatus.Installing => 5, // Equal to Updating - installation running
            ComponentStatus.Uninstalling => 5, // Equal to Updating - uninstall running
            ComponentStatus.Queued => 4, // Higher than NewVersionAvailable and Installed
            ComponentStatus.UpdatesAvailable => 3,
            ComponentStatus.UpToDate => 2,
            _ => 1 // Any other status - lowest for aggregation
        };
    }

    /// <summary>
    /// Selects only the products relevant for the hosts whose IDs are in <paramref name="changedHostIds"/>.
    /// Used when batching SignalR updates: we already have <paramref name="allProducts"/> in hand for every
    /// site in the DB, so we filter locally instead of re-running the full resolution per host.
    /// </summary>
    /// <param name="allProducts">The full aggregated product set for all sites.</param>
    /// <param name="changedHostIds">Host IDs that were queued for update.</param>
    internal static List<ProductInfoDTO> SelectChangedHostProducts(List<ProductInfoDTO> allProducts, HashSet<Guid> changedHostIds)
    {
        // Keep only products that have at least one host matching the changed set,
        // then strip non-changed hosts from each product so the client sees
        // only the relevant hosts per product.
        var relevant = allProducts.Where(p => p.Hosts.Any(h => changedHostIds.Contains(h.Id))).ToList();

        // The Hosts list of the shared product objects is replaced in place; callers must not
        // reuse allProducts after this.
        foreach (var product in relevant)
        {
            product.Hosts = product.Hosts.Where(h => changedHostIds.Contains(h.Id)).ToList();
        }

        return relevant;
    }

    private ProductInfoDTO CreateProductInfoDTO(ProductComponentDTO component, SiteInfoDTO site)
    {
        var hostInfoDto = AddHostFromSiteInfo(site);
        // overall default the productInfo.Status to component.Status (may be resolved further by the caller)
        var productInfo = new ProductInfoDTO
        {
            Name = ResolveProductName(component.DisplayName, component.Version),
            InstalledVersion = component.CurrentVersion,
            LatestVersion = component.LatestVersion ?? component.CurrentVersion,
            Status = component.Status,
            CanUninstall = CanUninstall(component),
            IsLatestVersionOnline = component.LatestVersion != component.SourceVersion,
            Hosts = [hostInfoDto],
            SystemRequirements = GetSystemRequirementItems(component),
            Category = ResolveProductCategory(component.DisplayName, component.Version),
            InstallExperience = ResolveInstallExperience(component.DisplayName, component.Version),
            WizardPlugin = ResolveWizardPlugin(component.DisplayName, component.Version),
            RequiresManagementServer = ResolveRequiresManagementServer(component.DisplayName, component.Version)
        };
            
        // When no metadata is loaded, IsLatestVersionJsonProduct returns false, so every row is
        // marked as a patch and updates show UpdatableWithPatch.
        productInfo.IsPatch = !IsLatestVersionJsonProduct(productInfo.Name, productInfo.LatestVersion);

        if (component.HasAvailableUpdate)
        {
            productInfo.State = IsLatestVersionJsonProduct(productInfo.Name, productInfo.LatestVersion)
                ? ProductState.AvailableVersion
                : ProductState.AvailablePatch;
        }
        else
        {
            productInfo.State = ProductState.UpToDate;
        }
            
        _logger.LogDebug("Processing site's components - product '{name}' (installed version: {installedVersion}, state: {state}) for site '{siteName}'. Initial status: {initialStatus}",
            productInfo.Name, productInfo.InstalledVersion, productInfo.State, site.Hostname, productInfo.Status);

        return productInfo;
    }

    /// <summary>
    /// Checks if a product exists in the ProductsMetadata.json.
    /// Returns false if the metadata is not available.
    /// </summary>
    private bool HasJsonProduct(ProductComponentDTO component)
        => _metadataResolver?.HasJsonProduct(component) ?? false;

    /// <summary>
    /// Determines if the given product and latest version is the latest version permitted by the product agreements.
    /// </summary>
    private bool IsLatestVersionJsonProduct(string productName, Version latestVersion)
        => _metadataResolver?.IsLatestVersionJsonProduct(productName, latestVersion) ?? false;

    /// <summary>
    /// Resolves the product name from the products metadata or returns the provided name if not found.
    /// </summary>
    private string ResolveProductName(string name, Version version)
        => _metadataResolver?.ResolveProductName(name, version) ?? name;

    private string ResolveProductCategory(string name, Version version)
        => _metadataResolver?.ResolveProductCategory(name, version) ?? string.Empty;

    private ProductInstallExperience ResolveInstallExperience(string name, Version version)
        => _metadataResolver?.ResolveInstallExperience(name, version) ?? ProductInstallExperience.Standard;

    private WizardPluginDescriptor? ResolveWizardPlugin(string name, Version version)
        => _metadataResolver?.ResolveWizardPlugin(name, version);

    private bool ResolveRequiresManagementServer(string name, Version version)
        => _metadataResolver?.ResolveRequiresManagementServer(name, version) ?? false;

    /// <summary>
    /// Determines if a component can be uninstalled using the products metadata.
    /// Falls back to the component's own flag when the metadata is not available.
    /// </summary>
    private bool CanUninstall(ProductComponentDTO component)
        => _metadataResolver?.CanUninstall(component) ?? component.CanUninstall;

    private static HostInfoDTO AddHostFromSiteInfo(SiteInfoDTO site)
    {
        return new HostInfoDTO
        {
            Id = site.Id,
            Name = site.Hostname,
            IpAddress = site.IpAddresses,
            Status = site.Status,
            InstalledComponents = site.ProductComponents.Select(c => c.DisplayName).ToList()
        };
    }

    #endregion

    #region Debouncing Management

    private async Task ProcessBatchedUpdatesAsync()
    {
        // Try to take the lock without waiting
        // Timer will fire again in 500ms, so we can safely skip if already processing
        if (!_processingLock.Wait(0))
            return; // Already processing, skip this tick
            
        try
        {
            // 1. Process host deletions first — they effectively supersede pending site updates
            //    for the same host, so we collect those IDs up front and drop the dependent updates.
            var hostsToDelete = new List<Guid>();
            // Each key is removed with TryRemove before it is used, so an ID queued during this
            // loop is either taken now or kept for the next tick, never sent twice.
            foreach (var hostId in _pendingHostDeletions.Keys)
            {
                if (_pendingHostDeletions.TryRemove(hostId, out _))
                {
                    hostsToDelete.Add(hostId);
                }
            }

            if (hostsToDelete.Count > 0)
            {
                var hostIdsArray = hostsToDelete.ToArray();

                // Notify clients about all host deletions in a single message
                await _sitesHubContext.Clients.All.OnDeleteHosts(hostIdsArray);

                _logger.LogInformation("Sent batched host deletion notification for {count} host(s).", hostsToDelete.Count);

                // Drop pending site updates for hosts being deleted
                var deletedIds = new HashSet<Guid>(hostsToDelete);
                // Pending updates are matched by site Id although the dictionary is keyed by host
                // name, so the Id stored in the queued DTO decides which updates are dropped.
                foreach (var hostname in _pendingSiteUpdates.Keys)
                {
                    if (_pendingSiteUpdates.TryGetValue(hostname, out var pendingSite) && deletedIds.Contains(pendingSite.Id))
                    {
                        _pendingSiteUpdates.TryRemove(hostname, out _);
                    }
                }
            }

            // Extract and remove all pending site updates atomically
            var sitesToProcess = new List<SiteInfoDTO>();
            foreach (var hostname in _pendingSiteUpdates.Keys)
            {
                if (_pendingSiteUpdates.TryRemove(hostname, out var siteInfo))
                {
                    sitesToProcess.Add(siteInfo);
                }
            }

            // When there are only deletions and no updates, the method returns here; the finally
            // block still releases the lock.
            if (sitesToProcess.Count == 0)
            {
                return; // No site updates to process
            }

            // Build the set of changed host IDs so we can filter the full set locally
            var changedHostIds = new HashSet<Guid>(sitesToProcess.Select(s => s.Id));

            // Fetch all sites to ensure we have complete context for product resolution
            var allSites = await _sitesDb.FindAllSitesAsync();

            // Create dictionary for fast site lookups by Id
            var allSitesById = new Dictionary<Guid, SiteInfoDTO>(allSites.Count);
            foreach (var site in allSites)
            {
                allSitesById[site.Id] = site;
            }

            // Override with the batched site updates (they have more recent data)
            foreach (var updatedSite in sitesToProcess)
            {
                allSitesById[updatedSite.Id] = updatedSite;
            }

            // Compute all product information once
            var allProducts = await GetProductsOfSitesAsync(allSitesById.Values.ToList());

            // Select only the products relevant for the updated hosts
            var productsResponse = SelectChangedHostProducts(allProducts, changedHostIds);

            if (productsResponse.Count > 0)
            {
                await _productsHubContext.Clients.All.OnGetUpdatedProducts(productsResponse);
                _logger.LogInformation("Sent batched product updates: {products} products out of {sites} sites", productsResponse.Count, sitesToProcess.Count);
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to process batched product updates.");
        }
        finally
        {
            // Release is reached only after Wait(0) succeeded, so the semaphore count never
            // exceeds one.
            _processingLock.Release();
        }
    }

    #endregion

    #region Metadata Loading
    public Task MetadataLoaded => _metadataLoadedTcs.Task;

    /// <summary>
    /// Gets the UTC time at which the metadata cache was last created.
    /// </summary>
    public DateTime MetadataCreatedTime { get; private set; }

    /// <summary>
    /// Pre-zipped ProductsMetadata.json + integrity file, ready for the Manager client endpoint.
    /// Recreated only when metadata changed.
    /// </summary>
    public byte[]? GetLatestMetadataBytes() => _cachedMetadataBytes;

    /// <summary>
    /// Builds a zip archive in memory that contains the current ProductsMetadata.json and its integrity file.
    /// </summary>
    public void RecreateMetadataCache()
    {
        var metadataFilePath = Path.Combine(_serverOptions.CurrentValue.PackagesLocalPath, "ProductsMetadata.json");
        var integrityFilePath = IntegrityHelper.GetIntegrityFilePath(metadataFilePath);

        // The lock makes the timestamp and the bytes change together. Readers of
        // GetLatestMetadataBytes do not take it and see either the old array or the new one.
        lock (_metadataCacheLock)
        {
            MetadataCreatedTime = DateTime.UtcNow;
            // If either file is missing, FileStream throws and the earlier cache and timestamp
            // remain, except that MetadataCreatedTime has already moved forward.
            _cachedMetadataBytes = CreateMetadataZipBytes(metadataFilePath, integrityFilePath);
        }
    }

    public void UpdateProducts(ProductsMetadata metadata)
    {
        _productsData = metadata;
        MetadataVersion = metadata.ContentVersion;
        // A new resolver is built and then published by one reference assignment, so concurrent
        // readers see either the old one or the new one whole.
        _metadataResolver = new ProductMetadataResolver(metadata);

        foreach (var duplicate in _metadataResolver.DuplicateFileNames)
        {
            _logger.LogInformation(
                "Duplicate file name in products metadata: '{fileName}'. Using the latest entry with version {version}.",
                duplicate.FileName,
                duplicate.SelectedVersion);
        }

        LogLoadedProductsInventory(metadata);
        // TrySetResult completes MetadataLoaded only on the first load; later metadata updates do
        // not fail, and awaiters are not resumed again.
        _metadataLoadedTcs.TrySetResult();
    }

    private void LogLoadedProductsInventory(ProductsMetadata metadata)
    {
        if (!_logger.IsEnabled(LogLevel.Debug))
            return;

        var productInventory = string.Join(
            Environment.NewLine,
            metadata.Products
                .GroupBy(p => string.IsNullOrWhiteSpace(p.ProductId) ? p.Name : p.ProductId, StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                .Select(g => $"  {g.Key}: {string.Join(", ", g
                    .Select(p => p.Version)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(v => (Version.TryParse(v, out var parsedVersion) ? parsedVersion : null))
                    .ThenBy(v => v, StringComparer.OrdinalIgnoreCase))}"));

        _logger.LogDebug("Loading ProductsMetadata {contentVersion} contents:{newLine}{inventory}", metadata.ContentVersion, Environment.NewLine, productInventory);
    }

    private static byte[] CreateMetadataZipBytes(string metadataFilePath, string integrityFilePath)
    {
        using var memoryStream = new MemoryStream();
        // leaveOpen keeps memoryStream usable after the archive is disposed; disposal writes the
        // central directory, so ToArray must come after this block.
        using (var zipArchive = new ZipArchive(memoryStream, ZipArchiveMode.Create, leaveOpen: true))
        {
            AddFileToZip(zipArchive, metadataFilePath, "ProductsMetadata.json");
            AddFileToZip(zipArchive, integrityFilePath, Path.GetFileName(integrityFilePath)); // 'ProductsMetadata.json.integrity'
        }

        return memoryStream.ToArray();
    }

    private static void AddFileToZip(ZipArchive zipArchive, string sourceFilePath, string entryName)
    {
        var entry = zipArchive.CreateEntry(entryName);
        using var sourceStream = new FileStream(sourceFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var entryStream = entry.Open();
        sourceStream.CopyTo(entryStream);
    }

    public void UpdatePackageProperties(PackagePropertiesDTO package)
    {
        // Without loaded metadata, or when the file name is unknown, the package is left exactly
        // as it is.
        if (_metadataResolver is null || !_metadataResolver.ProductsByFileName.TryGetValue(package.FileName, out var metaData))
            return;

        package.InstallParameters = metaData.InstallCommand;
        package.UninstallParameters = metaData.UninstallCommand;
        if (!string.IsNullOrEmpty(metaData.Name))
        {
            package.ComponentName = metaData.Name;
        }

        // Set release notes URL using the URL builder when the package has none yet
        if (string.IsNullOrEmpty(package.ReleaseNotes))
        {
            var releaseNotesUrl = _packageUrlBuilder.BuildReleaseNotesUrl(metaData);
            if (!string.IsNullOrEmpty(releaseNotesUrl))
            {
                package.ReleaseNotes = releaseNotesUrl;
            }
        }
    }

    /// <summary>
    /// Tries to find the specified file name package in the metadata and return remaining version and component type.
    /// </summary>
    /// <param name="fileName">The name of the file including extension.</param>
    /// <returns>A tuple with the package properties found or null if the file name isn't found in metadata.</returns>
    public (ProductComponentType ComponentType, Version PackageVersion)? TryGetKnownPackageVersionAndType(string fileName)
    {
        return TryGetKnownPackageVersionAndType(fileName, actualFileVersion: null);
    }

    /// <summary>
    /// Tries to find the specified file name package in the metadata and return remaining version and component type.
    /// </summary>
    /// <param name="fileName">The name of the file including extension.</param>
    /// <param name="actualFileVersion">
    /// The version of the actual file on disk, used to pick the best-matching metadata entry
    /// when multiple packages share the same binary filename.
    /// </param>
    /// <returns>A tuple with the package properties found or null if the file name isn't found in metadata.</returns>
    public (ProductComponentType ComponentType, Version PackageVersion)? TryGetKnownPackageVersionAndType(string fileName, Version? actualFileVersion)
    {
        return _metadataResolver?.TryGetKnownPackageVersionAndType(fileName, actualFileVersion);
    }

    public ProductMetadata? GetProductData(string name, Version version)
    {
        return _metadataResolver?.GetProductData(name, version);
    }

    public WizardPluginDescriptor? GetWizardPluginById(string pluginId)
    {
        return _metadataResolver?.ResolveWizardPluginById(pluginId);
    }

    /// <summary>
    /// Gets all deployed product infos that have cloud blob locations, enabling clients to download
    /// packages directly from <see cref="CloudAssetConstants.DeployedContainerName"/>.
    /// </summary>
    public List<BlobPackageInfo> GetBlobPackageInfos()
    {
        var blobs = new List<BlobPackageInfo>();

        if (_productsData is null)
        {
            return blobs;
        }

        foreach (var product in _productsData.Products)
        {
            // Only entries with a blob folder and a version that parses are listed. Others are
            // skipped without any log.
            if (!string.IsNullOrEmpty(product.BlobFolderPath) && Version.TryParse(product.Version, out var version))
            {
                var componentType = product.GetKnownComponentType()
                    ?? ParseComponentTypeFromFileName(product.FileName);

                if (componentType == ProductComponentType.NotSpecified)
                {
                    _logger.LogDebug("Failed to determine component type for product '{name}' with file name '{fileName}'", product.Name, product.FileName);
                    continue;
                }

                blobs.Add(new BlobPackageInfo(
                    product.BlobFolderPath,
                    componentType,
                    version,
                    product.FileName,
                    product.HasEula,
                    product.ReleaseNotesFileName));
            }
        }

        return blobs;
    }

    /// <summary>
    /// Tries to parse a known component type prefix from a file name (e.g. 'SmartClient_24.0.1.0.zip').
    /// </summary>
    private static ProductComponentType ParseComponentTypeFromFileName(string fileName)
    {
        var baseName = Path.GetFileNameWithoutExtension(fileName);

        // Common patterns: 'SmartClient_24.0.1.0', 'Server-23.1.2.3', 'AppServer_24.0.zip'
        var separatorIndex = baseName.IndexOfAny(['_', '-']);
        if (separatorIndex <= 0)
            return ProductComponentType.NotSpecified;

        var prefix = baseName[..separatorIndex];

        // Enum.TryParse also accepts numeric text, so a prefix like "3" would map to the enum
        // value 3.
        return Enum.TryParse<ProductComponentType>(prefix, ignoreCase: true, out var componentType)
            ? componentType
            : ProductComponentType.NotSpecified;
    }

    /// <summary>
    /// Gets the system requirements for the given product file name from the loaded metadata.
    /// </summary>
    private List<SystemRequirementItemDTO> GetSystemRequirementItems(string productFileName)
    {
        if (_metadataResolver is null || !_metadataResolver.ProductsByFileName.TryGetValue(productFileName, out var product))
            return [];

        return BuildSystemRequirementItems(product);
    }

    /// <summary>
    /// Gets the system requirements for the given installed component by resolving product name + version from metadata.
    /// This correctly resolves requirements when the installed version differs from the latest online version.
    /// </summary>
    private List<SystemRequirementItemDTO> GetSystemRequirementItems(ProductComponentDTO component)
    {
        if (_metadataResolver is null)
            return [];

        var product = _metadataResolver.GetProductData(component.DisplayName, component.Version);
        if (product is null)
            return [];

        return BuildSystemRequirementItems(product);
    }

    /// <summary>
    /// Builds a list of <see cref="SystemRequirementItemDTO"/> from a <see cref="ProductMetadata"/> entry,
    /// deriving a human-readable Name and Value from each structured requirement field.
    /// </summary>
    private static List<SystemRequirementItemDTO> BuildSystemRequirementItems(ProductMetadata product)
    {
        var items = new List<SystemRequirementItemDTO>();
        if (product.SystemRequirements is null)
            return items;

        var sr = product.SystemRequirements;

        // Operating system
        var osEditions = sr.OperatingSystem?.Editions;
        if (osEditions is { Count: > 0 })
        {
            var osValue = string.Join(", ", sr.OperatingSystem!.Editions.Select(e => e.Name));
            items.Add(new SystemRequirementItemDTO { Name = "Operating System", Value = osValue });
        }

        // Framework versions
        var frameworkReqs = sr.Requirements;
        if (frameworkReqs is { Count: > 0 })
        {
            // Process them sequentially because each entry may have different Name and Version fields
            foreach (var fw in sr.Requirements)
            {
                // MinVersion takes precedence over the supported list. An entry with neither gives
                // an empty string and is not shown.
                var fwValue = fw.MinVersion ?? string.Join(", ", fw.SupportedVersions ?? []);
                if (!string.IsNullOrEmpty(fwValue))
                    items.Add(new SystemRequirementItemDTO { Name = fw.Name, Value = fwValue });
            }
        }

        // RAM
        if (sr.MinRamGb > 0)
            items.Add(new SystemRequirementItemDTO { Name = "RAM", Value = $"{sr.MinRamGb} GB" });

        // Disk space
        if (sr.MinDiskGb > 0)
            items.Add(new SystemRequirementItemDTO { Name = "Disk Space", Value = $"{sr.MinDiskGb} GB" });

        // Hardware acceleration / GPU
        if (sr.HardwareAcceleration is not null)
        {
            var gpuVendorValue = string.Join(", ", sr.HardwareAcceleration.GpuRequirements
                .Where(g => !string.IsNullOrEmpty(g.Description))
                .Select(g => g.Description));
            // Descriptions are used only when at least one exists; otherwise every entry is shown
            // as "Vendor >= driver". An empty GPU list still adds a row with an empty value.
            if (string.IsNullOrEmpty(gpuVendorValue))
                // Fall back to vendor and minimum driver version of each GPU entry
                gpuVendorValue = string.Join(", ", sr.HardwareAcceleration.GpuRequirements.Select(g => $"{g.Vendor} >= {g.MinDriverVersion}"));

            items.Add(new SystemRequirementItemDTO { Name = "Hardware Acceleration", Value = gpuVendorValue });
        }

        return items;
    }

    /// <summary>
    /// Collects packages from JSON product metadata that are latest version packages.
    /// This is the core step that determines which packages to track - all products must come from
    /// ProductsMetadata.json and represent the latest available version.
    /// Includes packages available both from local and/or online sources.
    /// </summary>
    /// <param name="onlinePackages">List of online packages to check for availability.</param>
    /// <param name="localPackages">List of local packages to check for availability.</param>
    /// <param name="onlineCheckEnabled">Whether online package checking is enabled.</param>
    /// <param name="site">Optional site info for checking dependency prerequisites (e.g. SmartClient required for FailoverServer).</param>
    /// <returns>List of latest version packages from JSON metadata that match available packages.</returns>
    public List<PackagePropertiesDTO> CollectLatestJsonProductPackages(
        List<PackagePropertiesDTO> onlinePackages,
        List<PackagePropertiesDTO> localPackages,
        bool onlineCheckEnabled,
        SiteInfoDTO? site = null)
    {
        var result = new List<PackagePropertiesDTO>();

        if (_productsData is null)
        {
            return result;
        }

        // Iterate through all products in the metadata
        foreach (var product in _productsData.Products)
        {
            // Skip products whose dependencies are not satisfied on this site
            if (product.Dependencies is { Count: > 0 })
            {
                // With no site, or a site without a component list, dependencies are not checked
                // and the product is always offered.
                if (site?.ProductComponents is not null)
                {
                    // Check if at least one listed dependency is installed on the site (OR logic)
                    var hasDependencyInstalled = product.Dependencies.Any(dep =>
                    {
                        var requiredProduct = _productsData.Products
                            .FirstOrDefault(p => string.Equals(p.ProductId, dep.ProductId, StringComparison.OrdinalIgnoreCase));
                        if (requiredProduct?.GetKnownComponentType() is { } requiredComponent)
                        {
                            return site.ProductComponents.Any(c => c.ComponentType == requiredComponent);
                        }

                        return false;
                    });

                    if (!hasDependencyInstalled)
                    {
                        // Hide this product from the HOST when the prerequisite is missing
                        continue;
                    }
                }
            }
            
            var productFileName = product.FileName;
            
            // Check both sources upfront for availability
            var localPackage = FindMaxVersionPackage(localPackages, productFileName);
            // Optionally we can check the online source
            if (onlineCheckEnabled)
            {
                var onlinePackage = FindMaxVersionPackage(onlinePackages, productFileName);
                // Prefer online package if it's greater version than local package
                localPackage = onlinePackage != null && (localPackage == null || onlinePackage.Version > localPackage.Version)
                    ? onlinePackage
                    : localPackage;
            }

            // Add the package (whether from local, online, or combination)
            if (localPackage != null)
            {
                // Apply metadata-based name fallback if package originates from an Installer that didn't parse its outputs (e.g. for SmartClient)
                if (localPackage.ComponentType == ProductComponentType.NotSpecified && !string.IsNullOrEmpty(product.Name))
                {
                    localPackage.ComponentName = product.Name;
                }
                else if (string.IsNullOrEmpty(localPackage.ComponentName))
                {
                    localPackage.ComponentName = product.Name;
                }
                
                result.Add(localPackage);
            }
        }

        return result;
    }

    /// <summary>
    /// Finds the package with the highest version for a given file name from a list of packages.
    /// </summary>
    /// <param name="packages">List of packages to search in.</param>
    /// <param name="fileName">File name to search for (case-insensitive).</param>
    /// <returns>The package with the highest version, or null if not found.</returns>
    internal static PackagePropertiesDTO? FindMaxVersionPackage(List<PackagePropertiesDTO> packages, string fileName)
    {
        // MaxBy returns null for no match. A null FileName on a package throws here.
        return packages
            .Where(p => p.FileName.Equals(fileName, StringComparison.OrdinalIgnoreCase))
            .MaxBy(p => p.Version);
    }
    #endregion

    #region Private Methods

    /// <summary>
    /// Resolves the package version for a task by searching in the provided dictionaries.
    /// First checks the PackageVersion property, then searches PackageId and PackageFileName in local and online packages.
    /// </summary>
    /// <param name="taskProperties">The task properties containing package resolution fields.</param>
    /// <param name="localPackagesById">Local packages keyed by package ID.</param>
    /// <param name="onlinePackagesById">Online packages keyed by package ID.</param>
    /// <param name="localPackagesByFileName">Local packages keyed by file name.</param>
    /// <param name="onlinePackagesByFileName">Online packages keyed by file name.</param>
    /// <returns>The resolved package version, or null if not found.</returns>
    internal static Version? ResolveTaskPackageVersion(
        TaskProperties taskProperties,
        Dictionary<Guid, PackagePropertiesDTO> localPackagesById,
        Dictionary<Guid, PackagePropertiesDTO> onlinePackagesById,
        Dictionary<string, PackagePropertiesDTO> localPackagesByFileName,
        Dictionary<string, PackagePropertiesDTO> onlinePackagesByFileName)
    {
        // 1. Check PackageVersion first (most direct)
        if (taskProperties.PackageVersion != null)
        {
            return taskProperties.PackageVersion;
        }

        // 2. Try PackageId lookup in local packages
        if (taskProperties.PackageId != Guid.Empty)
        {
            if (localPackagesById.TryGetValue(taskProperties.PackageId, out var localPackage) && localPackage.Version != null)
            {
                return localPackage.Version;
            }

            // 3. Try PackageId lookup in online packages
            if (onlinePackagesById.TryGetValue(taskProperties.PackageId, out var onlinePackage) && onlinePackage.Version != null)
            {
                return onlinePackage.Version;
            }
        }

        // 4. Try PackageFileName lookup in local packages
        if (!string.IsNullOrEmpty(taskProperties.PackageFileName))
        {
            // These dictionaries ignore case, so file names differing only in case resolve to the
            // same package.
            if (localPackagesByFileName.TryGetValue(taskProperties.PackageFileName, out var localPackage) && localPackage.Version != null)
            {
                return localPackage.Version;
            }

            // 5. Try PackageFileName lookup in online packages
            if (onlinePackagesByFileName.TryGetValue(taskProperties.PackageFileName, out var onlinePackage) && onlinePackage.Version != null)
            {
                return onlinePackage.Version;
            }
        }

        return null;
    }
    #endregion

    #region Support Types

    /// <summary>
    /// Bundles the three package-lookup pairs (online/local) so they travel together through the product-resolution
    /// pipeline without each helper having to re-bind the same dictionary shape.
    /// </summary>
    /// <param name="LocalPackagesById">Local packages keyed by package ID (for task version resolution).</param>
    /// <param name="OnlinePackagesById">Online packages keyed by package ID.</param>
    /// <param name="LocalPackagesByFileName">Local packages keyed by file name.</param>
    /// <param name="OnlinePackagesByFileName">Online packages keyed by file name.</param>
    /// <param name="LocalPackages">Full list of local packages.</param>
    /// <param name="OnlinePackages">Full list of online packages.</param>
    private record PackageLookups(
        List<PackagePropertiesDTO> OnlinePackages,
        List<PackagePropertiesDTO> LocalPackages,
        Dictionary<Guid, PackagePropertiesDTO> LocalPackagesById,
        Dictionary<Guid, PackagePropertiesDTO> OnlinePackagesById,
        Dictionary<string, PackagePropertiesDTO> LocalPackagesByFileName,
        Dictionary<string, PackagePropertiesDTO> OnlinePackagesByFileName);

    /// <summary>
    /// State of ongoing Agent's tasks (Install or Uninstall).
    /// Since an executed package can contain multiple products, for each product we need to know
    /// if uninstall is queued and if multiple installation versions are in progress or queued.
    /// </summary>
    internal sealed class ActiveTaskState
    {
        public bool HasUninstall { get; set; }
        /// <summary>
        /// A version is in RunningVersions only if it is also in AllVersions, because both are
        /// added together when the task has started.
        /// </summary>
        public HashSet<Version> AllVersions { get; } = new();
        public HashSet<Version> RunningVersions { get; } = new();
    }
    #endregion
}
