/*
 * Backs the installer page where the user sets install options for the agent, server (service) and
 * client products. Edits to usernames, passwords and the manager server address are kept in fields
 * and also written into the matching ProductDefinition once OnNavigatedTo has fetched it from
 * ComponentsViewModel, while the install location is written into the shared ConfigurationHelper
 * singleton. A validate command checks the manager address's syntax and then sends an
 * authenticated HTTP POST to it, showing the outcome as an icon and tooltip. IsValid gates moving
 * on, and CanNavigateTo skips the page when every selected product is already installed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security;
using System.Threading.Tasks;
using System.Windows;
using Tulpep.ActiveDirectoryObjectPicker;
using VideoOS.Installer.Framework;
using VideoOS.Installer.Framework.Deployment;
using VideoOS.Installer.Framework.UI.Core;
using VideoOS.Installer.Framework.UI.Services;
using VideoOS.Installer.Framework.UI.ViewModel;
using VideoOS.Installer.Framework.Utilities;
using VideoOS.Platform.UI.Controls;

using XUM.Installer.InstallerTasks;

namespace XUM.Installer.ViewModels {
    /// <summary>
    /// Result of a manager address check: IsValid drives the status icon and Message becomes its
    /// tooltip. Ok is one shared instance, while FailedWithMessage builds a new failing result for
    /// each call.
    /// </summary>
    public record ValidationResult(bool IsValid, string Message = null) {
        public static ValidationResult Ok { get; private set; } = new ValidationResult(true, "Hostname exists.");

        public static ValidationResult FailedWithMessage(string message) {
            return new ValidationResult(false, message);
        }

    }

    /// <summary>
    /// The ConfigViewModel represents the Config UI.
    /// The Config UI is used to set install options for the selected products.
    /// </summary>
    public class ConfigViewModel : BaseViewModel {
        /// <summary>
        /// Resource names and definitions for the three products, each matched by ProductName. The
        /// definitions stay null until OnNavigatedTo finds them, and the property setters copy
        /// edits into them only when they are non-null.
        /// </summary>
        private ProductResourceNames _agentResourceNames;
        private ProductResourceNames _serverResourceNames;
        private ProductResourceNames _clientResourceNames;
        private ProductDefinition _agentDefinition;
        private ProductDefinition _serverDefinition;
        private ProductDefinition _clientDefinition;
        private bool _isValidating;
        private bool _isAgentSelected;
        private bool _isClientSelected;
        private bool _isServerSelected;
        private SecureString _agentPassword;
        private string _agentUsername;
        private string _serverUsername;
        private SecureString _serverPassword;
        private string _validateIconTooltip;
        private VideoOSIconSourceBase _validateIcon;
        #region Public properties
        public VideoOSIconSourceBase UserBrowseButton => new VideoOSIconBuiltInSource { Icon = VideoOSIconBuiltInSource.Icons.User };

        public VideoOSIconSourceBase BrowseButton => new VideoOSIconBuiltInSource { Icon = VideoOSIconBuiltInSource.Icons.Folder };

        public VideoOSIconSourceBase UserInfoIcon => new VideoOSIconBuiltInSource { Icon = VideoOSIconBuiltInSource.Icons.Information_Combined };

        public VideoOSIconSourceBase WarningIcon => new VideoOSIconBuiltInSource { Icon = VideoOSIconBuiltInSource.Icons.Warning_Combined };

        /// <summary>
        /// Derived from the two flags, so the agent and server setters also raise a change for this
        /// name; with agent on and server off it is true.
        /// </summary>
        public bool IsSingleAgentInstall => IsAgentSelected && !IsServerSelected;

        /// <summary>
        /// True while the address check is running; it is reset to false once the check returns.
        /// </summary>
        public bool IsValidating {
            get => _isValidating;
            set {
                if(_isValidating != value) {
                    _isValidating = value;
                    OnPropertyChanged(nameof(IsValidating));
                }
            }
        }

        public string ValidateIconTooltip {
            get => _validateIconTooltip;
            set {
                if(_validateIconTooltip != value) {
                    _validateIconTooltip = value;
                    OnPropertyChanged(nameof(ValidateIconTooltip));
                }
            }
        }

        public VideoOSIconSourceBase ValidateIcon {
            get => _validateIcon;
            set {
                if(!ReferenceEquals(_validateIcon, value)) {
                    _validateIcon = value;
                    OnPropertyChanged(nameof(ValidateIcon));
                }
            }
        }

        /// <summary>
        /// Copies the name into the agent definition only when that definition is already loaded; a
        /// value set earlier stays in the field and is not copied later.
        /// </summary>
        public string AgentUsername {
            get => _agentUsername;
            set {
                if(_agentUsername != value) {
                    _agentUsername = value;
                    if(_agentDefinition != null)
                        _agentDefinition.Username = AgentUsername;
                    OnPropertyChanged(nameof(AgentUsername));
                }
            }
        }
        public SecureString AgentPassword {
            get => _agentPassword;
            set {
                // SecureString is compared by reference, so a new instance holding the same
                // characters still counts as a change and is pushed to the definition.
                if(!ReferenceEquals(_agentPassword, value)) {
                    _agentPassword = value;
                    if(_agentDefinition != null)
                        _agentDefinition.Password = value;
                    OnPropertyChanged(nameof(AgentPassword));
                }
            }
        }

        public string ServerUsername {
            get => _serverUsername;
            set {
                if(_serverUsername != value) {
                    _serverUsername = value;
                    if(_serverDefinition != null)
                        _serverDefinition.Username = value;
                    OnPropertyChanged(nameof(ServerUsername));
                }
            }
        }

        /// <summary>
        /// Same forwarding rule as the agent password, but into the server definition.
        /// </summary>
        public SecureString ServerPassword {
            get => _serverPassword;
            set {
                if(!ReferenceEquals(_serverPassword, value)) {
                    _serverPassword = value;
                    if(_serverDefinition != null)
                        _serverDefinition.Password = value;
                    OnPropertyChanged(nameof(ServerPassword));
                }
            }
        }

        /// <summary>
        /// Computed on each read from the three flags.
        /// </summary>
        public bool IsAnySelected => IsAgentSelected || IsClientSelected || IsServerSelected;

        public bool IsAgentSelected {
            get => _isAgentSelected;
            set {
                if(_isAgentSelected != value) {
                    _isAgentSelected = value;
                    OnPropertyChanged(nameof(IsAgentSelected));
                    OnPropertyChanged(nameof(IsSingleAgentInstall));
                }
            }
        }
        public bool IsClientSelected {
            get => _isClientSelected;
            set {
                if(_isClientSelected != value) {
                    _isClientSelected = value;
                    OnPropertyChanged(nameof(IsClientSelected));
                }
            }
        }
        public bool IsServerSelected {
            get => _isServerSelected;
            set {
                if(_isServerSelected != value) {
                    _isServerSelected = value;
                    OnPropertyChanged(nameof(IsServerSelected));
                    OnPropertyChanged(nameof(IsSingleAgentInstall));
                }
            }
        }
        /// <summary>
        /// Gets or sets the install location.
        /// </summary>
        /// <value>
        /// The install location.
        /// </value>
        public string InstallLocation {
            get => _installLocation;
            set {
                if(_installLocation != value) {
                    _installLocation = value;
                    //Add to setting
                    Singleton<ConfigurationHelper>.Instance.InstallLocation = value;
                    OnPropertyChanged(nameof(InstallLocation));
                }
            }
        }

        /// <summary>
        /// Both start empty so the IsNullOrEmpty checks in the command, OnNavigatedTo and IsValid
        /// behave the same as they do after the user clears a field.
        /// </summary>
        private string _serverAddress = string.Empty;
        private string _installLocation = string.Empty;

        /// <summary>
        /// Gets or sets the server address.
        /// </summary>
        /// <value>
        /// The server address.
        /// </value>
        public string ManagerServerAddress {
            get => _serverAddress;
            set {
                if(_serverAddress != value) {
                    _serverAddress = value;
                    if(_agentDefinition != null)
                        _agentDefinition.GetOptions<AgentOptions>().ServerAddress = value;
                    OnPropertyChanged(nameof(ManagerServerAddress));
                }
            }
        }

        /// <summary>
        /// A new command is built on each get; it can run only when an address is entered. Continue
        /// is disabled for the length of the check and the old icon is cleared so a stale result is
        /// not shown.
        /// </summary>
        public RelayCommand ValidateManagerServerAddressCommand =>
            new RelayCommand(o => !string.IsNullOrEmpty(_serverAddress), async o => {
                IsValidating = true;
                ValidateIcon = null;
                NavigationState.CanMoveNext = false;
                var result = await ValidateManagerServerAddress();
                ValidateIconTooltip = result.Message;
                // Picks a green or red status icon from IsValid; the tooltip set just before
                // carries the reason.
                ValidateIcon = new VideoOSIconBuiltInSource { Icon = result.IsValid ? VideoOSIconBuiltInSource.Icons.StatusOk : VideoOSIconBuiltInSource.Icons.StatusError };
                IsValidating = false;
                NavigationState.CanMoveNext = true;
            });
        private async Task<ValidationResult> ValidateManagerServerAddress() {

            if(Uri.CheckHostName(_serverAddress) != UriHostNameType.Dns)
                return ValidationResult.FailedWithMessage("Invalid hostname syntax!");

            // When the server is installed in the same run and the address is judged local, no
            // request is sent, because nothing may be listening yet.
            if (IsServerSelected && NetworkHelper.IsLocalhost(_serverAddress))
                return ValidationResult.Ok;

            // The request authenticates with the agent account; null username or password just
            // gives a credential with empty parts.
            // Credentials are offered only for Negotiate and NTLM on this address.
            var uri = new UriBuilder("http", ManagerServerAddress, 5009, "/login/token").Uri;
            var credential = new NetworkCredential(AgentUsername, AgentPassword);
            var credentials = new CredentialCache();
            credentials.Add(uri, "Negotiate", credential);
            credentials.Add(uri, "NTLM", credential);
            // The handler and client are disposed when the method returns, so one pair serves
            // exactly one request.
            using var handler = new HttpClientHandler() { Credentials = credentials };
            using var client = new HttpClient(handler);

            try {
                // With a 3-second limit an unreachable host ends in an exception rather than a
                // long hang; its message then becomes the tooltip.
                client.Timeout = TimeSpan.FromSeconds(3);
                using var response = await client.PostAsync(uri, null);
                //Check if success (200 OK) or fail (404 NOT FOUND)
                if (response != null) {
                    // Any 2xx status counts as valid; other statuses report the server's reason
                    // phrase, for example "Not Found" for 404.
                    if (response.IsSuccessStatusCode)
                        return ValidationResult.Ok;
                    else 
                        return ValidationResult.FailedWithMessage(response.ReasonPhrase);
                }
            } catch(Exception ex) {
                Trace.WriteLine(ex);
                return ValidationResult.FailedWithMessage(ex.Message);
            }

            return ValidationResult.Ok;
        }

        /// <summary>
        /// If the picker is cancelled, GetUserFromWindowsObject returns null and the username is
        /// cleared.
        /// </summary>
        public RelayCommand BrowseUserServerCommand =>
            new RelayCommand(o => true, o => {
                ServerUsername = GetUserFromWindowsObject();
            });

        public RelayCommand BrowseUserAgentCommand =>
            new RelayCommand(o => true, o => {
                AgentUsername = GetUserFromWindowsObject();
            });


        /// <summary>
        /// Gets the browse command.
        /// </summary>
        /// <value>
        /// The browse command.
        /// </value>
        public RelayCommand BrowseCommand =>
            new RelayCommand(o => true, o => {
                // The dialog opens at the current install location; the location only changes when
                // the user confirms with OK.
                var browseFolderDialog = new System.Windows.Forms.FolderBrowserDialog {
                    InitialDirectory = InstallLocation
                };
                if(browseFolderDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                    InstallLocation = browseFolderDialog.SelectedPath;
                }
            });

        #endregion Public properties

        public ObservableCollection<VideoOSDropDownItem> Certificates { get; private set; } = new ObservableCollection<VideoOSDropDownItem>();

        /// <summary>
        /// The flags are set through their fields, so no change events fire during construction;
        /// OnNavigatedTo later replaces them with the real selection.
        /// </summary>
        public ConfigViewModel() {
            _agentResourceNames = ComponentNames.ResourceNames[ComponentNames.Product.Agent];
            _serverResourceNames = ComponentNames.ResourceNames[ComponentNames.Product.Service];
            _clientResourceNames = ComponentNames.ResourceNames[ComponentNames.Product.Client];
            _isAgentSelected = true;
            _isClientSelected = true;
            _isServerSelected = true;
            // Going through the setter writes the same value back into the singleton, which leaves
            // it unchanged.
            InstallLocation = Singleton<ConfigurationHelper>.Instance.InstallLocation;
        }

        /// <summary>
        /// Lets the user pick one user account. In a domain the search starts across all locations,
        /// otherwise on the local computer. The UPN is returned when present, else the plain name,
        /// and null when the dialog is not confirmed or nothing is selected.
        /// </summary>
        private string GetUserFromWindowsObject() {
            var pickerDialog = new DirectoryObjectPickerDialog();
            if (CredentialsHelper.IsInDomain()) {
                pickerDialog = new DirectoryObjectPickerDialog() {
                    MultiSelect = false,
                    DefaultLocations = Locations.All,
                    AllowedObjectTypes = ObjectTypes.Users,
                    AllowedLocations = Locations.All,
                };
            } else {
                pickerDialog = new DirectoryObjectPickerDialog() {
                    MultiSelect = false,
                    DefaultLocations = Locations.LocalComputer,
                    AllowedObjectTypes = ObjectTypes.Users,
                    AllowedLocations = Locations.All,
                };
            }
            var result = pickerDialog.ShowDialog();
            if (result == System.Windows.Forms.DialogResult.OK && (pickerDialog.SelectedObject != null)) {
                if (string.IsNullOrEmpty(pickerDialog.SelectedObject.Upn)) {
                    return pickerDialog.SelectedObject.Name;
                } else {
                    return pickerDialog.SelectedObject.Upn;
                }
            }
            return null;
        }

        /// <summary>
        /// Called when page is navigated to. Setup page data.
        /// </summary>
        public override void OnNavigatedTo() {
            // Definitions are looked up only while still null, so later visits keep the same
            // objects and any edits already copied into them.
            var componentsVM = Singleton<DependencyService>.Instance.GetRequiredService<ComponentsViewModel>();
            if (_agentDefinition == null) {
                _agentDefinition = componentsVM.Products.Where(p => p.ProductName == _agentResourceNames.ProductName).Select(s => s.ProductDefinition).FirstOrDefault();
                // For a non-user-account credential type the username shows the type's name, e.g.
                // the enum member's text; if the definition is missing, the null-conditional
                // yields a null username.
                if (_agentDefinition == null || _agentDefinition.SecurityDefinition.CredentialType != CredentialType.UserAccount) 
                    AgentUsername = _agentDefinition?.SecurityDefinition.CredentialType.ToString();
            }
            if (_serverDefinition == null) {
                _serverDefinition = componentsVM.Products.Where(p => p.ProductName == _serverResourceNames.ProductName).Select(s => s.ProductDefinition).FirstOrDefault();
                if (_serverDefinition == null || _serverDefinition.SecurityDefinition.CredentialType != CredentialType.UserAccount) 
                    ServerUsername = _serverDefinition?.SecurityDefinition.CredentialType.ToString();
            }
            if(_clientDefinition == null) {
                _clientDefinition = componentsVM.Products.Where(p => p.ProductName == _clientResourceNames.ProductName).Select(s => s.ProductDefinition).FirstOrDefault();
            }

            // Selection is recomputed on every visit from the components page: a product counts as
            // selected when it is either chosen or being reinstalled.
            IsClientSelected = componentsVM.Products.Where(p => p.ProductName == _clientResourceNames.ProductName).Any(p => p.IsSelected || p.IsReinstall);
            IsAgentSelected = componentsVM.Products.Where(p => p.ProductName == _agentResourceNames.ProductName).Any(p => p.IsSelected || p.IsReinstall);
            IsServerSelected = componentsVM.Products.Where(p => p.ProductName == _serverResourceNames.ProductName).Any(p => p.IsSelected || p.IsReinstall);

            // Prefills the address from existing configuration only when the field is empty, so a
            // value the user typed survives navigation; the chained assignment sets the agent
            // options and the property together.
            if(IsAgentSelected && string.IsNullOrEmpty(_serverAddress)) {
                ManagerServerAddress = _agentDefinition.GetOptions<AgentOptions>().ServerAddress = AgentInstallerTaskHandler.GetManagerServerAddressFromConfig();
            }

            // In the change-settings reinstall mode Continue reads Confirm; IsValid removes this
            // key once the page passes.
            if (Singleton<ConfigurationHelper>.Instance.DeploymentSettings.ContainsKey("REINSTALL_CHANGE_SETTINGS_MODE"))
                NavigationState.ButtonContinueText = Properties.Resources.Confirm;

            base.OnNavigatedTo();
        }

        /// <summary>
        /// Determines whether page is valid and move next is enabled.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if page is valid, otherwise (<c>false</c>).
        /// </returns>
        public override bool IsValid() {

            // Checks run in order and stop at the first failure. User errors show a message box
            // and return false, while a missing definition throws instead.
            if(string.IsNullOrEmpty(InstallLocation)) {
                DisplayValidationErrorMessage($"{Properties.Resources.InstallLocationEmpty}");
                return false;
            }

            // A missing folder is created now, so a path the user typed but that does not yet
            // exist is accepted; any creation error is logged and reported.
            if(!Directory.Exists(InstallLocation)) {
                try {
                    Directory.CreateDirectory(InstallLocation);
                } catch(Exception e) {
                    Trace.WriteLine($"Unable to create directory: {InstallLocation}. Exception: {e.Message}");
                    DisplayValidationErrorMessage($"{Properties.Resources.UnableToCreateDirectory}: {InstallLocation}");
                    return false;
                }
            }

            if(IsServerSelected && _serverDefinition == null)
                throw new ApplicationException($"No Server definition!");

            // The manager address is required only when the agent is installed; it is not checked
            // again here, only required to be non-empty.
            if(IsAgentSelected) {
                if(string.IsNullOrEmpty(ManagerServerAddress)) {
                    DisplayValidationErrorMessage($"{Properties.Resources.ServerAddressEmpty}");
                    return false;
                }
                if(_agentDefinition == null)
                    throw new ApplicationException($"No Agent definition!");
            }
            
            // The key is removed only after every check passes, so a failed attempt keeps the
            // Confirm label on the next try.
            if (Singleton<ConfigurationHelper>.Instance.DeploymentSettings.ContainsKey("REINSTALL_CHANGE_SETTINGS_MODE"))
                Singleton<ConfigurationHelper>.Instance.DeploymentSettings.Remove("REINSTALL_CHANGE_SETTINGS_MODE");

            return base.IsValid();
        }

        /// <summary>
        /// The page is shown when at least one selected product has no installed product with
        /// exactly the same name (case-sensitive). With no selected products, or all already
        /// installed, it returns false.
        /// </summary>
        public override bool CanNavigateTo() {
            var installedProducts = Singleton<ConfigurationHelper>.Instance.InstalledProducts;
            foreach (var product in Singleton<ConfigurationHelper>.Instance.SelectedProducts)
            {
                if (installedProducts.FirstOrDefault(p => p.Name.Equals(product.Name)) == null)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Header and title default to empty, so callers pass only the message; the dialog is owned
        /// by the main window and offers just OK.
        /// </summary>
        private void DisplayValidationErrorMessage(string message, string header = "", string title = "") {
            VideoOSMessageBox.Show(Application.Current.MainWindow, title, header, message, VideoOSMessageBox.Buttons.OK, VideoOSMessageBox.ResultButtons.OK, new VideoOSIconBuiltInSource { Icon = VideoOSIconBuiltInSource.Icons.Error_Combined });
        }
    }
}
