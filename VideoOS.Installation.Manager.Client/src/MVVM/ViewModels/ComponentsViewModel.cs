/*
 * Turns product lists pushed over SignalR into component rows for three child view models
 * (available updates, up to date, new components) and starts install, update and uninstall tasks
 * through the local service. UpdateProducts builds one item per product, then replaces the rows of
 * all three children on the UI thread while keeping each child's previous selection. Installs
 * whose latest version is online are split in two steps: a download task is created and the
 * component is parked in a static pending list, and the download-done SignalR message later turns
 * that entry into bulk install requests. Other installs are sent at once as a single bulk request.
 * The static pending list, the CanInstall cache and the tracked install dialog are shared by every
 * instance. Members that use the main view model or the child view models need the constructor
 * that takes a MainViewModel.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using VideoOS.Installation.Manager.Client;
using VideoOS.Installation.Manager.Client.Common;
using VideoOS.Installation.Manager.Client.MVVM.ViewModels.Calbevia;
using VideoOS.Installation.Manager.Client.MVVM.Views.Calbevia;
using VideoOS.Installation.Manager.Client.Plugins;
using VideoOS.Installation.Manager.Common;
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Core.Common;
using VideoOS.Installation.Manager.Core.Common.Enums;
using VideoOS.Installation.Manager.Core.Oem;
using VideoOS.Installation.Manager.MVVM;
using VideoOS.Platform.UI.Controls;

namespace VideoOS.Installation.Manager.Client.MVVM.ViewModels
{
    public class ComponentsViewModel : ViewModelBase
    {
        /// <summary>
        /// Null only after the parameterless constructor; SubscribeToSignalREvents, the SignalR
        /// handlers and ClearView dereference it or the child view models with the null-forgiving
        /// operator, so they need the other constructor.
        /// </summary>
        private readonly MainViewModel? _mainVM;
        private readonly AvailableUpdatesViewModel? _availableUpdatesVM;
        private readonly UpToDateComponentsViewModel? _upToDateComponentsVM;
        private readonly NewComponentsViewModel? _newComponentsVM;

        // Plugin source, created lazily on first use.
        private IPluginSource? _pluginSourceField;
        /// <summary>
        /// One options instance is shared by whichever plugin source is created and by
        /// UpdateCachedPluginsAsync, which reads ClientPluginsRoot from it. The cache root and the
        /// source therefore always see the same settings.
        /// </summary>
        private readonly PluginSourceOptions _pluginSourceOptions = new();
        /// <summary>
        /// The source kind is fixed on first access. If the local service is unavailable at that
        /// moment, the folder source is kept for the life of this instance, even if the service
        /// becomes available later.
        /// </summary>
        private IPluginSource PluginSource => _pluginSourceField ??= CreatePluginSource();

        private IPluginSource CreatePluginSource()
        {
            // When the local service is available, plugin packages are downloaded through it;
            // otherwise plugins are read from the local folder.
            if (MainViewModel.LocalServiceOrNull != null)
            {
                // The downloader gets a lambda that reads LocalServiceOrNull again on each use,
                // rather than the instance seen here. The null-forgiving operator assumes the
                // service is still available when a download runs.
                return new ServerPluginSource(new LocalServicePluginFileDownloader(() => MainViewModel.LocalServiceOrNull!), _pluginSourceOptions, App.Logger);
            }
            return new LocalFolderPluginSource(_pluginSourceOptions);
        }

        /// <summary>
        /// Refreshes the shared plugin cache for the supplied products.
        /// </summary>
        public Task UpdateCachedPluginsAsync(List<ProductInfoDTO> products, CancellationToken cancellationToken = default)
        {
            // Reading PluginSource here can create the source, so the first cache refresh decides
            // between the server and folder sources.
            return PluginCacheUpdater.UpdateAsync(products, PluginSource, _pluginSourceOptions.ClientPluginsRoot, App.Logger, cancellationToken);
        }

        /// <summary>
        /// Resolves the concrete <see cref="ComponentItem"/> for a product row. Most products
        /// resolve to the default <see cref="ComponentItem"/>; products with
        /// <see cref="ProductInfoDTO.InstallExperience"/>
        /// equal to <see cref="ProductInstallExperience.Plugin"/> AND a non-null
        /// <see cref="ProductInfoDTO.WizardPlugin"/> resolve to a
        /// <see cref="PluginWizardComponentItem"/>, which enables the plugin's install/update
        /// wizard affordance in New/Update rows. <see cref="ProductInstallExperience.Plugin"/>
        /// without a descriptor silently resolves to the standard experience with
        /// a warning so the row never shows a dead wizard affordance.
        /// </summary>
        /// <param name="product">Product metadata from the Management Server.</param>
        /// <param name="componentType">Pre-resolved component classification for the row.</param>
        /// <param name="pluginSource">Shared plugin source used by downloaders inside the item.</param>
        /// <param name="logger">Logger for the client app.</param>
        internal static ComponentItem ResolveComponentItem(
            ProductInfoDTO product,
            ProductComponentType componentType,
            IPluginSource pluginSource,
            ILogger logger)
        {
            // Patch rows never inherit a plugin experience.
            if (product.IsPatch)
            {
                // This check runs first, so a patch never reaches the wizard test below and never
                // logs the missing-descriptor warning, whatever its InstallExperience is.
                return new PatchComponentItem(componentType);
            }

            if (product is
                {
                    IsPatch: false,
                    InstallExperience: ProductInstallExperience.Plugin,
                    WizardPlugin: null,
                })
            {
                // This only logs. The product still falls through to the plain ComponentItem
                // below. For example, InstallExperience Plugin with WizardPlugin null gives one
                // warning and a standard row.
                logger.LogWarning(
                    "Product '{productName}' declares the Plugin install experience but has no wizard plugin descriptor; resolving to the standard install experience.",
                    product.Name);
            }

            // A wizard item needs both conditions at once. Any other experience, or Plugin without
            // a descriptor, gives the default ComponentItem.
            return product is
            {
                IsPatch: false,
                InstallExperience: ProductInstallExperience.Plugin,
                WizardPlugin: not null,
            }
                ? new PluginWizardComponentItem(componentType, product.WizardPlugin!, pluginSource)
                : new ComponentItem(componentType);
        }

        /// <summary>
        /// A public field rather than a property. InitializeTabItems replaces the whole collection,
        /// and no change notification is raised when that happens.
        /// </summary>
        public ObservableCollection<VideoOSTabControlPrimaryItem> ComponentStatusTabItems = [];

        /// <summary>
        /// Leaves every child view model null and builds no tab items. SelectedComponentStatusTab
        /// then returns null and SelectedTabIndex returns 0.
        /// </summary>
        public ComponentsViewModel()
        {
            _mainVM = null;
            _availableUpdatesVM = null;
            _upToDateComponentsVM = null;
            _newComponentsVM = null;
        }

        /// <summary>
        /// The children receive this instance as their parent, and only AvailableUpdatesViewModel
        /// also gets the main view model. The tabs are built last, after the children exist.
        /// </summary>
        public ComponentsViewModel(MainViewModel mainViewModel)
        {
            _mainVM = mainViewModel;
            _availableUpdatesVM = new AvailableUpdatesViewModel(this, _mainVM);
            _upToDateComponentsVM = new UpToDateComponentsViewModel(this);
            _newComponentsVM = new NewComponentsViewModel(this);

            InitializeTabItems();
        }

        public VideoOSTabControlPrimaryItem SelectedComponentStatusTab
        {
            // The null-forgiving operator only silences the compiler. The getter returns null
            // until InitializeTabItems runs, and SelectedTabIndex checks for that.
            get => _selectedComponentStatusTab!;
            set
            {
                // Assigning the already selected item raises nothing. A real change also notifies
                // SelectedTabIndex, because that value is derived from the selection.
                if (value != SelectedComponentStatusTab)
                {
                    _selectedComponentStatusTab = value;
                    NotifyPropertyChanged(nameof(SelectedComponentStatusTab));
                    NotifyPropertyChanged(nameof(SelectedTabIndex));
                }
            }
        }
        public MainViewModel? MainViewModel => _mainVM;

        public AvailableUpdatesViewModel? AvailableUpdatesViewModel => _availableUpdatesVM;
        public UpToDateComponentsViewModel? UpToDateComponentsViewModel => _upToDateComponentsVM;
        public NewComponentsViewModel? NewComponentsViewModel => _newComponentsVM;

        public int SelectedTabIndex
        {
            get
            {
                if (SelectedComponentStatusTab == null)
                {
                    // With no tab selected, 0 is reported. A selected item that is not in the
                    // current collection gives IndexOf's -1.
                    return 0;
                }
                return ComponentStatusTabItems.IndexOf(SelectedComponentStatusTab);
            }
        }

        /// <summary>
        /// Written only by UpdateProducts, on the UI thread. It is true when at least one received
        /// product has UpdatesAvailable status.
        /// </summary>
        public bool HasUpdates
        {
            get => _hasUpdates;
            set
            {
                if (_hasUpdates != value)
                {
                    _hasUpdates = value;
                    NotifyPropertyChanged(nameof(HasUpdates));
                }
            }
        }

        /// <summary>
        /// Starts as true. InstallNewComponentsCommand sets it to false when the user enters the
        /// New Components panel.
        /// </summary>
        public bool ShowComponentUpdates
        {
            get => _showComponentUpdates;
            set
            {
                if (_showComponentUpdates != value)
                {
                    _showComponentUpdates = value;
                    NotifyPropertyChanged(nameof(ShowComponentUpdates));
                }
            }
        }

        /// <summary>
        /// Built on first read and cached in the field below, and its parameter is ignored. It
        /// reads NewComponentsViewModel without a null check, so it needs the main-view-model
        /// constructor.
        /// </summary>
        public RelayCommand<object> InstallNewComponentsCommand => _installNewComponentsCommand ??= new RelayCommand<object>(_ =>
        {
            // When navigating to the New Components panel, clear any selection from
            // previous install operation. This ensures the user starts with a "clean state"
            // every time they navigate to the New Components panel.
            foreach (var componentItem in NewComponentsViewModel.NewComponents)
            {
                // Each row drops its host checkboxes, so hosts picked for an earlier install are
                // not reused silently.
                componentItem.ClearHostSelection();
            }
            // Both selection properties are reset. Clearing only one would leave the other
            // pointing at a row from the previous visit.
            _newComponentsVM!.SelectedComponentItem = null;
            _newComponentsVM.RadioSelectedComponent = null;
            // Always start at the version step whenever the user enters the
            // New Components panel — no host step should ever appear on entry.
            _newComponentsVM.IsOnHostsStep = false;
            ShowComponentUpdates = false;
        });

        private RelayCommand<object>? _installNewComponentsCommand;

        // The InstallProcessViewModel of the install currently in progress, if any.
        private static InstallProcessViewModel? _activeInstallProcessVm;

        /// <summary>
        /// Clears the static field only when it still refers to this dialog's view model. A dialog
        /// that closes late therefore cannot drop the tracking of a newer dialog opened meanwhile.
        /// </summary>
        internal static void ClearActiveInstallProcessVm(InstallProcessViewModel vm)
        {
            if (ReferenceEquals(_activeInstallProcessVm, vm))
            {
                _activeInstallProcessVm = null;
            }
        }
        private VideoOSTabControlPrimaryItem? _selectedComponentStatusTab;
        private bool _hasUpdates;
        private bool _showComponentUpdates = true;

        /// <summary>
        /// Two tabs in fixed order: UpdatesAvailable at index 0 and UpToDate at index 1. The
        /// captions come from the enum descriptions, and the first tab is selected through the
        /// property setter, so the change notifications fire.
        /// </summary>
        private void InitializeTabItems()
        {
            ComponentStatusTabItems =
            [
                new()
                {
                    Text = EnumHelper.GetDescription(ComponentStatus.UpdatesAvailable)
                },
                new()
                {
                    Text = EnumHelper.GetDescription(ComponentStatus.UpToDate)
                }
            ];

            SelectedComponentStatusTab = ComponentStatusTabItems[0];
        }

        /// <summary>
        /// Each += adds another handler, so calling this twice without UnsubscribeFromSignalREvents
        /// makes each message handled twice. It must be paired with the unsubscribe method and
        /// needs _mainVM to be set.
        /// </summary>
        internal void SubscribeToSignalREvents()
        {
            _mainVM!.SignalRHubMessenger.DeleteHostsMessageEvent += SitesHub_OnDeleteHostsMessage;
            _mainVM.SignalRHubMessenger.DownloadPackageMessageEvent += PackagesHub_OnDownloadPackageMessage;
            _mainVM.SignalRHubMessenger.DeletePackageMessageEvent += PackagesHub_OnDeletePackageMessage;
            _mainVM.SignalRHubMessenger.UpdateProductsMessageEvent += ProductsHub_OnUpdateProductsMessage;
        }

        /// <summary>
        /// Removes exactly the four handlers added by SubscribeToSignalREvents. Removing a handler
        /// that is not attached has no effect.
        /// </summary>
        internal void UnsubscribeFromSignalREvents()
        {
            _mainVM!.SignalRHubMessenger.DeleteHostsMessageEvent -= SitesHub_OnDeleteHostsMessage;
            _mainVM.SignalRHubMessenger.DownloadPackageMessageEvent -= PackagesHub_OnDownloadPackageMessage;
            _mainVM.SignalRHubMessenger.DeletePackageMessageEvent -= PackagesHub_OnDeletePackageMessage;
            _mainVM.SignalRHubMessenger.UpdateProductsMessageEvent -= ProductsHub_OnUpdateProductsMessage;
        }

        private void ProductsHub_OnUpdateProductsMessage(object sender, List<ProductInfoDTO> products)
        {
            // The products message is forwarded to UpdateProducts, which moves the row changes
            // onto the UI thread itself.
            UpdateProducts(products);
        }

        /// <summary>
        /// A null or empty list returns before anything changes, so an empty message leaves the
        /// current rows and HasUpdates as they are. Items are built on the calling thread, and only
        /// the child updates run through the dispatcher.
        /// </summary>
        internal void UpdateProducts(List<ProductInfoDTO> products)
        {
            if (products == null || products.Count == 0)
            {
                return;
            }

            App.Logger.LogDebug("=== Received product updates for {productCount} products. ===", products.Count);
            foreach (var product in products)
            {
                App.Logger.LogDebug(
                    "Received product update for '{productName}', state: {state}, status: {status}, installed version: {installedVersion}, latest version: {latestVersion}, hosts: {hosts}.",
                    product.Name, product.State, product.Status, product.InstalledVersion, product.LatestVersion, string.Join(", ", product.Hosts.Select(h => h.Name)));
            }

            // Find selected components before updating the lists
            var upToDateSelectedComponent = UpToDateComponentsViewModel!.SelectedComponent;
            // Each child's selection is read before the lists are replaced, so it can be restored
            // afterwards.
            var availableUpdatesSelectedComponent = AvailableUpdatesViewModel!.SelectedComponent;
            var newComponentsSelectedComponent = NewComponentsViewModel!.SelectedComponent;

            // Every product becomes exactly one item, and the same list is handed to all three
            // child view models.
            var items = new List<ComponentItem>();
            foreach (var product in products)
            {
                // Names that match no known component and no OEM Smart Client name give
                // NotSpecified.
                var componentType = GetComponentTypeFromName(product.Name);
                // The first product processed may create the shared plugin source through the lazy
                // property.
                var componentItem = ResolveComponentItem(product, componentType, PluginSource, App.Logger);
                componentItem.ComponentName = product.Name;
                componentItem.CurrentVersion = product.InstalledVersion;
                componentItem.LatestVersion = product.LatestVersion;
                componentItem.Status = product.Status;
                componentItem.CanUninstall = product.CanUninstall;
                componentItem.IsLatestVersionOnline = product.IsLatestVersionOnline;
                componentItem.State = product.State;
                componentItem.SystemRequirements = product.SystemRequirements;
                componentItem.RequiresManagementServer = product.RequiresManagementServer;
                componentItem.Category = product.Category;

                // Each host DTO is copied into a new HostItem. IsSelected is not set here, so no
                // host starts out selected by this method.
                foreach (var host in product.Hosts)
                {
                    HostItem hostItem = new()
                    {
                        Id = host.Id,
                        HostName = host.Name,
                        Address = host.IpAddress,
                        Status = host.Status
                    };
                    componentItem.AddHost(hostItem);
                }

                items.Add(componentItem);
            }

            // Computed before the dispatcher call. For example, statuses [UpToDate,
            // UpdatesAvailable] give true, and [UpToDate, UpToDate] give false.
            var hasUpdates = items.Any(p => p.Status == ComponentStatus.UpdatesAvailable);

            // Invoke blocks the calling thread until the UI thread has run the delegate. The child
            // collections are changed there because they are bound to the view.
            Application.Current.Dispatcher.Invoke(() =>
            {
                UpToDateComponentsViewModel!.UpdateComponents(items);

                // Try to keep the selection from before the update
                var componentToSelect = UpToDateComponentsViewModel.GetComponentToSelect(upToDateSelectedComponent);
                // The up-to-date list maps its old selection onto an item from the new list
                // through GetComponentToSelect. The other two lists pass their old selection to
                // SelectComponent directly.
                UpToDateComponentsViewModel.SelectComponent(componentToSelect);

                AvailableUpdatesViewModel!.UpdateComponents(items);
                AvailableUpdatesViewModel.SelectComponent(availableUpdatesSelectedComponent);

                // Update new components and re-apply selection
                NewComponentsViewModel!.UpdateComponents(items);
                NewComponentsViewModel.SelectComponent(newComponentsSelectedComponent);

                // Set after all three lists are refreshed, so anything reacting to HasUpdates sees
                // the new rows.
                HasUpdates = hasUpdates;
            });
        }

        private void SitesHub_OnDeleteHostsMessage(object sender, string[] hostIds)
        {
            RemoveDeletedHosts(hostIds);
        }

        private void RemoveDeletedHosts(string[] hostIds)
        {
            // Removes the given host ids from all three lists on the UI thread, and blocks the
            // caller until that is done.
            Application.Current.Dispatcher.Invoke(() =>
            {
                UpToDateComponentsViewModel.RemoveDeletedHosts(hostIds);
                AvailableUpdatesViewModel.RemoveDeletedHosts(hostIds);
                NewComponentsViewModel.RemoveDeletedHosts(hostIds);
            });
        }

        /// <summary>
        /// An async void event handler: the messenger cannot await it or see its exceptions.
        /// Messages whose state is not Done are ignored, so only finished downloads start installs.
        /// </summary>
        private async void PackagesHub_OnDownloadPackageMessage(object? sender, TaskProperties e)
        {
            if (e.State != TaskState.Done)
            {
                return;
            }

            // Find all components waiting for this package (multiple hosts may share the same package)
            var matchingComponents = _pendingDownloadComponentsToInstall
                .Where(c => c.PackageFileName == e.PackageFileName)
                .ToList();

            // A Done message for a file with no pending entry is logged as an error and dropped.
            // This includes a repeated message for a file already handled. Entries match by file
            // name only, so every component waiting on the same file is installed together.
            if (matchingComponents.Count == 0)
            {
                App.Logger.LogError("No pending component to install found for package '{packageName}'.", e.PackageFileName);
                return;
            }

            // Remove all matching components from the pending list
            foreach (var component in matchingComponents)
            {
                // Entries are removed before the install request is sent, so a second Done message
                // for the same file finds nothing.
                _pendingDownloadComponentsToInstall.Remove(component);
            }

            // Produces one request per host per pending component. For example, two components
            // sharing one file, with hosts A and B and with host C, give three requests.
            var bulkRequests = matchingComponents
                .SelectMany(pc => pc.HostItems.Select(host => new BulkInstallRequest
                {
                    HostName = host.HostName,
                    ComponentName = pc.ComponentName,
                    Version = pc.Version,
                    Arguments = pc.InstallArguments,
                    ShareUsageData = pc.ShareUsageData,
                }))
                .ToList();

            // Pending entries with no hosts give no requests. The method then returns without
            // touching the dialog or subscribing.
            if (bulkRequests.Count <= 0)
            {
                return;
            }
            App.Logger.LogDebug("Bulk installing downloaded package '{packageName}' for components: {components} on hosts: {hosts}.",
                e.PackageFileName,
                string.Join(", ", bulkRequests.Select(r => r.ComponentName).Distinct()),
                string.Join(", ", bulkRequests.Select(r => r.HostName).Distinct()));

            // Item1 carries the task result and Item2 is the success flag. A failed creation is
            // only logged, and the dialog transition below still runs.
            var bulkResult = await MainViewModel.LocalService.CreateNewTaskInstallBulk(bulkRequests);
            if (!bulkResult.Item2)
            {
                App.Logger.LogError("Bulk install task creation after download failed: {error}", bulkResult.Item1?.Errors);
            }

            // When this install was launched from an InstallProcessDialog, flip it to
            // Installing state.
            _activeInstallProcessVm?.TransitionToInstalling();

            // Subscribe to the install task's own operation id so progress events for the
            // install reach the dialog.
            var installOperationId = bulkResult.Item1?.OperationId;
            // Without an operation id, neither the dialog nor a direct subscription is connected
            // to install progress.
            if (!string.IsNullOrEmpty(installOperationId))
            {
                if (_activeInstallProcessVm != null)
                {
                    // The tracked dialog takes over the subscription through its own
                    // SetOperationId. Otherwise the messenger is subscribed directly, and that
                    // task is discarded without being awaited.
                    _activeInstallProcessVm.SetOperationId(installOperationId);
                }
                else
                {
                    // No dialog for this install — still subscribe to the operation.
                    _ = _mainVM!.SignalRHubMessenger.SubscribeToOperationAsync(installOperationId);
                }
            }
        }

        private void PackagesHub_OnDeletePackageMessage(object? sender, TaskProperties e)
        {
            // The package file name is assumed to be non-null, and the removal runs on the UI
            // thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                NewComponentsViewModel.RemoveDeletedPackage(e.PackageFileName!, e.ComponentType);
            });
        }

        /// <summary>
        /// Installs or updates the latest version of a single component on its selected hosts.
        /// </summary>
        public static Task<bool> InstallUpdatesWithPrerequisitesAsync(ComponentItem component)
        {
            // A null single component returns false without logging, unlike a null sequence in the
            // overload below.
            if (component == null)
            {
                return Task.FromResult(false);
            }
            // Wraps the item in a one-element array so the single and multi-component paths share
            // one implementation.
            return InstallUpdatesWithPrerequisitesAsync(new[] { component });
        }

        /// <summary>
        /// For each component, it takes the selected hosts, decides eligibility and install
        /// arguments, then either starts a package download or adds direct bulk requests. All
        /// direct requests are sent together after the loop. It returns whether an install was
        /// started.
        /// </summary>
        public static async Task<bool> InstallUpdatesWithPrerequisitesAsync(IEnumerable<ComponentItem> components)
        {
            if (components == null)
            {
                App.Logger.LogDebug("No components provided for update.");
                return false;
            }

            // Null entries are dropped. A sequence of only nulls returns false without logging.
            var componentsToUpdate = components.Where(c => c != null).ToList();
            if (componentsToUpdate.Count == 0)
            {
                return false;
            }

            // Track if at least one install was started (so the UI can navigate away if needed)
            bool anyInstallStarted = false;
            List<BulkInstallRequest> allBulkRequests = new();
            // Clear cached confirmations so a fresh answer is required for each new install attempt.
            _canInstallComponents.Clear();
            // List of server packages - will be fetched at most once per InstallUpdatesAsync call.
            List<PackagePropertiesDTO>? serverPackages = null;
            // A component that fails a check is skipped with continue. The rest of the batch still
            // goes ahead.
            foreach (var component in componentsToUpdate)
            {
                // Capture hosts at the time the user confirms update or install (before dialog closes)
                var selectedHosts = component.HostItems.Where(h => h.IsSelected).ToList();
                // A component with no checked hosts is skipped and nothing is cached for it.
                if (selectedHosts.Count == 0)
                {
                    App.Logger.LogError("No hosts selected for update for component '{component}'.", component.ComponentName);
                    continue;
                }

                CanInstallArguments canInstallArgs;
                // Keyed by ComponentName. Because the cache is cleared at the start of every call,
                // a hit happens only when the same name appears more than once in one batch.
                if (_canInstallComponents.TryGetValue(component.ComponentName, out var cachedArgs))
                {
                    canInstallArgs = cachedArgs;
                }
                else
                {
                    // Components that are not yet installed and provide a wizard call
                    // JsonComponentItem.CanInstallWizardAsync, which decides eligibility.
                    if (component is JsonComponentItem jsonItem && component.State == ProductState.NewProduct)
                    {
                        // Only a JsonComponentItem that is not yet installed goes through its
                        // wizard check. The check can also unselect hosts it finds ineligible.
                        canInstallArgs = await jsonItem.CanInstallWizardAsync(MainViewModel.LocalService);
                        // A refused component is not cached, so another item with the same name in
                        // this batch is asked again.
                        if (!canInstallArgs.CanInstall)
                        {
                            // Component can't be installed on any of the selected hosts or an error occurred, skip to next
                            continue;
                        }
                        // Re-read selection in case CanInstall removed ineligible hosts
                        selectedHosts = component.HostItems.Where(h => h.IsSelected).ToList();
                        if (selectedHosts.Count == 0)
                        {
                            App.Logger.LogError("No eligible hosts remaining after system requirements check for component '{component}'.", component.ComponentName);
                            continue;
                        }
                        // Cached only after the check passed and at least one host is still
                        // selected.
                        _canInstallComponents.Add(component.ComponentName, canInstallArgs);
                    }
                    else
                    {
                        // Other components proceed without the CanInstall call — empty install args, no usage data.
                        canInstallArgs = new CanInstallArguments(canInstall: true, installArguments: string.Empty, shareUsageData: false);
                    }
                }

                // Online latest versions need a download first, and their install is finished by
                // the download-done handler. Other components are installed from what is already
                // available.
                if (component.IsLatestVersionOnline)
                {
                    // Fetched only for the first online component in the call. Later online
                    // components reuse the same list.
                    serverPackages ??= await MainViewModel.LocalService.GetLatestPackages();
                    // The package must match both the component name and the exact latest version.
                    // A name match with a different version does not count.
                    var package = serverPackages.FirstOrDefault(p => p.ComponentName == component.ComponentName && p.Version == component.LatestVersion);
                    if (package == null)
                    {
                        App.Logger.LogError("No package found on server for installing component '{name}', '{version}'.", component.ComponentName, component.LatestVersion);
                    }
                    else
                    {
                        // Download the package one time for every selected host, that will then be installed on each host in "bulk" when receiving the downloaded package.
                        var selectedHostNames = selectedHosts.Select(h => h.HostName).ToList();
                        var downloadTask =
                            await MainViewModel.LocalService.CreateNewTaskDownloadWithStatusUpdates(
                                package.FileName, selectedHostNames);
                        // On failure, nothing is parked and the component is not counted as
                        // started.
                        if (downloadTask.Item2)
                        {
                            // Clearing the flag on the item means a later call with the same item
                            // takes the direct bulk path instead of downloading again.
                            component.IsLatestVersionOnline = false;

                            // Store pending components for when download completes.
                            _pendingDownloadComponentsToInstall.Add(new PendingComponentToInstall
                            {
                                PackageFileName = package.FileName,
                                ComponentName = component.ComponentName,
                                Version = component.LatestVersion?.ToString() ?? string.Empty,
                                HostItems = selectedHosts,
                                InstallArguments = canInstallArgs.InstallArguments,
                                ShareUsageData = canInstallArgs.ShareUsageData,
                            });
                            // The pending entry keeps the hosts and arguments chosen now, because
                            // the HostItem selection may change before the download finishes.
                            anyInstallStarted = true;

                            // Only new products that opt into the dialog get one here. That dialog
                            // is recorded as the active one, so the download-done handler can move
                            // it to Installing and give it the operation id.
                            if (component is { State: ProductState.NewProduct, ShowsInstallProcessDialog: true })
                            {
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    ShowInstallProcessDialogForDownload(
                                        component.ComponentName,
                                        selectedHosts,
                                        package.FileName);
                                });
                            }
                        }
                        else
                        {
                            App.Logger.LogError("Failed to create new download task request for online component latest version '{name}', '{version}'.", component.ComponentName, component.LatestVersion);
                        }
                    }
                }
                else
                {
                    // One request per selected host. The version is an empty string when
                    // LatestVersion is null.
                    allBulkRequests.AddRange(selectedHosts.Select(host => new BulkInstallRequest
                    {
                        HostName = host.HostName,
                        ComponentName = component.ComponentName,
                        Version = component.LatestVersion?.ToString() ?? string.Empty,
                        Arguments = canInstallArgs.InstallArguments,
                        ShareUsageData = canInstallArgs.ShareUsageData,
                    }));
                }
            }

            // All direct requests in the batch go out in one call, so one operation id covers them
            // all.
            if (allBulkRequests.Count > 0)
            {
                App.Logger.LogDebug("Bulk installing updates for components: {components} on hosts: {hosts}.",
                    string.Join(", ", allBulkRequests.Select(r => r.ComponentName).Distinct()),
                    string.Join(", ", allBulkRequests.Select(r => r.HostName).Distinct()));
                var result = await MainViewModel.LocalService.CreateNewTaskInstallBulk(allBulkRequests);
                if (!result.Item2)
                {
                    App.Logger.LogError("Bulk install task creation failed: {error}", result.Item1?.Errors);
                }

                // This replaces any earlier true set by a started download. If direct requests
                // exist, the method's result is the success of this bulk call alone.
                anyInstallStarted = result.Item2;
                var serverMessages = result.Item1?.Errors;

                // Show the install progress dialog whenever at least one component in the batch opted in.
                if (components.Any(c => c is { State: ProductState.NewProduct, ShowsInstallProcessDialog: true }))
                {
                    // The check runs over the whole input, not only over components that produced
                    // direct requests. The dialog also opens when the bulk call failed, and then
                    // it shows the server errors. It is not recorded as the active dialog.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        var operationId = result.Item1?.OperationId;
                        ShowInstallProcessDialog(allBulkRequests, serverMessages, operationId);
                    });
                }
            }

            return anyInstallStarted;
        }

        /// <summary>
        /// Builds one host group per selected host, each listing only this component. The package
        /// file name is passed so the dialog can follow the download before the install starts.
        /// </summary>
        private static void ShowInstallProcessDialogForDownload(string componentName, List<HostItem> selectedHosts, string packageFileName)
        {
            var hostGroups = selectedHosts
                .Select(h => new HostInstallStatusItem
                {
                    HostName = h.HostName,
                    Components = new ObservableCollection<ComponentInstallStatusItem> {
                        new() { ComponentName = componentName }
                    }
                })
                .ToList();

            var vm = ShowInstallProcessDialogCore(componentName, hostGroups, packageFileName);
            if (vm != null)
            {
                // Set only when a dialog was really opened. A dialog that was already tracked is
                // replaced without being cleared.
                _activeInstallProcessVm = vm;
            }
        }

        private static void ShowInstallProcessDialog(
            List<BulkInstallRequest> bulkRequests,
            List<string> serverErrors,
            string? operationId = null)
        {
            // Group the bulk requests into one host group per host, listing every
            // component the user asked to install on it.
            var hostGroups = bulkRequests
                .GroupBy(r => r.HostName, StringComparer.OrdinalIgnoreCase)
                .Select(g => new HostInstallStatusItem
                {
                    HostName = g.Key,
                    Components = new ObservableCollection<ComponentInstallStatusItem>(
                        g.Select(r => new ComponentInstallStatusItem { ComponentName = r.ComponentName }))
                })
                .ToList();

            // The dialog headline is the first request's component name. For example, [A on h1, B
            // on h2] gives "A", and an empty list gives an empty string.
            var headlinedComponent = bulkRequests.Select(r => r.ComponentName).FirstOrDefault() ?? string.Empty;
            var vm = ShowInstallProcessDialogCore(headlinedComponent, hostGroups);
            if (vm != null && serverErrors is { Count: > 0 })
            {
                // The dialog flags the hosts whose requests got server errors. If no dialog was
                // created, the errors stay only in the log.
                vm.MarkHostsWithServerErrors(bulkRequests, serverErrors);
            }
            // Wire the server's OperationId so broadcast events can be filtered to exactly
            // this operation.
            if (vm != null && !string.IsNullOrEmpty(operationId))
            {
                // Without an operation id, the dialog gets no id to filter events by.
                vm.SetOperationId(operationId);
            }
        }

        /// <summary>
        /// Creates an <see cref="InstallProcessViewModel"/> with the supplied host groups
        /// and opens the install-progress dialog bound to it. Returns <c>null</c> when the
        /// VM cannot be constructed — callers should treat that as "no dialog to track".
        /// </summary>
        private static InstallProcessViewModel? ShowInstallProcessDialogCore(
            string productName,
            List<HostInstallStatusItem> hostGroups,
            string? downloadPackageFileName = null)
        {
            // The method is static, so it finds the main view model through the main window's
            // DataContext, not through an instance field. It returns null when there is no main
            // window or the DataContext is some other type.
            if (Application.Current.MainWindow?.DataContext is not MainViewModel mainViewModel)
            {
                return null;
            }

            var signalRHubMessenger = mainViewModel.SignalRHubMessenger;
            if (signalRHubMessenger == null)
            {
                // With no messenger, the dialog could not follow progress events, so nothing is
                // opened.
                return null;
            }

            var viewModel = new InstallProcessViewModel(
                productName,
                hostGroups,
                signalRHubMessenger,
                downloadPackageFileName);

            // Show is non-modal, so this returns while the dialog stays open. The main window is
            // passed to the dialog's constructor.
            var dialog = new InstallProcessDialog(Application.Current.MainWindow);
            dialog.DataContext = viewModel;
            dialog.Show();
            return viewModel;
        }

        // Store pending components that are waiting for download to complete before install
        private static readonly List<PendingComponentToInstall> _pendingDownloadComponentsToInstall = new();

        // Cache the decided install arguments for the components to install or update, to avoid calling CanInstall multiple times for the same component.
        private static readonly Dictionary<string, CanInstallArguments> _canInstallComponents = new();

        /// <summary>
        /// Keeps the install decision made before a download, so the download-done handler can
        /// build the same requests later.
        /// </summary>
        public class PendingComponentToInstall
        {
            public bool ShareUsageData { get; set; }
            public string PackageFileName { get; set; } = string.Empty;
            public string ComponentName { get; set; } = string.Empty;
            public string Version { get; set; } = string.Empty;
            /// <summary>
            /// Holds the HostItem objects selected at confirmation, in a separate list. Later
            /// selection changes leave the list as it is, but they do change the objects in it.
            /// </summary>
            public List<HostItem> HostItems { get; set; } = new List<HostItem>();
            public string InstallArguments { get; set; } = string.Empty;
        }

        internal void ClearView()
        {
            // The tables and selections of all three children are cleared. This needs the
            // constructor that creates them.
            this.AvailableUpdatesViewModel!.ClearTableItems();
            this.AvailableUpdatesViewModel.ClearSelection();
            this.NewComponentsViewModel!.ClearTableItems();
            this.NewComponentsViewModel.ClearSelection();
            this.UpToDateComponentsViewModel!.ClearTableItems();
            this.UpToDateComponentsViewModel.ClearSelection();
        }

        /// <summary>
        /// Every exception is caught and logged, and nothing is returned. Callers cannot tell
        /// whether any uninstall task was created.
        /// </summary>
        internal static async Task UninstallComponentBulk(ComponentItem component)
        {
            try
            {
                // Capture hosts at the time the user confirms uninstall (before dialog closes)
                // Filter to only selected/checked hosts
                var hosts = component.HostItems.Where(h => h.IsSelected).ToList();
                // ToList never returns null, so only the empty case can occur. In that case no
                // request is sent.
                if (hosts == null || hosts.Count == 0)
                {
                    App.Logger.LogError("No hosts selected for uninstall package from.");
                    return;
                }
                // One uninstall task per selected host.
                var bulkRequests = hosts.Select(host => new Dictionary<string, string>
                {
                    ["hostname"] = host.HostName,
                    ["component"] = component.ComponentName
                }).ToList();
                // Each request is a dictionary with the keys hostname and component, one per
                // selected host. A failed creation is only logged.
                var bulkResult = await MainViewModel.LocalService.CreateNewTaskUninstallBulk(bulkRequests);
                if (!bulkResult.Item2)
                {
                    App.Logger.LogError("Bulk uninstall failed. No tasks created.");
                }
            }
            catch (Exception exception)
            {
                App.Logger.LogError("Failed to uninstall components. Error: {error}", exception);
            }
        }

        /// <summary>
        /// Matches the name exactly and case-sensitively. For example, "Smart Client" gives
        /// SmartClientX64, while "smart client" gives NotSpecified unless it equals the OEM Smart
        /// Client name.
        /// </summary>
        internal static ProductComponentType GetComponentTypeFromName(string componentName)
        {
            var componentType = componentName switch
            {
                "Mobile Server" => ProductComponentType.MobileServer,
                "Smart Client" => ProductComponentType.SmartClientX64,
                "Management Server" => ProductComponentType.ManagementServer,
                "Management Client" => ProductComponentType.ManagementClient,
                "Event Server" => ProductComponentType.EventServer,
                "Recording Server" => ProductComponentType.RecordingServer,
                "Device Pack" => ProductComponentType.DevicePack,
                "Server Configurator" => ProductComponentType.ServerConfigurator,
                "Data Collector Server" => ProductComponentType.DataCollector,
                "VideoOS Installer" => ProductComponentType.VideoOSInstaller,
                "Failover Recording Server" => ProductComponentType.FailoverRecordingServer,
                "DLNA Server" => ProductComponentType.DlnaServer,
                _ => ProductComponentType.NotSpecified,
            };
            // The OEM comparison below is reached only for names that match none of the fixed
            // ones.
            if (componentType != ProductComponentType.NotSpecified)
            {
                return componentType;
            }
            // Check if the component name matches the OEM Smart Client name
            if (!String.IsNullOrEmpty(OemManager.SmartClientProductName) && String.Equals(componentName, OemManager.SmartClientProductName, StringComparison.Ordinal))
            {
                // A non-empty OEM Smart Client name that equals the given name exactly maps to the
                // same type as the standard Smart Client.
                return ProductComponentType.SmartClientX64;
            }

            return ProductComponentType.NotSpecified;
        }
    }
}
