/*
 * Backs a reinstall page that shows the settings of already installed products and opens pages to
 * change them. On arrival it reads the install location and selected products from the shared
 * ConfigurationHelper. It fills the server address from the agent options or the agent config. For
 * the server product it resolves a certificate and, when none was selected earlier, sets
 * CertificateMode "Current" on the server options. The change commands write
 * REINSTALL_CHANGE_SETTINGS_MODE before navigating, and OnNavigatedTo removes it again. IsValid
 * copies ServerAddress back into the agent options.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using VideoOS.Installer.Framework;
using VideoOS.Installer.Framework.Deployment;
using VideoOS.Installer.Framework.UI.Core;
using VideoOS.Installer.Framework.Utilities;
using XUM.Installer.InstallerTasks;

namespace XUM.Installer.ViewModels
{
    public class ReinstallSettingsViewModel : BaseViewModel
    {
        /// <summary>
        /// Only the key's presence matters; the commands store it with an empty value.
        /// </summary>
        public const string REINSTALL_CHANGE_SETTINGS_MODE = "REINSTALL_CHANGE_SETTINGS_MODE";
        /// <summary>
        /// Its value is parsed with bool.TryParse in KeyAdded, so any text other than a true or
        /// false spelling counts as no key.
        /// </summary>
        public const string KEY_TO_BE_ADDED = "KEY_TO_BE_ADDED";

        private string _installLocation = string.Empty;
        /// <summary>
        /// The setter raises a change notification only when the value actually differs.
        /// </summary>
        public string InstallLocation
        {
            get => _installLocation;
            set
            {
                if (_installLocation != value)
                {
                    _installLocation = value;
                    OnPropertyChanged(nameof(InstallLocation));
                }
            }
        }

        private string _serverAddress = string.Empty;
        public string ServerAddress
        {
            get => _serverAddress;
            set
            {
                if (_serverAddress != value)
                {
                    _serverAddress = value;
                    OnPropertyChanged(nameof(ServerAddress));
                }
            }
        }

        private readonly ProductResourceNames _serverResourceNames;
        private readonly ProductResourceNames _agentResourceNames;
        private ProductDefinition _serverDefinition;
        private ProductDefinition _agentDefinition;

        private X509Certificate2 _installedCertificate;

        public bool HasCertificateInfo => _installedCertificate != null;
        public string Name => _installedCertificate == null ? string.Empty : _installedCertificate.FriendlyName;
        public string IssuerName => _installedCertificate == null ? string.Empty : _installedCertificate.IssuerName.Name;
        public string ExpirationDateString => _installedCertificate == null ? string.Empty : _installedCertificate.GetExpirationDateString();
        public string Thumbprint => _installedCertificate == null ? string.Empty : _installedCertificate.Thumbprint;
        /// <summary>
        /// True only when the agent is selected and the server is not.
        /// </summary>
        public bool IsAgentOnly => _serverDefinition == null && _agentDefinition != null;
        public string ChangeOrAddButtonText => KeyAdded ? Properties.Resources.Change : Properties.Resources.Add;
        public string KeyAddedText => KeyAdded ? Properties.Resources.KeyAdded : Properties.Resources.NoKeyAdded;
        /// <summary>
        /// Checked in order: an explicit KEY_TO_BE_ADDED setting decides on its own. For example,
        /// "True" gives true, while "yes" gives false without consulting anything else. Otherwise a
        /// found certificate decides through its custom extension. Only without either does the
        /// agent config check run.
        /// </summary>
        private bool KeyAdded
        {
            get
            {
                if (Singleton<ConfigurationHelper>.Instance.DeploymentSettings.TryGetValue(KEY_TO_BE_ADDED, out string keyAdded))
                {
                    bool ok = bool.TryParse(keyAdded, out var isKeyAdded);
                    return ok && isKeyAdded;
                }

                if (_installedCertificate != null)
                {
                    return CertificateHelper.CheckIfHasCustomExtension(_installedCertificate, SecurityHelper.MyCertificateCustomOid);
                }

                return AgentInstallerTaskHandler.HasAgentConfigKey();
            }
        }

        /// <summary>
        /// Static, and a new command on each read: sets the mode flag, then navigates through the
        /// INavigationService from DependencyService.
        /// </summary>
        public static RelayCommand ChangeGeneralSettingsCommand =>
            new(_ => true, _ =>
            {
                Singleton<ConfigurationHelper>.Instance.DeploymentSettings[REINSTALL_CHANGE_SETTINGS_MODE] = string.Empty;
                Singleton<VideoOS.Installer.Framework.UI.Services.DependencyService>.Instance.GetRequiredService<INavigationService>().NavigateTo<ConfigViewModel>();
            });

        public static RelayCommand ChangeCertificateSettingsCommand =>
            new(_ => true, _ =>
            {
                Singleton<ConfigurationHelper>.Instance.DeploymentSettings[REINSTALL_CHANGE_SETTINGS_MODE] = string.Empty;
                Singleton<VideoOS.Installer.Framework.UI.Services.DependencyService>.Instance.GetRequiredService<INavigationService>().NavigateTo<SelectCertificateViewModel>();
            });

        /// <summary>
        /// An instance member because it reads KeyAdded; it opens the select page when a key exists
        /// and the add page otherwise.
        /// </summary>
        public RelayCommand ChangeSecureKeyCommand =>
            new(_ => true, _ =>
            {
                Singleton<ConfigurationHelper>.Instance.DeploymentSettings[REINSTALL_CHANGE_SETTINGS_MODE] = string.Empty;
                INavigationService navService = Singleton<VideoOS.Installer.Framework.UI.Services.DependencyService>.Instance.GetRequiredService<INavigationService>();
                if (KeyAdded)
                {
                    navService.NavigateTo<SelectKeyOnAgentViewModel>();
                }
                else
                {
                    navService.NavigateTo<AddKeyOnAgentViewModel>();
                }
            });

        public ReinstallSettingsViewModel()
        {
            _serverResourceNames = ComponentNames.ResourceNames[ComponentNames.Product.Service];
            _agentResourceNames = ComponentNames.ResourceNames[ComponentNames.Product.Agent];
            NavigationState.ButtonContinueText = Properties.Resources.Install;
        }

        /// <summary>
        /// Every selected product must match an installed product by name, and at least one product
        /// must be installed. An empty selection passes as long as anything is installed.
        /// </summary>
        public override bool CanNavigateTo()
        {
            var installedProducts = Singleton<ConfigurationHelper>.Instance.InstalledProducts;
            foreach (ProductDefinition product in Singleton<ConfigurationHelper>.Instance.SelectedProducts)
            {
                var installedProduct = installedProducts.FirstOrDefault(p => p.Name.Equals(product.Name));
                if (installedProduct == null)
                    return false;
            }
            return installedProducts.Any();
        }

        public override void OnNavigatedTo()
        {
            Singleton<ConfigurationHelper>.Instance.DeploymentSettings.Remove(REINSTALL_CHANGE_SETTINGS_MODE);
            var helper = Singleton<ConfigurationHelper>.Instance;
            // Goes through the setter, which updates _installLocation; the certificate lookups
            // below read that field, so this assignment must come first.
            InstallLocation = helper.InstallLocation;

            var products = helper.SelectedProducts;

            // aOptions stays null when the agent is not selected.
            _agentDefinition = products.FirstOrDefault(p => p.Name == _agentResourceNames.ProductName);
            AgentOptions aOptions = null;
            if (_agentDefinition != null)
            {
                aOptions = _agentDefinition.GetOptions<AgentOptions>();
                // A null or empty address in the options falls back to the address read from the
                // agent config.
                if (string.IsNullOrEmpty(aOptions.ServerAddress))
                {
                    ServerAddress = AgentInstallerTaskHandler.GetManagerServerAddressFromConfig();
                }
                else
                {
                    ServerAddress = aOptions.ServerAddress;
                }
            }

            _serverDefinition = products.FirstOrDefault(p => p.Name == _serverResourceNames.ProductName);
            if (_serverDefinition != null)
            {
                // A certificate selected earlier takes precedence; the lookups below run only when
                // none was selected.
                _installedCertificate = helper.SelectedCertificate;
                if (_installedCertificate == null)
                {
                    // Matches the recorded subject against valid LocalMachine\My certificates,
                    // case-insensitively, with or without the leading RDN type.
                    string installedSubject = SecurityHelper.GetInstalledCertificateSubject(_installLocation, _serverDefinition.RootFolder);
                    if (installedSubject != null)
                    {
                        var match = CertificateHelper.GetValidCertificates(StoreName.My, StoreLocation.LocalMachine, CertificateHelper.DefaultCertificateValidator)
                            .FirstOrDefault(c => string.Equals(SecurityHelper.RemoveLeadingRdnType(c.Subject), installedSubject, StringComparison.OrdinalIgnoreCase)
                                              || string.Equals(c.Subject, installedSubject, StringComparison.OrdinalIgnoreCase));
                        if (match != null)
                        {
                            _installedCertificate = match;
                        }
                    }

                    // Runs after the subject match and overrides it whenever a self-signed
                    // certificate is found.
                    X509Certificate2 cert = SecurityHelper.GetInstalledSelfSignedCertificate(_installLocation, _serverDefinition.RootFolder);
                    if (cert != null)
                    {
                        _installedCertificate = cert;
                    }

                    if (_agentDefinition != null && _installedCertificate != null && aOptions != null)
                    {
                        // Auto populate so that we can use the certificate when Agent is updated
                        aOptions.CertificateMode = "Current";
                    }

                    if (_serverDefinition != null)
                    {
                        // This line runs whenever no certificate was selected earlier, even if no
                        // certificate was found.
                        var sOptions = _serverDefinition.GetOptions<ServerOptions>();
                        sOptions.CertificateMode = "Current";
                    }
                }
            }
            else
            {
                // Without the server product, the certificate properties all go back to empty
                // strings.
                _installedCertificate = null;
            }

            // Notifies every display property only after all fields are set; base.OnNavigatedTo
            // runs last.
            OnPropertyChanged(nameof(Name));
            OnPropertyChanged(nameof(IssuerName));
            OnPropertyChanged(nameof(ExpirationDateString));
            OnPropertyChanged(nameof(Thumbprint));
            OnPropertyChanged(nameof(HasCertificateInfo));
            OnPropertyChanged(nameof(IsAgentOnly));
            base.OnNavigatedTo();
        }

        public override bool IsValid()
        {
            var helper = Singleton<ConfigurationHelper>.Instance;
            var products = helper.SelectedProducts;

            // Looks up the agent again and writes the current ServerAddress into its options
            // before the base check. Without the agent, nothing is written.
            _agentDefinition = products.FirstOrDefault(p => p.Name == _agentResourceNames.ProductName);
            if (_agentDefinition != null)
            {
                var aOptions = _agentDefinition.GetOptions<AgentOptions>();
                aOptions.ServerAddress = ServerAddress;
            }
            return base.IsValid();
        }
    }
}
