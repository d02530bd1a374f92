/*
 * Runs the install page. Products from ResourceLoader are shown as unselected items, the user can
 * pick a folder, and the chosen products are queued on the shared ProductInstaller with that
 * folder. IsReadyToStart turns false when a deployment is queued and turns true again when the
 * finish event arrives. Progress events update the bound percent, its text and the task
 * description. The finish event shows a message only for a successful run with exit code zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using VideoOS.Installer.Framework.Deployment;
using VideoOS.Installer.Framework.UI.Core;
using VideoOS.Installer.Framework.UI.ViewModel;
using VideoOS.Installer.Framework.Utilities;
using VideoOS.Platform.UI.Controls;
using KeyValuePair = System.Collections.Generic.KeyValuePair<string, string>;

namespace XUM.Installer.ViewModels
{
    public class InstallerPageViewModel : BaseViewModel
    {
        public List<ProductViewItem> Products { get; set; } = new();

        /// <summary>
        /// Default folder built from installer resources, used until the user browses to another
        /// one.
        /// </summary>
        public string InstallLocation { get; set; } = $@"C:\Program Files\{InstallerResources.CompanyName}\{InstallerResources.BrandName} {InstallerResources.ProductName}";

        public int ProgressValue { get; set; }

        public int TotalProgressValue { get; set; }

        public string ProgressValueText { get; set; } = string.Empty;

        public string ProgressDetails { get; set; } = string.Empty;

        public bool IsReadyToStart { get; set; } = true;

        public ICommand BrowseLocationCommand { get; set; }

        public ICommand InstallCommand { get; set; }

        /// <summary>
        /// Private event that wraps the progress handler so the same delegate can be removed before
        /// it is added.
        /// </summary>
        private event DeploymentProgressHandler OnProgressReceived;

        public InstallerPageViewModel()
        {
            BrowseLocationCommand = CommandFactory.CreateCommand(BrowseFolderAction, () => true);
            InstallCommand = CommandFactory.CreateCommand(InstallAction, () => true);
            LoadProductsConfig();
            OnProgressReceived += ProductInstaller_InstallerProgress;
            // Removing before adding keeps this instance's handler subscribed at most once to the
            // shared installer.
            Singleton<ProductInstaller>.Instance.OnDeploymentProgress -= OnProgressReceived;
            Singleton<ProductInstaller>.Instance.OnDeploymentProgress += OnProgressReceived;
            Singleton<ProductInstaller>.Instance.OnDeployFinished += Instance_OnDeployFinished;
        }

        private void Instance_OnDeployFinished(bool success, int exitCode)
        {
            // The installer may raise this event off the UI thread, so the call is re-posted to
            // the dispatcher and returns, and the body then runs once on the UI thread.
            if (Application.Current.Dispatcher.Thread.ManagedThreadId != Thread.CurrentThread.ManagedThreadId)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Instance_OnDeployFinished(success, exitCode);
                }));
                return;
            }
            IsReadyToStart = true;
            OnPropertyChanged(nameof(IsReadyToStart));
            // A failed run or a nonzero exit code re-enables the page but shows no confirmation.
            if (!success || exitCode != 0)
            {
                return;
            }
            VideoOSMessageBox.Show(Application.Current.MainWindow, "", Properties.Resources.ComponentsInstalled, "", VideoOSMessageBox.Buttons.OK, VideoOSMessageBox.ResultButtons.OK,
                new VideoOSIconBuiltInSource
                {
                    Icon = VideoOSIconBuiltInSource.Icons.Information_Combined
                });
        }

        private void InstallAction()
        {
            IsReadyToStart = false;
            OnPropertyChanged(nameof(IsReadyToStart));

            // Passes each selected product's Id with the InstallLocation chosen on this page.
            IEnumerable<KeyValuePair> selectedProducts = Products.Where(p => p.IsSelected).Select(s => new KeyValuePair(s.Id, InstallLocation));
            // Every queued pair carries the same folder, and the queue is marked as an install.
            Singleton<ProductInstaller>.Instance.AddToDeployQueue(selectedProducts, InstallState.Install);
        }

        private void BrowseFolderAction()
        {
            // Turning off name and existence checks lets the file dialog be used to pick a folder;
            // the folder of the returned path is taken, without the placeholder file name.
            OpenFileDialog dlg = new OpenFileDialog
            {
                ValidateNames = false,
                CheckFileExists = false,
                CheckPathExists = true,
                FileName = Properties.Resources.Path
            };

            if (dlg.ShowDialog() == true)
            {
                InstallLocation = System.IO.Path.GetDirectoryName(dlg.FileName);
                OnPropertyChanged(nameof(InstallLocation));
            }
        }

        public void LoadProductsConfig()
        {
            ResourceLoader.Initialize();
            // Calling this again replaces the whole list, which clears any earlier selections.
            Products = ResourceLoader.ProductDefinitions.Select(pi =>
                new ProductViewItem(null!, pi)
                {
                    IsSelected = false,
                    ProductName = pi.Name
                }).ToList();
            OnPropertyChanged(nameof(Products));
        }

        private void ProductInstaller_InstallerProgress(string taskDescription, int progress, int total, int globalCurrent, int globalTotal)
        {
            // Percent of the current task, for example 3 of 8 gives 37.5, so the bar shows 37 and
            // the text reads 37.50% with the current culture's decimal separator.
            float percent = (progress * 100.0f) / total;
            ProgressValue = (int)percent;
            ProgressValueText = $"{percent:F2}%";
            ProgressDetails = taskDescription;

            string[] properties =
            [
                nameof(ProgressValue),
                nameof(ProgressValueText),
                nameof(ProgressDetails),
            ];

            // Raises change notifications for all three bound values in one call.
            OnPropertyChanged(properties);
        }
    }
}
