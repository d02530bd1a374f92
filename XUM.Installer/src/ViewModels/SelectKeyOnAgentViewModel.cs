using VideoOS.Installer.Framework;
using VideoOS.Installer.Framework.Deployment;
using VideoOS.Installer.Framework.UI.Core;
using VideoOS.Installer.Framework.UI.Services;
using VideoOS.Installer.Framework.Utilities;

using XUM.Installer.InstallerTasks;

namespace XUM.Installer.ViewModels;
/// <summary>
/// View model for Agent Key Page
/// </summary>
public class SelectKeyOnAgentViewModel : BaseViewModel
{
    #region Public Fields
    public const string ADD_KEY_SCREEN = "ADD_KEY_SCREEN";
    #endregion Public Fields
    #region Private Fields

    private bool _addKey = true;

    private readonly ProductResourceNames _serverResourceNames;
    private readonly ProductResourceNames _agentResourceNames;
    #endregion Private Fields

    #region Public Constructors

    /// <summary>
    /// Constructor
    /// </summary>
    public SelectKeyOnAgentViewModel()
    {
        _serverResourceNames = ComponentNames.ResourceNames[ComponentNames.Product.Service];
        _agentResourceNames = ComponentNames.ResourceNames[ComponentNames.Product.Agent];
    }

    #endregion Public Constructors
    #region Public Properties

    /// <summary>
    /// Gets or sets if to include key
    /// </summary>
    public bool AddKey
    {
        get => _addKey;

        set
        {
            if (_addKey != value)
            {
                _addKey = value;
                OnPropertyChanged(nameof(AddKey));
            }
        }
    }

    #endregion Public Properties
    #region Public Methods

    /// <inheritdoc select="summary"/>
    /// <inheritdoc select="returns">True if NavigateTo is allowed; otherwise false.</inheritdoc>
    /// <inheritdoc select="remarks"/>
    public override bool CanNavigateTo()
    {
        var helper = Singleton<ConfigurationHelper>.Instance;
        var server = helper.SelectedProducts.FirstOrDefault(p => p.Name.Equals(_serverResourceNames.ProductName));
        // Shown only for an agent installed without the server, and only when the agent is new or
        // its settings are being changed.
        return (helper.SelectedProducts.FirstOrDefault(p => p.Name.Equals(_agentResourceNames.ProductName)) is not null) && server is null &&
            // The agent is a new install, or its settings are being changed on reinstall.
            (helper.InstalledProducts.FirstOrDefault(p => p.Name.Equals(_agentResourceNames.ProductName)) is null ||
                helper.DeploymentSettings.ContainsKey("REINSTALL_CHANGE_SETTINGS_MODE"));
    }

    /// <inheritdoc select="summary"/>
    /// <inheritdoc select="returns">True if view model state is valid; otherwise false.</inheritdoc>
    /// <inheritdoc select="remarks"/>
    public override bool IsValid()
    {
        var deploymentHelper = Singleton<ConfigurationHelper>.Instance;
        // The choice is recorded even when AddKey is true, stored as "True" or "False".
        deploymentHelper.DeploymentSettings[ADD_KEY_SCREEN] = AddKey.ToString();

        var agent = deploymentHelper.SelectedProducts.FirstOrDefault(p => p.Name.Equals(_agentResourceNames.ProductName));
        // Turning off AddKey switches the agent to certificate-authority mode; when AddKey is true
        // the existing mode is left unchanged.
        if (agent is not null && !AddKey)
        {
            agent.GetOptions<AgentOptions>().CertificateMode = "CertificateAuthority";

            // On a settings-change reinstall the flag is consumed and the wizard jumps to the
            // reinstall settings page, so returning false prevents the normal next step.
            if (deploymentHelper.DeploymentSettings.ContainsKey("REINSTALL_CHANGE_SETTINGS_MODE"))
            {
                deploymentHelper.DeploymentSettings.Remove("REINSTALL_CHANGE_SETTINGS_MODE");

                // Flag the fact that the key should not be added to secure comms on the agent.
                deploymentHelper.DeploymentSettings["KEY_TO_BE_ADDED"] = false.ToString();

                // Go to update screen
                var navigationService = Singleton<DependencyService>.Instance.GetRequiredService<INavigationService>();
                navigationService.NavigateTo<ReinstallSettingsViewModel>();
                return false;
            }
        }
        return base.IsValid();
    }


    #endregion Public Methods
}
