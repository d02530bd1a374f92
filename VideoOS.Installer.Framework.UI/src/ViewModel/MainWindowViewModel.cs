/*
 * Backs the installer's main window by exposing the navigation service, the OEM company logo, a
 * close icon and the Back, Next and Exit commands. The navigation constructor wires Back and Next
 * straight to the service's MovePrevious and MoveNext, and wires Exit to the Exit method. Exit
 * checks the current page's ShowWarning flag, asks for confirmation when it is set, and then shuts
 * the WPF application down.
 */
using VideoOS.Installer.Framework.UI.Core;
using VideoOS.Installer.Framework.UI.Properties;
using VideoOS.Installer.Framework.UI.Services;

namespace VideoOS.Installer.Framework.UI.ViewModel;

public class MainWindowViewModel : BaseViewModel
{
    private INavigationService _navigationService;

    public INavigationService Navigation
    {
        get
        {
            return _navigationService;
        }
        set
        {
            // Only a different instance raises PropertyChanged. The Navigation event handler stays
            // attached to the service passed to the constructor.
            if (value != _navigationService)
            {
                _navigationService = value;
                OnPropertyChanged();
            }
        }
    }

    public VideoOS.Platform.UI.Controls.VideoOSIconBitmapSource CompanyLogo
    {
        get
        {
            // A new icon source is built on every read from the OEM resource named
            // Company_Logo_With_Name, so the resource is looked up again each time the binding
            // asks.
            return new VideoOS.Platform.UI.Controls.VideoOSIconBitmapSource
            {
                BitmapSource = VideoOS.Installer.Framework.UI.Oem.OemResourceExtensions.GetBitmapFromResourceObject(VideoOS.Installer.Framework.Oem.OemResourceManager.GetResource<string>("Company_Logo_With_Name", false))
            };
        }
    }

    public VideoOS.Platform.UI.Controls.VideoOSIconSourceBase CloseButton
    {
        get
        {
            return new VideoOS.Platform.UI.Controls.VideoOSIconBuiltInSource
            {
                Icon = VideoOS.Platform.UI.Controls.VideoOSIconBuiltInSource.Icons.Close
            };
        }
    }

    public RelayCommand BackCommand { get; set; }
    public RelayCommand ExitCommand { get; set; }
    public RelayCommand NextCommand { get; set; }

    /// <summary>
    /// Used on its own, this constructor sets only the window title and leaves the navigation
    /// service and all three commands null.
    /// </summary>
    public MainWindowViewModel()
    {
        ViewTitle =
            $"{VideoOS.Installer.Framework.Deployment.InstallerResources.BrandName} {VideoOS.Installer.Framework.Deployment.InstallerResources.ProductName} {Resources.Installer}";
    }

    /// <summary>
    /// Chains to the parameterless constructor first, so the title is set before the commands are
    /// created. Each command's first delegate returns true, so its own predicate never disables it.
    /// </summary>
    public MainWindowViewModel(INavigationService navigationService) : this()
    {
        _navigationService = navigationService;
        BackCommand = new RelayCommand(e =>
        {
            return true;
        }, o =>
        {
            Navigation.MovePrevious();
        });
        NextCommand = new RelayCommand(e =>
        {
            return true;
        }, o =>
        {
            Navigation.MoveNext();
        });
        ExitCommand = new RelayCommand(e =>
        {
            return true;
        }, o =>
        {
            Exit();
        });
        _navigationService.Navigation += _navigationService_Navigation;
    }

    private void _navigationService_Navigation(BaseViewModel to)
    {
    }

    public void Exit()
    {
        System.Windows.Window current = System.Windows.Application.Current.MainWindow;
        // Pages with ShowWarning set need a Yes in the confirmation box, and any other answer
        // returns without exiting.
        if (Navigation.CurrentViewModel.ShowWarning)
        {
            Platform.UI.Controls.VideoOSMessageBox.Result result = VideoOS.Platform.UI.Controls.VideoOSMessageBox.Show(
                current, "", Resources.ConfirmCancel, "",
                Platform.UI.Controls.VideoOSMessageBox.Buttons.YesNo,
                VideoOS.Platform.UI.Controls.VideoOSMessageBox.ResultButtons.No,
                new VideoOS.Platform.UI.Controls.VideoOSIconBuiltInSource
                {
                    Icon = VideoOS.Platform.UI.Controls.VideoOSIconBuiltInSource.Icons.Exclamationmark
                });
            if (result.Button != VideoOS.Platform.UI.Controls.VideoOSMessageBox.ResultButtons.Yes)
            {
                return;
            }
        }

        // The error handler singleton is released before Shutdown is requested.
        VideoOS.Installer.Framework.Utilities.Singleton<DesktopErrorHandling>.Instance.ReleaseError();
        System.Windows.Application.Current.Shutdown();
    }
}
