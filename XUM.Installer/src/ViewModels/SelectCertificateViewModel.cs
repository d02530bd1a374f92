/*
 * A certificate-selection page for installs that include the recording server: the user either
 * lets the installer generate a self-signed certificate or picks one from the local machine's
 * personal store. OnNavigatedTo caches the agent and server product definitions. It fills the
 * drop-down only when the highest security type among the selected or reinstalled products is a
 * secure-transport level. Choosing a certificate compares its host names with the agent's
 * configured server address to raise a warning. IsValid records the outcome in
 * ConfigurationHelper: the certificate mode on both definitions, the "TrustedKey" hash, the
 * KEY_TO_BE_ADDED flag and, for generated certificates, the SAVE_KEY_SCREEN marker that lets
 * SaveSecureKeyViewModel appear.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows;
using System.Windows.Interop;

using VideoOS.Installer.Framework;
using VideoOS.Installer.Framework.Deployment;
using VideoOS.Installer.Framework.Oem;
using VideoOS.Installer.Framework.UI.Core;
using VideoOS.Installer.Framework.UI.Services;
using VideoOS.Installer.Framework.UI.ViewModel;
using VideoOS.Installer.Framework.Utilities;
using VideoOS.Platform.UI.Controls;

using XUM.Installer.InstallerTasks;
using XUM.Installer.Properties;

namespace XUM.Installer.ViewModels;

/// <summary>
/// View model for Certificate Selection Page
/// </summary>
public class SelectCertificateViewModel : BaseViewModel
{
    #region Public Fields
    /// <summary>
    /// Deployment-settings key shared with SaveSecureKeyViewModel; only its presence is checked
    /// there, and its stored value does not matter.
    /// </summary>
    public const string SAVE_KEY_SCREEN = "SAVE_KEY_SCREEN";
    #endregion Public Fields
    #region Private Fields
    private bool _showCertificateWarning;
    /// <summary>
    /// Defaults to true, so IsValid generates a self-signed certificate unless the user opts to
    /// choose one.
    /// </summary>
    private bool _useAutoGenCertificate = true;
    private VideoOSDropDownItem? _videoOSDropDownItemCertificate;

    private readonly ProductResourceNames _agentResourceNames;
    private readonly ProductResourceNames _serverResourceNames;

    /// <summary>
    /// Cached once by OnNavigatedTo through ??=. If no product matches, it stays null and the
    /// hostname check and certificate-mode updates are skipped.
    /// </summary>
    private ProductDefinition? _agentDefinition;
    private ProductDefinition? _serverDefinition;
    #endregion Private Fields

    #region Public Constructors

    /// <summary>
    /// Constructor
    /// </summary>
    public SelectCertificateViewModel()
    {
        _agentResourceNames = ComponentNames.ResourceNames[ComponentNames.Product.Agent];
        _serverResourceNames = ComponentNames.ResourceNames[ComponentNames.Product.Service];
    }


    #endregion Public Constructors

    #region Public Properties

    public static VideoOSIconSourceBase HelpIcon =>
        new VideoOSIconBuiltInSource
        {
            Icon = VideoOSIconBuiltInSource.Icons.Help
        };

    /// <summary>
    /// EncryptionGuideUrl is read from the OEM resources once, at type initialization, and is empty
    /// when that resource is absent.
    /// </summary>
    public static bool HasEncryptionGuideUrl => !string.IsNullOrEmpty(EncryptionGuideUrl);

    public static string EncryptionGuideUrl { get; } = OemResourceManager.GetResource<string>("EncryptionGuideUrl") ?? string.Empty;

    public string CertificateWarningMessage => Resources.CertificateWarningMessage;

    /// <summary>
    /// Gets or sets the Show certificate warning flag
    /// </summary>
    public bool ShowCertificateWarning
    {
        get => _showCertificateWarning;

        set
        {
            // Notifies only on a real change, so setting the same value raises no binding update.
            if (_showCertificateWarning != value)
            {
                _showCertificateWarning = value;
                OnPropertyChanged(nameof(ShowCertificateWarning));
            }
        }
    }

    public bool UseAutoGenCertificate
    {
        get => _useAutoGenCertificate;

        set
        {
            if (_useAutoGenCertificate != value)
            {
                _useAutoGenCertificate = value;
                OnPropertyChanged(nameof(UseAutoGenCertificate));
            }
        }
    }

    /// <summary>
    /// Gets or sets the certificates
    /// </summary>
    public ObservableCollection<VideoOSDropDownItem> Certificates { get; private set; } = [];

    /// <summary>
    /// Gets or sets the "selected" certificate
    /// </summary>
    public VideoOSDropDownItem? SelectedCertificate
    {
        get => _videoOSDropDownItemCertificate;

        set
        {
            // Compares item references, so reselecting the same drop-down item does nothing.
            if (_videoOSDropDownItemCertificate != value)
            {
                // Check if cert matches the hostname to show warning
                _videoOSDropDownItemCertificate = value;
                var cert = _videoOSDropDownItemCertificate?.Tag as X509Certificate2;
                // The warning is recomputed only when the agent definition is known and the item
                // carries a certificate. Selecting the placeholder item, whose Tag is null, leaves
                // the previous warning state unchanged.
                if (_agentDefinition is not null && cert is not null)
                {
                    var options = _agentDefinition.GetOptions<AgentOptions>();

                    var serverHost = options.ServerAddress;
                    // Wildcard and common-name matches both count; for example, a certificate for
                    // *.example.local matched against server address host1.example.local gives no
                    // warning.
                    ShowCertificateWarning = !cert.MatchesHostname(serverHost, allowWildcards: true, allowCommonName: true);
                }
                OnPropertyChanged(nameof(SelectedCertificate));
                // Both derived properties are computed from SelectedCertificate, so they are
                // raised together with it.
                OnPropertyChanged(nameof(IsCertificateSelected));
                OnPropertyChanged(nameof(IsCertificateSelfSigned));
            }
        }
    }

    public bool IsCertificateSelected => SelectedCertificate is not null && SelectedCertificate.Tag is not null;

    /// <summary>
    /// A placeholder item with a null Tag counts as neither selected nor self-signed.
    /// </summary>
    public bool IsCertificateSelfSigned => SelectedCertificate is not null && SelectedCertificate.Tag is not null &&
        CertificateHelper.CheckIfSelfSigned(SelectedCertificate.Tag as X509Certificate2, SecurityHelper.MyCertificateCustomOid);

    /// <summary>
    /// Gets LearnMore Url Command
    /// </summary>
    public RelayCommand LearnMoreCommand
    {
        get
        {
            // UseShellExecute hands the URL to the shell's default handler; null, non-string or
            // empty parameters do nothing.
            return new RelayCommand(o => true, (o) =>
            {
                if (o is not null && o is string url && !string.IsNullOrEmpty(url))
                {
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                }
            });
        }
    }

    /// <summary>
    /// Gets display certificate command
    /// </summary>
    public RelayCommand DisplayCertificateCommand
    {
        get
        {
            return new RelayCommand(o => true, (o) =>
            {
                if (SelectedCertificate is not null && SelectedCertificate.Tag is X509Certificate2 cert)
                {
                    // display certificate
                    var handle = new WindowInteropHelper(Application.Current.MainWindow).Handle;
                    X509Certificate2UI.DisplayCertificate(cert, handle);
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
        // The warning is reset on each visit; it is set again only when a new certificate is
        // selected.
        ShowCertificateWarning = false;
        var componentsViewModel = Singleton<DependencyService>.Instance.GetRequiredService<ComponentsViewModel>();

        // try getting agent definition only on transition to this view
        _agentDefinition ??= componentsViewModel.Products.Where(p => p.ProductName == _agentResourceNames.ProductName)
                                                         .Select(s => s.ProductDefinition)
                                                         .FirstOrDefault();

        // try getting server definition only on transition to this view
        _serverDefinition ??= componentsViewModel.Products.Where(p => p.ProductName == _serverResourceNames.ProductName)
                                                          .Select(s => s.ProductDefinition)
                                                          .FirstOrDefault();

        // Get max security out of the components selected (or components being reinstalled)
        var maxSecurity = componentsViewModel.Products.Where(p => p.IsSelected || p.IsReinstall)
                                                      .Max(p => p.ProductDefinition.SecurityDefinition.SecurityType);

        // Certificates are loaded only for the two secure-transport levels; otherwise the list
        // keeps whatever an earlier visit put in it.
        if (maxSecurity is SecurityType.AgentOnlySecureTransport or SecurityType.RecordingServerSecureTransport)
        {
            LoadCertificates();
        }

        base.OnNavigatedTo();
    }

    private void LoadCertificates()
    {
        // Get Cert(s) with the correct policies
        var certs = CertificateHelper.GetValidCertificates(StoreName.My, StoreLocation.LocalMachine, CertificateHelper.DefaultCertificateValidator);

        // Clearing first keeps repeated visits from duplicating entries.
        Certificates.Clear();
        var viewModel = Singleton<DependencyService>.Instance.GetRequiredService<ComponentsViewModel>();
        // With no valid certificate, a single placeholder with a null Tag is listed, so
        // IsCertificateSelected stays false and IsValid rejects a manual choice.
        if (certs is null || !certs.Any())
        {
#pragma warning disable CA1305 // Specify IFormatProvider
            Certificates.Add(new VideoOSDropDownItem
            {
                Data = Resources.SelectCertificate,
                Tag = null
            });
#pragma warning restore CA1305 // Specify IFormatProvider
        }
        else
        {
            // One builder is reused and cleared after each label. GetNameInfo with forIssuer true
            // yields the issuer's simple name, followed by ", " and the friendly name when one is
            // set, e.g. "IssuerCA, Web Cert".
            var builder = new StringBuilder();
            foreach (var cert in certs)
            {
                builder.Append(cert.GetNameInfo(X509NameType.SimpleName, true));
                if (!string.IsNullOrEmpty(cert.FriendlyName))
                {
                    builder.Append(", ");
                    builder.Append(cert.FriendlyName);
                }

                string name = builder.ToString();
                builder.Clear();
                Certificates.Add(new VideoOSDropDownItem
                {
                    Data = name,
                    Tag = cert
                });

            }
        }
    }

    /// <inheritdoc select="summary"/>
    /// <inheritdoc select="returns">True if view model state is valid; otherwise false.</inheritdoc>
    /// <inheritdoc select="remarks"/>
    public override bool IsValid()
    {
        var deploymentHelper = Singleton<ConfigurationHelper>.Instance;
        // Takes the manually selected certificate, or null for the placeholder; auto-generation
        // replaces it below.
        var cert = SelectedCertificate?.Tag as X509Certificate2;

        if (UseAutoGenCertificate)
        {
            // The generated certificate is named after the machine's full name and uses a freshly
            // generated password.
            cert = CertificateHelper.GenerateSelfSignedCertificate(NetworkHelper.GetFullMachineName(), 10,
                SecurityHelper.GeneratePassword(), SecurityHelper.SelfSignedCertSubject, SecurityHelper.MyCertificateCustomOid);
            var keyHash = CertificateHelper.GetCertificatePublicKeyBytes(cert).ToHashHexString();
            // SaveSecureKeyViewModel displays this hash. KEY_TO_BE_ADDED stores bool.ToString
            // text, here "True".
            deploymentHelper.DeploymentSettings["TrustedKey"] = keyHash;

            // flag that the key must be added to agent
            deploymentHelper.DeploymentSettings["KEY_TO_BE_ADDED"] = true.ToString();

            // Inform the setup of security definitions
            if (_agentDefinition is not null)
            {
                _agentDefinition.GetOptions<AgentOptions>().CertificateMode = "SelfSigned";
            }

            if (_serverDefinition is not null)
            {
                _serverDefinition.GetOptions<ServerOptions>().CertificateMode = "SelfSigned";
            }

            // Complete key setup
            deploymentHelper.DeploymentSettings[SAVE_KEY_SCREEN] = string.Empty;
        }
        else
        {
            // Check for certificate selection
            if (SelectedCertificate is null || SelectedCertificate.Tag is null)
            {
                // The message is built as ToInstall, BrandName and ProductName separated by
                // spaces, then ", " and CertificateNeeded, with CertificateError as the header.
                // Returning false keeps the user on this page.
                DisplayValidationErrorMessage(Resources.ToInstall
                    + ' ' + InstallerResources.BrandName
                    + ' ' + InstallerResources.ProductName
                    + ", " + Resources.CertificateNeeded
                    , Resources.CertificateError);
                return false;
            }
            deploymentHelper.DeploymentSettings.Remove("TrustedKey");

            // flag that the key must NOT be added to agent
            deploymentHelper.DeploymentSettings["KEY_TO_BE_ADDED"] = false.ToString();

            // Inform the setup of security definitions
            if (_agentDefinition is not null)
            {
                _agentDefinition.GetOptions<AgentOptions>().CertificateMode = "CertificateAuthority";
            }

            if (_serverDefinition is not null)
            {
                _serverDefinition.GetOptions<ServerOptions>().CertificateMode = "CertificateAuthority";
            }

            // In reinstall change-settings mode the flag is consumed so it applies once. The
            // certificate is stored here because this branch returns before the common assignment
            // below, and returning false replaces the default next step with the redirect.
            if (deploymentHelper.DeploymentSettings.ContainsKey("REINSTALL_CHANGE_SETTINGS_MODE"))
            {
                deploymentHelper.DeploymentSettings.Remove("REINSTALL_CHANGE_SETTINGS_MODE");
                deploymentHelper.SelectedCertificate = cert;

                // Go to update screen
                var navigationService = Singleton<DependencyService>.Instance.GetRequiredService<INavigationService>();
                navigationService.NavigateTo<ReinstallSettingsViewModel>();
                return false;
            }
        }

        deploymentHelper.SelectedCertificate = cert;
        return base.IsValid();
    }

    /// <inheritdoc select="summary"/>
    /// <inheritdoc select="returns">True if NavigateTo is allowed; otherwise false.</inheritdoc>
    /// <inheritdoc select="remarks"/>
    public override bool CanNavigateTo()
    {
        // Unable to show this page if the Recording server is not part of the installation.
        if (Singleton<ConfigurationHelper>.Instance.SelectedProducts.FirstOrDefault(p => p.Name == _serverResourceNames.ProductName) is null)
            return false;

        // Don't show this page if Recording server already installed (new installation causing cert fails).
        return Singleton<ConfigurationHelper>.Instance.InstalledProducts.FirstOrDefault(p => p.Name.Equals(_serverResourceNames.ProductName)) is null;
    }

    /// <summary>
    /// The title and header default to empty strings; the dialog offers only OK and shows an error
    /// icon.
    /// </summary>
    private static void DisplayValidationErrorMessage(string message, string header = "", string title = "")
    {
        VideoOSMessageBox.Show(Application.Current.MainWindow, title, header, message, VideoOSMessageBox.Buttons.OK, VideoOSMessageBox.ResultButtons.OK,
            new VideoOSIconBuiltInSource { Icon = VideoOSIconBuiltInSource.Icons.Error_Combined });
    }


    #endregion Public Methods
}
