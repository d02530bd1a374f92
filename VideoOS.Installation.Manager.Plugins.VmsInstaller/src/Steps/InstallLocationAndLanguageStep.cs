using System.Windows.Media;
using VideoOS.Installation.Manager.Plugins.Sdk;
using VideoOS.Installation.Manager.Plugins.VmsInstaller.Properties;
using VideoOS.Installation.Manager.Plugins.VmsInstaller.ViewModels;
using VideoOS.Installation.Manager.Plugins.VmsInstaller.Views;

namespace VideoOS.Installation.Manager.Plugins.VmsInstaller.Steps;

/// <summary>
/// Wizard step for install location and language selection.
/// </summary>
internal sealed class InstallLocationAndLanguageStep : IWizardStep, IProgressAwareStep
{
    private readonly InstallLocationAndLanguageViewModel _viewModel;
    private InstallLocationAndLanguageView? _view;

    /// <summary>
    /// Initializes a new instance of the <see cref="InstallLocationAndLanguageStep"/> class.
    /// </summary>
    /// <param name="context">The wizard context.</param>
    public InstallLocationAndLanguageStep(IWizardContext context)
    {
        _viewModel = new InstallLocationAndLanguageViewModel();
    }

    /// <summary>
    /// Gets the progress view model for this step.
    /// </summary>
    VmsViewModelBase IProgressAwareStep.ProgressViewModel => _viewModel;

    /// <inheritdoc />
    public string Title => Resources.InstallLocationAndLanguageTitle;

    /// <inheritdoc />
    public string PrimaryButtonText => Resources.Install;

    /// <inheritdoc />
    public string SecondaryButtonText => Resources.Previous;

    /// <inheritdoc />
    public ImageSource? SecondaryButtonIcon => WizardActionIcons.PreviousArrow;

    /// <inheritdoc />
    public bool ShowStepProgress => true;

    /// <inheritdoc />
    public bool UseWizardBackground => false;

    /// <inheritdoc />
    public global::System.Windows.Controls.UserControl View => _view ??= new InstallLocationAndLanguageView(_viewModel);

    /// <inheritdoc />
    public void OnEntering(IWizardContext context)
    {
        // No preparation required.
    }

    /// <inheritdoc />
    public WizardStepValidationResult Validate()
    {
        // This check runs before OnLeaving, so invalid paths never reach the install arguments.
        if (!_viewModel.CanContinue)
        {
            // If the view model gives no specific error, an empty path is taken to be the reason.
            var message = _viewModel.InstallLocationError ?? Resources.PathCannotBeEmpty;
            return WizardStepValidationResult.Failure(message);
        }

        return WizardStepValidationResult.Success;
    }

    /// <inheritdoc />
    public void OnLeaving(IWizardContext context, WizardStepDirection direction)
    {
        if (direction == WizardStepDirection.Forward)
        {
            // The wizard drops these when the user comes back to this step, so leaving forward
            // again replaces them.
            context.Arguments.Append(_viewModel.BuildInstallArguments());
        }
    }
}
