using VideoOS.Installer.Framework.Deployment;
using VideoOS.Installer.Framework.Interop;
using VideoOS.Installer.Framework.UI.Core;
using VideoOS.Installer.Framework.UI.ViewModel;
using VideoOS.Installer.Framework.Utilities;
using VideoOS.Platform.UI.Controls;
using System.Windows;
using System.Windows.Input;
using XUM.Installer.Properties;

namespace XUM.Installer.ViewModels;

/// <summary>
/// Backs the uninstall page: lists installed products, queues the selected ones for removal, and
/// reflects progress and completion from the shared ProductInstaller.
/// </summary>
public class UninstallerPageViewModel : BaseViewModel
{
    /// <summary>
    /// Gets or sets a value indicating whether this instance is ready to start.
    /// </summary>
    /// <value>
    ///   <c>true</c> if this instance is ready to start; otherwise, <c>false</c>.
    /// </value>
    public bool IsReadyToStart { get; set; } = true;

    /// <summary>
    /// Occurs when [on progress updated].
    /// </summary>
    private event DeploymentProgressHandler OnProgressReceived;

    /// <summary>
    /// Gets or sets the progress value.
    /// </summary>
    /// <value>
    /// The progress value.
    /// </value>
    public int ProgressValue { get; set; }

    /// <summary>
    /// Gets or sets the progress value text.
    /// </summary>
    /// <value>
    /// The progress value text.
    /// </value>
    public string ProgressValueText { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the progress details.
    /// </summary>
    /// <value>
    /// The progress details.
    /// </value>
    public string ProgressDetails { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the total progress value.
    /// </summary>
    /// <value>
    /// The total progress value.
    /// </value>
    public int TotalProgressValue { get; set; }

    /// <summary>
    /// Gets or sets the uninstall command.
    /// </summary>
    public ICommand InstallCommand { get; set; }
    public List<ProductViewItem> Products { get; set; } = new();
    public UninstallerPageViewModel()
    {
        InstallCommand = CommandFactory.CreateCommand(UninstallAction, () => true);
        LoadProductsConfig();

        // Removing before adding keeps at most one registration of this delegate on the singleton
        // installer.
        OnProgressReceived += ProductInstaller_InstallerProgress;
        Singleton<ProductInstaller>.Instance.OnDeploymentProgress -= OnProgressReceived;
        Singleton<ProductInstaller>.Instance.OnDeploymentProgress += OnProgressReceived;
        // This handler re-enables the start button and shows the completion notice.
        Singleton<ProductInstaller>.Instance.OnDeployFinished += Instance_OnDeployFinished;
    }

    private void Instance_OnDeployFinished(bool success, int exitCode)
    {
        // Installer events can be raised off the UI thread. The call is re-posted to the
        // dispatcher and returns, so the UI work below only runs on the dispatcher thread.
        if (Application.Current.Dispatcher.Thread.ManagedThreadId != System.Threading.Thread.CurrentThread.ManagedThreadId)
        {
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                Instance_OnDeployFinished(success, exitCode);
            });
            return;
        }
        IsReadyToStart = true;
        OnPropertyChanged(nameof(IsReadyToStart));
        if (!success || exitCode != 0)
        {
            return;
        }

        VideoOSMessageBox.Show(Application.Current.MainWindow,
                               string.Empty,
                               Resources.ComponentsRemoved,
                               string.Empty,
                               VideoOSMessageBox.Buttons.OK,
                               VideoOSMessageBox.ResultButtons.OK,
                               new VideoOSIconBuiltInSource() { Icon = VideoOSIconBuiltInSource.Icons.Information_Combined });
    }

    private void ProductInstaller_InstallerProgress(string taskDescription, int currentProgress, int currentTotalProgress, int globalProgress, int globalTotalProgress)
    {
        // Shows per-task progress, not global progress. For example, 3 of 12 gives 25, shown as
        // "25.00%".
        float progressValue = (currentProgress * 100f / currentTotalProgress);

        ProgressValue = (int)progressValue;
        ProgressValueText = $"{progressValue:F2}%";
        ProgressDetails = taskDescription;
        // All three properties are raised together so the bar, the percentage and the task text
        // stay in step.
        OnPropertyChanged(nameof(ProgressValue), nameof(ProgressValueText), nameof(ProgressDetails));
    }

    /// <summary>
    /// Loads the products configuration.
    /// </summary>
    public void LoadProductsConfig()
    {
        // Every item starts unselected, so nothing is queued for removal until the user picks it.
        var productItems = WindowsHelper.GetInstalledProductsDefinitions()
                                        .ToList()
                                        .Select(pi => new ProductViewItem()
                                        {
                                            IsSelected = false,
                                            ProductName = pi.Name
                                        });

        Products = productItems.ToList();
        OnPropertyChanged(nameof(Products));
    }

    /// <summary>
    /// Uninstall action execution.
    /// </summary>
    private void UninstallAction()
    {
        // Disables starting again until the deploy-finished handler sets this back to true.
        IsReadyToStart = false;
        OnPropertyChanged(nameof(IsReadyToStart));

        // Only selected items are queued. With none selected, an empty sequence is passed.
        var productsDictionary = Products.Where(p => p.IsSelected)
                                         .Select(s => new KeyValuePair<string, string>
                                             (s.Id, s.ProductDefinition.InstallLocation));

        Singleton<ProductInstaller>.Instance.AddToDeployQueue(productsDictionary, InstallState.Uninstall);
    }
}
