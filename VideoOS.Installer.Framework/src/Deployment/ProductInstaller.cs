/*
 * Deploys or removes products on a pool thread. Callers queue product IDs with an install location
 * and a target state, and a worker resolves each ID to its product definition and runs the stages
 * in order. An install stops the product's services and processes, extracts its archive, registers
 * services and firewall rules, then starts services and creates shortcuts. A removal stops and
 * deletes those items, then deletes the product's files with retries. Each stage pairs a built-in
 * step with the definition's optional DeployHandler task, and the shared counters feed the
 * progress events until OnDeployFinished reports the result and WaitUntilFinished returns.
 */
using System.Diagnostics;
using VideoOS.Installer.Framework.Interop;
using VideoOS.Installer.Framework.Properties;
using VideoOS.Installer.Framework.Utilities;

namespace VideoOS.Installer.Framework.Deployment
{
    /// <summary>
    /// Callers subscribe to the events, call AddToDeployQueue, then may block on WaitUntilFinished.
    /// Status events are raised directly from the pool thread that runs the deployment, so UI
    /// handlers must marshal themselves.
    /// </summary>
    public class ProductInstaller
    {
        #region Public properties

        /// <summary>
        /// Set by DetectStage from the installer type. The deployment worker is driven by the state
        /// passed to AddToDeployQueue, not by this property.
        /// </summary>
        public InstallState DeploymentState { get; set; }

        /// <summary>
        /// Arguments are the action text, the item count within the current step and its total,
        /// then the run-wide counters. Steps with no per-item count pass 0/0, 0/100 or 100/100.
        /// </summary>
        public event DeploymentProgressHandler OnDeploymentProgress;

        public event DeploymentResultHandler OnDeployFinished;

        public event DeploymentStateChangeHandler OnDeploymentStateChange;

        public event DeploymentProductChangeHandler OnDeploymentProductChange;

        public Dictionary<string, InstallerHandler> Installers { get; set; } = new();

        public bool AutoStartServiceAfterInstall { get; set; } = true;

        #endregion

        #region Private fields

        /// <summary>
        /// Install and removal build the firewall rule name the same way, so the rule added for a
        /// package is found again by that name when the package is removed.
        /// </summary>
        private const string FirewallRuleNamePrefix = "VideoOS Exclude";

        /// <summary>
        /// Sum of archive entries over all selected products, computed when work is queued. It is
        /// the denominator of the run-wide progress.
        /// </summary>
        private int _globalTotalProgress = 0;

        /// <summary>
        /// Advanced once per extracted entry and once per deleted file. The removal loop caps it at
        /// the total; the extraction callback does not.
        /// </summary>
        private int _globalCurrentProgress = 0;

        /// <summary>
        /// Set just before the worker is queued and reset when the worker finishes. The worker
        /// waits on it first, so it passes straight through after this call has set it.
        /// </summary>
        private readonly ManualResetEvent _poolWaiter = new ManualResetEvent(false);

        /// <summary>
        /// Signalled when a run ends, whether it succeeded or failed. WaitUntilFinished consumes it
        /// and resets it.
        /// </summary>
        private readonly ManualResetEvent _deploymentWaiter = new ManualResetEvent(false);

        /// <summary>
        /// Passed to archive extraction, where each report becomes an OnDeploymentProgress event
        /// through ProgressChangedEvent. Progress&lt;T&gt; posts reports to the synchronization
        /// context captured at construction, or to the thread pool if there was none.
        /// </summary>
        private readonly Progress<ZipProgress> _progress;

        /// <summary>
        /// AddToDeployQueue fills it and the worker drains it. It is cleared when a step fails.
        /// </summary>
        private readonly Queue<(string productId, string installLocation, InstallState productRequiredState)> _queue;

        #endregion

        #region Constructor

        public ProductInstaller()
        {
            _queue = new Queue<(string productId, string installLocation, InstallState productRequiredState)>();

            _progress = new Progress<ZipProgress>();
            // Removing before adding keeps exactly one subscription to the handler.
            _progress.ProgressChanged -= ProgressChangedEvent;
            _progress.ProgressChanged += ProgressChangedEvent;
        }

        private void ProgressChangedEvent(object sender, ZipProgress e)
        {
            // Copied to a local so that the null check and the call see the same delegate.
            var handler = OnDeploymentProgress;
            if (handler == null)
            {
                return;
            }

            string action = Resources.Extracting + $" {e.CurrentItem}";
            // The counter is pre-incremented, so the first reported entry of a run shows 1 out of
            // the run total.
            handler.Invoke(action, e.Processed, e.Total, ++_globalCurrentProgress, _globalTotalProgress);
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Sets the state the wizard starts in: removal for the uninstaller, else installation.
        /// </summary>
        public void DetectStage()
        {
            // Only the Uninstaller type maps to removal. Any other installer type starts in
            // install mode.
            DeploymentState = Singleton<Startup>.Instance.InstallerType == InstallerType.Uninstaller ? InstallState.Uninstall : InstallState.Install;
        }
        /// <summary>
        /// Enqueues the product while managing progress counters.
        /// </summary>
        public void AddToDeployQueue(IEnumerable<KeyValuePair<string, string>> componentIdAndLocation, InstallState productRequiredState)
        {
            foreach (var product in componentIdAndLocation)
            {
                _queue.Enqueue((product.Key, product.Value, productRequiredState));
            }

            // The total covers all selected products, not just the items queued here, and uses the
            // archives' entry counts. Removal counts deleted files on the same scale. A package
            // without an archive counts as zero.
            _globalTotalProgress = Singleton<ConfigurationHelper>.Instance.SelectedProducts
                .Sum(pd =>  pd.Packages
                    .Sum(p => p.Archive?.ContentInfo.Count ?? 0));

            // Restarting the counter here gives each call a fresh progress scale.
            _globalCurrentProgress = 0;

            _poolWaiter.Set();
            // This method returns right after queuing the work. Callers learn the outcome from
            // OnDeployFinished or by calling WaitUntilFinished.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                _poolWaiter.WaitOne();
                var success = true;
                try
                {
                    // Items are handled strictly in queue order, one product at a time. A throw
                    // anywhere below jumps straight to the catch.
                    while (_queue.Count > 0)
                    {
                        var childItem = _queue.Dequeue();
                        var productRequiredState = childItem.productRequiredState;
                        // An ID with no matching definition ends the run with this exception, which
                        // is reported as a failed deployment.
                        var productDefinition = ResourceLoader.ProductDefinitions?.FirstOrDefault(pd => pd.ProductId == childItem.productId)
                            ?? throw new InvalidOperationException($"Cannot found product definition by ID=[{childItem.productId}]");

                        // Raised before any stage, so listeners can tell which product the
                        // following messages belong to.
                        OnDeploymentProductChange?.Invoke(productDefinition);

                        switch (productRequiredState)
                        {
                            // The custom BeforeInstall task runs ahead of the default one. For
                            // Install and AfterInstall, the default step runs first (extraction
                            // and services, then service start and shortcuts) and the custom task
                            // follows, so custom code sees the files already on disk.
                            case InstallState.Install:
                            {
                                productDefinition.DeployHandler?.ProcessTask(productDefinition, childItem.installLocation, InstallState.BeforeInstall, OnDeploymentProgress);

                                ProcessRequest(InstallState.BeforeInstall, childItem.installLocation, productDefinition);
                                ProcessRequest(productRequiredState, childItem.installLocation, productDefinition);

                                productDefinition.DeployHandler?.ProcessTask(productDefinition, childItem.installLocation, InstallState.Install, OnDeploymentProgress);

                                ProcessRequest(InstallState.AfterInstall, childItem.installLocation, productDefinition);
                                productDefinition.DeployHandler?.ProcessTask(productDefinition, childItem.installLocation, InstallState.AfterInstall, OnDeploymentProgress);
                            }

                            break;

                            // Each stage runs the default step, then the custom task. The default
                            // BeforeUninstall and AfterUninstall steps do nothing, so the custom
                            // Uninstall and AfterUninstall tasks run after the product's files are
                            // already deleted.
                            case InstallState.Uninstall:
                            {
                                ProcessRequest(InstallState.BeforeUninstall, childItem.installLocation, productDefinition);
                                productDefinition.DeployHandler?.ProcessTask(productDefinition, childItem.installLocation, InstallState.BeforeUninstall, OnDeploymentProgress);

                                ProcessRequest(productRequiredState, childItem.installLocation, productDefinition);
                                productDefinition.DeployHandler?.ProcessTask(productDefinition, childItem.installLocation, InstallState.Uninstall, OnDeploymentProgress);

                                ProcessRequest(InstallState.AfterUninstall, childItem.installLocation, productDefinition);
                                productDefinition.DeployHandler?.ProcessTask(productDefinition, childItem.installLocation, InstallState.AfterUninstall, OnDeploymentProgress);
                            }
                            break;
                        }
                    }

                    // This switch uses the state passed to this call, not the state of the last
                    // dequeued item. It runs only when every queued item succeeded.
                    switch(productRequiredState)
                    {
                        case InstallState.Install:
                        {
                            // Make a backup of the installer to ProgramData for Control Panel orchestration
                            WindowsHelper.CopyInstallerToProgramData();
                            WindowsHelper.CreateControlPanelMainSetupAssets();
                            break;
                        }
                        case InstallState.Uninstall:
                        {
                            WindowsHelper.CleanupControlPanelAssets();
                            break;
                        }

                    }
                }
                catch (Exception ex)
                {
                    // A failed step ends the run: the items left in the queue are dropped and the run is
                    // reported as failed, so WaitUntilFinished still returns.
                    success = false;
                    _queue.Clear();
                    Trace.WriteLine($"[ProductInstaller] Deployment failed: {ex}");
                }
                // Success reports default, which is 0 here; failure reports CommandError.
                OnDeployFinished?.Invoke(success, success ? default : (int)ErrorCodes.CommandError);
                // Set after the result event has been raised, so its handlers have run before a
                // waiter resumes.
                _deploymentWaiter.Set();
                _poolWaiter.Reset();
            });
        }

        #endregion

        /// <summary>
        /// Maps a stage to its built-in step. Upgrade stages, BeforeUninstall and AfterUninstall
        /// have no built-in step, and any unlisted value is ignored as well.
        /// </summary>
        private void ProcessRequest(InstallState requestedState, string installLocation, ProductDefinition productDefinition)
        {
            switch (requestedState)
            {
                case InstallState.BeforeInstall:
                    OnDeploymentStateChange?.Invoke($"{Resources.PreparingSystemFor}: {productDefinition.Name}");
                    DefaultBeforeInstallHandler(productDefinition);
                    break;

                case InstallState.Install:
                    // Reports the service step as 0 of 100 before extraction starts, passing the
                    // run-wide counters unchanged.
                    OnDeploymentProgress?.Invoke(Resources.ConfiguringWindowsServices, 0, 100, _globalCurrentProgress, _globalTotalProgress);
                    DefaultInstallHandler(installLocation, productDefinition);
                    break;

                case InstallState.AfterInstall:
                    DefaultAfterInstallHandler(installLocation, productDefinition);
                    break;

                case InstallState.Uninstall:
                    DefaultUninstallHandler(installLocation, productDefinition);
                    break;

                case InstallState.BeforeUpgrade:
                case InstallState.Upgrade:
                case InstallState.AfterUpgrade:
                case InstallState.BeforeUninstall:
                case InstallState.AfterUninstall:
                    break;
            }
        }

        #region Install handlers

        /// <summary>
        /// Stops and deletes the product's services, or closes its programs and removes their
        /// shortcuts, then drops each package's firewall rule and deletes the files and system
        /// assets. Any failure, such as a file that cannot be deleted, propagates to the worker and
        /// fails the run.
        /// </summary>
        private void DefaultUninstallHandler(string installLocation, ProductDefinition productDefinition)
        {
            // Here we are expecting that when calling the default Uninstall handler, InstallLocation is not provided and we will need to fetch from installed applications list.
            // Not a clean solution, but this is what we can simply do here.
            if (string.IsNullOrEmpty(installLocation))
            {
                // First throws if no installed product has this ID, and a null location throws
                // next, so an unknown location ends the run instead of deleting under an empty
                // path.
                var location = WindowsHelper.GetInstalledProductsDefinitions().First(p => p.ProductId == productDefinition.ProductId).InstallLocation;
                ArgumentNullException.ThrowIfNull(location, "location");
                installLocation = location;
            }

            foreach (var item in productDefinition.Packages)
            {
                if (item.ApplicationType == ApplicationType.WindowsService)
                {
                    OnDeploymentStateChange?.Invoke($"{Resources.StoppingService}: {item.Name}");
                    WindowsHelper.StopWindowsService(item);

                    OnDeploymentStateChange?.Invoke($"{Resources.DeletingService}: {item.Name}");
                    WindowsHelper.RemoveWindowsService(item);
                }
                else
                {
                    OnDeploymentStateChange?.Invoke($"{Resources.ClosingApplication}: {item.Name}");
                    WindowsHelper.StopProcess(item);

                    OnDeploymentStateChange?.Invoke($"{Resources.RemovingShortcut}: {item.Name}");
                    WindowsHelper.RemoveShortcut(item);
                }

                OnDeploymentStateChange?.Invoke(Resources.DeletingFirewallRules + $" {item.Name}");
                // The name is built from the display name exactly as in DefaultInstallHandler, so
                // it matches the rule created there.
                WindowsHelper.RemoveFirewallRule(FirewallRuleNamePrefix + $" {item.DisplayName}");
            }

            OnDeploymentProgress?.Invoke($"{Resources.Removing} {productDefinition.Name}", 0, 0, _globalCurrentProgress, _globalTotalProgress);

            // With a null or empty RootFolder, Combine returns installLocation itself.
            var appDir = Path.Combine(installLocation, productDefinition.RootFolder ?? string.Empty);
            // Without a RootFolder the product's files lie directly in the shared install location,
            // so only the entries of its own archives are deleted there.
            var ownFolder = !string.IsNullOrEmpty(productDefinition.RootFolder);
            if (Directory.Exists(appDir))
            {
                // With its own folder, every file under it is deleted. Otherwise each archive
                // entry is joined to the location and kept only if that file exists, so other
                // products' files in a shared folder stay. Example: entries bin\a.dll and cfg.xml
                // under C:\P give C:\P\bin\a.dll and C:\P\cfg.xml.
                var allFiles = ownFolder
                    ? Directory.GetFiles(appDir, "*", SearchOption.AllDirectories)
                    : productDefinition.Packages.SelectMany(p => p.Archive?.ContentInfo.Keys ?? Enumerable.Empty<string>())
                        .Select(entry => Path.Combine(appDir, entry)).Where(File.Exists).ToArray();
                var progress = 0;

                foreach (var filePath in allFiles)
                {
                    // The run-wide counter advances but never past the total, since the total
                    // counts archive entries while a product folder may hold more files.
                    _globalCurrentProgress = _globalCurrentProgress < _globalTotalProgress ? ++_globalCurrentProgress : _globalCurrentProgress;
                    // The per-product count runs separately: for 3 files the step reports 1/3,
                    // 2/3, then 3/3.
                    OnDeploymentProgress?.Invoke($"{Resources.Removing} {productDefinition.Name}", ++progress, allFiles.Length, _globalCurrentProgress, _globalTotalProgress);

                    // Some service may take longer to release file lock, let's try again with a few seconds delay.
                    DeleteFileWaitingLockingProcess(filePath);
                }

                // Only a product's own folder is deleted as a whole; the shared location is
                // handled below.
                if (ownFolder)
                    Directory.Delete(appDir, true);
            }

            // Clean up empty leftover directory of installLocation, otherwise the client may misinterpret the product as installed.
            if (!Directory.Exists(installLocation))
            {
                // A missing location is only reported, not treated as an error, and the asset
                // removal below still runs.
                OnDeploymentStateChange?.Invoke("Install location directory does not exist: " + installLocation);
            }
            else if (Directory.GetFileSystemEntries(installLocation).Length == 0)
            {
                // Deleted only when nothing at all is left in it, so a location shared with other
                // products survives until the last of them is removed.
                Directory.Delete(installLocation, true);
            }

            OnDeploymentStateChange?.Invoke($"{Resources.RemovingSystemAssetsFor} {productDefinition.Name}");
            WindowsHelper.RemoveControlPanelProductAssets(installLocation, productDefinition);
        }

        private const int MaxAttempts = 3;
        private const int SleepTime = 1000;
        /// <summary>
        /// Tries the delete, and after each failure logs which processes hold the file and sleeps
        /// one second. The loop checks attempts &lt;= MaxAttempts after incrementing, so with
        /// MaxAttempts 3 it tries four times (attempts 1 to 4) and then throws an IOException that
        /// reports 4 attempts.
        /// </summary>
        private static void DeleteFileWaitingLockingProcess(string filePath)
        {
            int attempts = 0;
            bool deleted = false;

            do
            {
                attempts++;

                try
                {
                    File.Delete(filePath);
                    deleted = true;
                    break;
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"[DeleteFile]: Failed to delete file: {filePath} - {ex.Message}");
                }

                // Locking processes are only logged, never stopped. The next try relies on them
                // releasing the file during the sleep.
                var lockingProcesses = FileHelper.WhoIsLocking(filePath);
                if (lockingProcesses.Count != 0)
                {
                    foreach (var p in lockingProcesses)
                        Trace.WriteLine($"[DeleteFile]: File is locked by process: {p.ProcessName} (PID: {p.Id}). Wait a bit and try again.");
                }
                else
                {
                    Trace.WriteLine($"[DeleteFile]: File is not locked by any process at this time, moving to next attempt if possible");
                }

                // The sleep also follows the final failed try, before the loop exits.
                Thread.Sleep(SleepTime);

            } while (attempts <= MaxAttempts);

            if (!deleted)
            {
                throw new IOException($"Failed to delete file: {filePath} after {attempts} attempts.");
            }
        }

        /// <summary>
        /// Stops every service package, and the process of every other package, before files are
        /// extracted over them. Non-service packages of any type, content included, go through
        /// StopProcess.
        /// </summary>
        private void DefaultBeforeInstallHandler(ProductDefinition productDefinition)
        {
            foreach (var item in productDefinition.Packages)
            {
                if (item.ApplicationType == ApplicationType.WindowsService)
                {
                    OnDeploymentStateChange?.Invoke($"{Resources.StoppingService}: {item.Name}");
                    WindowsHelper.StopWindowsService(item);
                }
                else
                {
                    OnDeploymentStateChange?.Invoke($"{Resources.StoppingProgram}: {item.Name}");
                    WindowsHelper.StopProcess(item);
                }
            }
        }

        private void DefaultAfterInstallHandler(string installLocation, ProductDefinition productDefinition)
        {
            foreach (var package in productDefinition.Packages)
            {
                if (package.ApplicationType == ApplicationType.WindowsService)
                {
                    // Credentials are looked up only through the selected product that owns this
                    // package.
                    var prod = Singleton<ConfigurationHelper>.Instance.SelectedProducts.Where(p => p.Packages.Contains(package)).FirstOrDefault();
                    if (prod != null)
                    {
                        var secret = Singleton<ConfigurationHelper>.Instance.GetProductSecrets(prod);
                        if (secret != null)
                        {
                            var srvName = secret.Where(vr => vr.Info == EncryptedOptionInfo.ServiceName).FirstOrDefault();
                            var srvPass = secret.Where(vr => vr.Info == EncryptedOptionInfo.ServicePassword).FirstOrDefault();
                            // The user name is taken as stored in the ServiceName entry, while the
                            // password entry is decrypted. Each is filled only when not already
                            // set, so values that were already set are kept.
                            prod.Username ??= srvName?.EncryptedData;
                            // A secrets list that lacks either entry leaves that value as it is.
                            if (!string.IsNullOrEmpty(srvPass?.EncryptedData))
                                prod.Password ??= EncryptionHelper.Decrypt(srvPass.EncryptedData).AsSecureString();
                            // Raised only when secrets exist, and prod.Username may still be null
                            // here.
                            OnDeploymentStateChange?.Invoke($"{Resources.StartingService}: {package.Name}, {Resources.Account}: {prod.Username}");
                        }
                    }
                    // Starting the service does not depend on whether a product or secrets were
                    // found; only the AutoStartServiceAfterInstall flag controls it.
                    if (AutoStartServiceAfterInstall)
                        WindowsHelper.StartWindowsService(package);
                }
                else if (package.ApplicationType == ApplicationType.Executable)
                {
                    // A shortcut needs a display name. Without one, the package is installed but
                    // gets no shortcut.
                    if (!string.IsNullOrEmpty(package.DisplayName))
                    {
                        OnDeploymentStateChange?.Invoke($"{Resources.CreatingShortcut}: {package.DisplayName}");
                        WindowsHelper.CreateShortcut(installLocation, package, productDefinition);
                    }
                    else
                    {
                        Trace.WriteLine($"[ProductInstaller] Skipping shortcut creation for package {package.Name} as it does not have a display name.");
                    }
                }
            }

            // Create or update Control Panel product assets under ProgramData
            WindowsHelper.CreateOrUpdateControlPanelProductAssets(installLocation, productDefinition);
        }

        /// <summary>
        /// Prepares the target folder, extracts the product archive into it with per-entry
        /// progress, then registers each service package and its firewall rule. Service packages
        /// without a display name and web application pool packages throw, which fails the whole
        /// run.
        /// </summary>
        private void DefaultInstallHandler(string installLocation, ProductDefinition productDefinition)
        {
            OnDeploymentStateChange?.Invoke($"{Resources.Installing} {productDefinition.Name}");

            var productLocation = installLocation;

            // With an empty RootFolder, files go directly into installLocation. The uninstall path
            // then deletes only the product's archive entries there.
            if (!string.IsNullOrEmpty(productDefinition.RootFolder))
            {
                productLocation = Path.Combine(installLocation, productDefinition.RootFolder);
            }

            OnDeploymentStateChange?.Invoke($"{Resources.PreparingDestinationFolder}: {productLocation}");
            if (!Directory.Exists(productLocation))
            {
                // CreateDirectory also creates any missing parent folders, including
                // installLocation itself.
                Directory.CreateDirectory(productLocation);
            }

            var archiveName = productDefinition.ArchiveName;
            // The archive name is required, but if no resource stream is found for that name,
            // extraction is skipped without an error below.
            if (string.IsNullOrEmpty(archiveName))
            {
                throw new InvalidOperationException($@"Product definition [{productDefinition.Name}] does not contain any packages with archive.");
            }

            var archiveStream = ResourceLoader.GetStreamByName(archiveName);

            if (archiveStream != null)
            {
                OnDeploymentStateChange?.Invoke($"{Resources.ExtractingPackage} {archiveName}");
                var archive = new System.IO.Compression.ZipArchive(archiveStream);
                // Each entry reported through _progress raises OnDeploymentProgress via
                // ProgressChangedEvent and advances the run-wide counter.
                archive.ExtractToDirectory(productDefinition, productLocation, _progress);
            }

            foreach (var package in productDefinition.Packages)
            {
                switch (package.ApplicationType)
                {
                    case ApplicationType.WindowsService:
                    {
                        // Report progress while installing the service
                        OnDeploymentProgress?.Invoke(Resources.ConfiguringWindowsServices ?? "", 100, 100, _globalCurrentProgress, _globalTotalProgress);

                        if (string.IsNullOrEmpty(package.DisplayName))
                        {
                            throw new InvalidOperationException($"Package [{package.Name}] does not have a display name. It is required for Windows Service installation.");
                        }

                        // An existing service with the same display name is left as it is, so
                        // installing over it does not fail here, and the firewall rule is still
                        // added.
                        if (ServiceHelper.ServiceExists(package.DisplayName, Environment.MachineName))
                        {
                            Trace.WriteLine($"Service with name '{package.DisplayName}' is already installed.");
                        }
                        else
                            WindowsHelper.InstallWindowsService(productLocation, package);

                        var firewallInfo = productDefinition.SecurityDefinition.FirewallInfo;
                        // Needs both firewall settings on the product and an archive on the
                        // package, because the rule targets the archive's application file inside
                        // productLocation.
                        if (firewallInfo != null && package.Archive != null)
                        {
                            OnDeploymentProgress?.Invoke(Resources.ConfiguringFirewallRules ?? "", 100, 100, _globalCurrentProgress, _globalTotalProgress);
                            WindowsHelper.AddFirewallRule(FirewallRuleNamePrefix + $" {package.DisplayName}",
                                                        productLocation, package.Archive.ApplicationFile, package.Name ?? "",
                                                        firewallInfo.PortDefinition, firewallInfo.NetworkProfile.ToString());
                        }

                        break;
                    }

                    case ApplicationType.WebApplicationPool:
                    {
                        throw new NotSupportedException($"Application type [{package.ApplicationType}] of package [{package.Name}] is not supported.");
                    }

                    // Content and executables need nothing more here; executables get their
                    // shortcut in DefaultAfterInstallHandler.
                    case ApplicationType.Content:
                        break;

                    case ApplicationType.Executable:
                        break;
                }
            }
        }

        /// <summary>
        /// Blocks until the worker signals the end of a run, then resets the event so that the next
        /// run's wait blocks again. If the run has already finished, it returns at once.
        /// </summary>
        public void WaitUntilFinished()
        {
            _deploymentWaiter.WaitOne();
            _deploymentWaiter.Reset();
        }

        #endregion
    }
}
