using System.Windows.Media;
using VideoOS.Installation.Manager.Plugins.Sdk;
using VideoOS.Installation.Manager.Plugins.VmsInstaller.Properties;
using VideoOS.Installation.Manager.Plugins.VmsInstaller.ViewModels;
using VideoOS.Installation.Manager.Plugins.VmsInstaller.Views;

namespace VideoOS.Installation.Manager.Plugins.VmsInstaller.Steps;

/// <summary>
/// Wizard step for server configuration.
/// </summary>
internal sealed class ServerConfigurationStep : IWizardStep, IProgressAwareStep
{
    private readonly ServerConfigurationViewModel _viewModel;
    private ServerConfigurationView? _view;

    /// <summary>
    /// Initializes a new instance of the <see cref="ServerConfigurationStep"/> class.
    /// </summary>
    /// <param name="context">The wizard context.</param>
    public ServerConfigurationStep(IWizardContext context)
    {
        // The address is not copied into the context on leaving. The wizard reads it through the
        // ViewModel property.
        _viewModel = new ServerConfigurationViewModel();
    }

    /// <summary>
    /// Gets the progress view model for this step.
    /// </summary>
    VmsViewModelBase IProgressAwareStep.ProgressViewModel => _viewModel;

    /// <summary>
    /// Gets the server configuration view model (internal, for wizard integration).
    /// </summary>
    internal ServerConfigurationViewModel ViewModel => _viewModel;

    /// <inheritdoc />
    public string Title => Resources.ServerConfigurationTitle;

    /// <inheritdoc />
    public string PrimaryButtonText => Resources.Continue;

    /// <inheritdoc />
    public string SecondaryButtonText => Resources.Previous;

    /// <inheritdoc />
    public ImageSource? SecondaryButtonIcon => WizardActionIcons.PreviousArrow;

    /// <inheritdoc />
    public bool ShowStepProgress => true;

    /// <inheritdoc />
    public bool UseWizardBackground => false;

    /// <inheritdoc />
    public global::System.Windows.Controls.UserControl View => _view ??= new ServerConfigurationView(_viewModel);

    /// <inheritdoc />
    public void OnEntering(IWizardContext context)
    {
        // No preparation required.
    }

    /// <inheritdoc />
    public WizardStepValidationResult Validate()
    {
        // When this fails, the message tells an empty address apart from a malformed one.
        if (_viewModel.CanContinue)
        {
            return WizardStepValidationResult.Success;
        }

        // IsNullOrEmpty is used here, so an address made only of spaces counts as invalid rather
        // than as missing.
        var message = string.IsNullOrEmpty(_viewModel.ManagementServerAddress)
            ? Resources.ManagementServerAddressRequired
            : Resources.ManagementServerAddressInvalid;

        return WizardStepValidationResult.Failure(message);
    }

    /// <inheritdoc />
    public void OnLeaving(IWizardContext context, WizardStepDirection direction)
    {
        // No additional work needed.
    }
}
