/*
 * A page view model that shows the public-key hash of the installer's selected certificate and
 * lets the user copy it or save it to a text file. CanNavigateTo admits the page only when the
 * server product is selected and the deployment settings hold both the SAVE_KEY_SCREEN marker and
 * a "TrustedKey" value, which it copies into SecureKey. SelectCertificateViewModel writes those
 * settings when it generates a self-signed certificate. IsValid clears the marker so the page is
 * skipped afterwards, or in reinstall change-settings mode removes that flag and redirects to
 * ReinstallSettingsViewModel.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Windows;

using Microsoft.Win32;

using VideoOS.Installer.Framework;
using VideoOS.Installer.Framework.Deployment;
using VideoOS.Installer.Framework.UI.Core;
using VideoOS.Installer.Framework.UI.Services;
using VideoOS.Installer.Framework.UI.ViewModel;
using VideoOS.Installer.Framework.Utilities;
using VideoOS.Platform.UI.Controls;

using XUM.Installer.Properties;

namespace XUM.Installer.ViewModels;

/// <summary>
/// View model for Secure Key Save Page
/// </summary>
public class SaveSecureKeyViewModel : BaseViewModel
{
    #region Private Fields

    /// <summary>
    /// Holds the key text shown on the page; it is filled only by CanNavigateTo from the
    /// "TrustedKey" setting.
    /// </summary>
    private string _secureKey = string.Empty;
    private readonly ProductResourceNames _serverResourceNames;
    /// <summary>
    /// Cached on the first OnNavigatedTo through ??=; it stays null if no listed product matches
    /// the server name.
    /// </summary>
    private ProductDefinition? _serverDefinition;

    #endregion Private Fields
    #region Public Constructors

    /// <summary>
    /// Constructor
    /// </summary>
    public SaveSecureKeyViewModel()
    {
        _serverResourceNames = ComponentNames.ResourceNames[ComponentNames.Product.Service];
        // The Continue button reads Install by default; OnNavigatedTo switches it to Confirm in
        // reinstall change-settings mode.
        NavigationState.ButtonContinueText = Resources.Install;
    }

    #endregion Public Constructors
    #region Public Properties

    /// <summary>
    /// String value for key
    /// </summary>
    public string SecureKey
    {
        get => _secureKey;
        // Raises no change notification; the value is assigned in CanNavigateTo, before navigation
        // to the page.
        set => _secureKey = value;
    }

    public static VideoOSIconSourceBase CopyIcon =>
        new VideoOSIconBuiltInSource
        {
            Icon = VideoOSIconBuiltInSource.Icons.Copy
        };

    public static VideoOSIconSourceBase WarningIcon =>
        new VideoOSIconBuiltInSource
        {
            Icon = VideoOSIconBuiltInSource.Icons.Warning_Combined
        };

    /// <summary>
    /// Gets download key command
    /// </summary>
    public static RelayCommand DownloadKeyCommand
    {
        get
        {
            // The command can always execute, and a new instance is built on each get.
            return new RelayCommand(_ => true, o =>
            {
                // Persist everything to disk
                SaveFileDialog saveFileDialog = new()
                {
                    FileName = "SecureKey.txt",
                    DefaultExt = ".txt",
                    Filter = "Text Documents|*.txt|Key Files|*.key|All Files|*.*"
                };

                // ShowDialog returns a nullable bool, and a null result is treated like Cancel, so
                // nothing is written.
                var result = saveFileDialog.ShowDialog() ?? false;
                if (result)
                {
                    try
                    {
                        // Recomputes the hex hash from the certificate stored in
                        // ConfigurationHelper rather than reading SecureKey. When
                        // SelectCertificateViewModel generated that certificate, this is the same
                        // value it stored as "TrustedKey". Exceptions from hashing or from writing
                        // the file both reach the catch below.
                        var keyHash = CertificateHelper.GetCertificatePublicKeyBytes(Singleton<ConfigurationHelper>.Instance.SelectedCertificate).ToHashHexString();
                        File.WriteAllText(saveFileDialog.FileName, keyHash);
                    }
                    catch (Exception ex)
                    {
                        // The fixed text is passed as the message and the exception text as the
                        // header.
                        DisplayValidationErrorMessage("Export failed!", ex.Message);
                        Trace.WriteLine(ex);
                    }
                }
            });
        }
    }

    /// <summary>
    /// Gets copy to clipboard key command
    /// </summary>
    public static RelayCommand CopyToClipboardCommand
    {
        get
        {
            return new RelayCommand(_ => true, o =>
            {
                // Acts only when the command parameter is a string; other parameters, including
                // null, are ignored.
                if (o is string text)
                {
                    Clipboard.SetText(text);
                }
            });
        }
    }

    #endregion Public Properties
    #region Public Methods

    /// <inheritdoc select="summary"/>
    /// <inheritdoc select="remarks"/>
    public override void OnNavigatedTo()
    {
        var componentsViewModel = Singleton<DependencyService>.Instance.GetRequiredService<ComponentsViewModel>();

        // try getting server definition only on transition to this view
        _serverDefinition ??= componentsViewModel.Products.Where(p => p.ProductName == _serverResourceNames.ProductName)
                                                          .Select(s => s.ProductDefinition)
                                                          .FirstOrDefault();

        // Confirm fits this mode because IsValid redirects to the reinstall settings screen
        // instead of continuing to install.
        if (Singleton<ConfigurationHelper>.Instance.DeploymentSettings.ContainsKey("REINSTALL_CHANGE_SETTINGS_MODE"))
        {
            NavigationState.ButtonContinueText = Resources.Confirm;
        }

        base.OnNavigatedTo();
    }

    /// <inheritdoc select="summary"/>
    /// <inheritdoc select="returns">True if view model state is valid; otherwise false.</inheritdoc>
    /// <inheritdoc select="remarks"/>
    public override bool IsValid()
    {
        var deploymentHelper = Singleton<ConfigurationHelper>.Instance;

        // The flag is removed before redirecting so that later validation follows the normal path;
        // returning false blocks the default forward step.
        if (deploymentHelper.DeploymentSettings.ContainsKey("REINSTALL_CHANGE_SETTINGS_MODE"))
        {
            deploymentHelper.DeploymentSettings.Remove("REINSTALL_CHANGE_SETTINGS_MODE");

            // Go to update screen
            var navigationService = Singleton<DependencyService>.Instance.GetRequiredService<INavigationService>();
            navigationService.NavigateTo<ReinstallSettingsViewModel>();
            return false;
        }
        // Clearing the marker makes CanNavigateTo reject this page on later passes; on the
        // reinstall path above, the marker stays.
        deploymentHelper.DeploymentSettings.Remove(SelectCertificateViewModel.SAVE_KEY_SCREEN);
        return base.IsValid();
    }

    /// <inheritdoc select="summary"/>
    /// <inheritdoc select="returns">True if NavigateTo is allowed; otherwise false.</inheritdoc>
    /// <inheritdoc select="remarks"/>
    public override bool CanNavigateTo()

    {
        var helper = Singleton<ConfigurationHelper>.Instance;

        // Unable to show this page if server is not part of the installation.
        if (helper.SelectedProducts.FirstOrDefault(p => p.Name.Equals(_serverResourceNames.ProductName)) is null)
            return false;

        // Only display crucial content
        if (!helper.DeploymentSettings.ContainsKey(SelectCertificateViewModel.SAVE_KEY_SCREEN))
        {
            return false;
        }

        var key = string.Empty;
        // Without the stored hash there is nothing to show, so the page is skipped.
        if (!helper.DeploymentSettings.TryGetValue("TrustedKey", out key))
        {
            return false;
        }

        SecureKey = key;

        return true;
    }

    private static void DisplayValidationErrorMessage(string message, string header = "", string title = "")
    {
        // The title and header default to empty strings; the dialog offers only OK and shows an
        // error icon.
        VideoOSMessageBox.Show(Application.Current.MainWindow, title, header, message, VideoOSMessageBox.Buttons.OK, VideoOSMessageBox.ResultButtons.OK,
            new VideoOSIconBuiltInSource { Icon = VideoOSIconBuiltInSource.Icons.Error_Combined });
    }

    #endregion Public Methods
}
