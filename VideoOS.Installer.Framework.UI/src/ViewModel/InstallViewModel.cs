using System.Collections.Generic;
using System.Linq;

using VideoOS.Installer.Framework.Utilities;
using VideoOS.Installer.Framework.Deployment;
using VideoOS.Installer.Framework.UI.Core;
using VideoOS.Installer.Framework.UI.Properties;
using VideoOS.Installer.Framework.UI.Services;

namespace VideoOS.Installer.Framework.UI.ViewModel
{
    /// <summary>
    /// Progress page for installing and removing. Showing it starts deployment, and the installer's
    /// finish event moves the wizard on.
    /// </summary>
    public class InstallViewModel : BaseViewModel
    {
        private string _totalProgressValueText    = string.Empty;
        private string _progressValueText         = string.Empty;
        private int _progressValue;
        private int _totalProgressValue;
        private string _progressDetails     = string.Empty;
        private string _currentProductName  = string.Empty;
        private string _title               = string.Empty;

        public string GlobalDetails { get; set; } = string.Empty;

        private event DeploymentProgressHandler OnProgressReceived;
        
        public int ProgressValue
        {
            get => _progressValue;
            set
            {
                if (_progressValue != value)
                {
                    _progressValue = value;
                    OnPropertyChanged(nameof(ProgressValue));
                }
            }
        }

        public int TotalProgressValue
        {
            get => _totalProgressValue;
            set
            {
                if (_totalProgressValue != value)
                {
                    _totalProgressValue = value;
                    OnPropertyChanged(nameof(TotalProgressValue));
                }
            }
        }

        public string TotalProgressValueText
        {
            get => _totalProgressValueText;
            set
            {
                if (_totalProgressValueText != value)
                {
                    _totalProgressValueText = value;
                    OnPropertyChanged(nameof(TotalProgressValueText));
                }
            }
        }

        public string ProgressValueText
        {
            get => _progressValueText;
            set
            {
                if (_progressValueText != value)
                {
                    _progressValueText = value;
                    OnPropertyChanged(nameof(ProgressValueText));
                }
            }
        }

        public string ProgressDetails
        {
            get => _progressDetails;
            set
            {
                if (_progressDetails != value)
                {
                    _progressDetails = value;
                    OnPropertyChanged(nameof(ProgressDetails));
                }
            }
        }

        public string CurrentProductName
        {
            get => _currentProductName;
            set
            {
                if (_currentProductName != value)
                {
                    _currentProductName = value;
                    OnPropertyChanged(nameof(CurrentProductName));
                }
            }
        }

        public string Title
        {
            get => _title;
            set
            {
                if (_title != value)
                {
                    _title = value;
                    OnPropertyChanged(nameof(Title));
                }
            }
        }

        public RelayCommand GoToErrorCommand { get; set; }

        public InstallViewModel()
        {
            NavigationState.IsNextButtonVisible = false;
            NavigationState.IsBackButtonVisible = false;

            OnProgressReceived += ProductInstaller_InstallerProgress;
            Singleton<ProductInstaller>.Instance.OnDeploymentProgress -= OnProgressReceived;
            Singleton<ProductInstaller>.Instance.OnDeploymentProgress += OnProgressReceived;
            // The installer is a process-wide singleton, so these handlers keep this view model
            // reachable and fire for every instance created.
            Singleton<ProductInstaller>.Instance.OnDeployFinished += Instance_OnDeployFinished;
            Singleton<ProductInstaller>.Instance.OnDeploymentProductChange += Instance_OnDeploymentProductChange;
        }

        private void Instance_OnDeploymentProductChange(ProductDefinition productDefinition)
        {
            // Counts and sizes are summed over the product's packages, and one without an archive
            // adds no files. For example, 120 and 30 files plus one without give 150.
            CurrentProductName = $"{productDefinition.Name}, {Resources.Files}: {productDefinition.Packages.Sum(p => p.Archive?.ContentInfo.Count)}, {Resources.TotalSize}: {productDefinition.Packages.Sum(p => p.PackageSize)} {Resources.BytesLowCase}";
        }

        /// <summary>
        /// Moves to the page after this one when deployment finishes, or to the error page when it failed.
        /// </summary>
        private void Instance_OnDeployFinished(bool success, int exitCode)
        {
            if (!success)
            {
                GoToErrorCommand?.Execute(null);
                return;
            }
            var navigationService = Singleton<DependencyService>.Instance.GetRequiredService<INavigationService>();
            navigationService.MoveNext();
        }

        /// <summary>
        /// Percentages for the product bar and the overall bar. The bar value is truncated, and the
        /// text keeps two decimals. For example, 1 of 3 gives 33 and "33.33%".
        /// </summary>
        private void ProductInstaller_InstallerProgress(string taskDescription, int currentProgress, int currentTotalProgress, int globalProgress, int globalTotalProgress)
        {
            // A zero total does not throw, since the division is in float; it gives infinity or
            // NaN.
            float progressValue = currentProgress * 100f / currentTotalProgress;
            ProgressValue = (int)progressValue;
            ProgressValueText = $"{progressValue:F2}%";
            ProgressDetails = taskDescription;
           
            float totalProgressValue = globalProgress * 100f / globalTotalProgress;
            TotalProgressValue = (int)totalProgressValue;
            TotalProgressValueText = $"{totalProgressValue:F2}%";
        }

        /// <summary>
        /// Runs the parameterless setup first, then adds an always-executable command that sends
        /// the wizard to the error page.
        /// </summary>
        public InstallViewModel(INavigationService navigationService) : this()
        {
            GoToErrorCommand = new RelayCommand(o => true
                , o =>
                {
                    // A fixed English message, not taken from Resources like the other texts.
                    navigationService.NavigateToErrorViewModel(new System.Exception("An error occurred during deployment process!"));
                });
        }

        
        /// <summary>
        /// Queues every selected product, builds the overall summary line, then locks navigation
        /// for the run.
        /// </summary>
        private void StartDeployment()
        {
            var products = Singleton<ConfigurationHelper>.Instance.SelectedProducts;

            var deployLocations = GetDeployLocations(products, Singleton<ProductInstaller>.Instance.DeploymentState);
            Singleton<ProductInstaller>.Instance.AddToDeployQueue(deployLocations, Singleton<ProductInstaller>.Instance.DeploymentState);

            var totalFiles = products.Sum(pd => pd.Packages.Sum(a => a.Archive?.ContentInfo.Count));
            var totalSize = products.Sum(pd => pd.Packages.Sum(a => a.PackageSize));

            // Any other state leaves GlobalDetails as it was, though the change notification is
            // still raised.
            switch (Singleton<ProductInstaller>.Instance.DeploymentState)
            {
                case InstallState.Install:
                    GlobalDetails = $"{Resources.Installing} {products.Count()} {Resources.ProductsLowCase}, {Resources.Files}: {totalFiles}, {Resources.TotalSize}: {totalSize} {Resources.BytesLowCase}";
                    break;
                case InstallState.Uninstall:
                    GlobalDetails = $"{Resources.Removing} {products.Count()} {Resources.ProductsLowCase},  {Resources.Files}:  {totalFiles}, {Resources.TotalSize}: {totalSize} {Resources.BytesLowCase}";
                    break;
            }
            OnPropertyChanged(nameof(GlobalDetails));

            // While deployment runs, Exit, Back and Next are all disabled.
            NavigationState.CanExit = false;
            NavigationState.CanMoveBack = false;
            NavigationState.CanMoveNext = false;
        }

        /// <summary>
        /// The location each product is deployed at, keyed by its product id: an install puts every
        /// product in the same location; an uninstall removes each installed product from the
        /// location recorded for it, as the console's uninstall does.
        /// </summary>
        public static List<KeyValuePair<string, string>> GetDeployLocations(IEnumerable<ProductDefinition> products, InstallState state) =>
            products.Select(s => new KeyValuePair<string, string>(s.ProductId, state == InstallState.Uninstall ? s.InstallLocation! : Singleton<ConfigurationHelper>.Instance.InstallLocation)).ToList();

        public override void OnNavigatedTo()
        {
            base.OnNavigatedTo();
            StartDeployment();

            // Only the Install and Uninstall states get a title; any other state leaves it empty.
            Title = Singleton<ProductInstaller>.Instance.DeploymentState switch
            {
                InstallState.Install => $"{Resources.Installing} {InstallerResources.BrandName} {InstallerResources.ProductName}",
                InstallState.Uninstall => $"{Resources.Removing} {InstallerResources.BrandName} {InstallerResources.ProductName}",
                _ => string.Empty,
            };
        }
    }
}
