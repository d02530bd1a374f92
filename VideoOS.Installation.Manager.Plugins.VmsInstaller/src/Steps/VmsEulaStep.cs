/*
 * Shows license text taken from the wizard context in a view created on first use. Validation
 * always succeeds, and entering or leaving the step does nothing.
 */
using VideoOS.Installation.Manager.Plugins.Sdk;
using VideoOS.Installation.Manager.Plugins.VmsInstaller.Properties;
using VideoOS.Installation.Manager.Plugins.VmsInstaller.ViewModels;
using VideoOS.Installation.Manager.Plugins.VmsInstaller.Views;

namespace VideoOS.Installation.Manager.Plugins.VmsInstaller.Steps;

/// <summary>
/// Wizard step that displays the End-User License Agreement.
/// </summary>
internal sealed class VmsEulaStep : IWizardStep
{
    private readonly VmsEulaViewModel _viewModel;
    private VmsEulaView? _view;

    public VmsEulaStep(IWizardContext context)
    {
        // The content is captured once, at construction.
        _viewModel = new VmsEulaViewModel(context.EulaContent);
    }

    public string Title => Resources.EulaTitle;

    public string PrimaryButtonText => Resources.Accept;

    public string SecondaryButtonText => Resources.Close;

    /// <summary>
    /// Returns true, so the secondary Close button is flagged as one that closes the wizard instead
    /// of going back.
    /// </summary>
    public bool SecondaryActionClosesWizard => true;

    public bool ShowStepProgress => true;
    public global::System.Windows.Controls.UserControl View => _view ??= new VmsEulaView(_viewModel);

    public void OnEntering(IWizardContext context)
    {
    }

    public WizardStepValidationResult Validate() => WizardStepValidationResult.Success;

    public void OnLeaving(IWizardContext context, WizardStepDirection direction)
    {
    }
}
