using System.Windows.Media;
using VideoOS.Installation.Manager.Plugins.Sdk;
using VideoOS.Installation.Manager.Plugins.VmsInstaller.Properties;
using VideoOS.Installation.Manager.Plugins.VmsInstaller.ViewModels;
using VideoOS.Installation.Manager.Plugins.VmsInstaller.Views;

namespace VideoOS.Installation.Manager.Plugins.VmsInstaller.Steps;

/// <summary>
/// Wizard step for data permission settings.
/// </summary>
internal sealed class DataPermissionStep : IWizardStep, IProgressAwareStep
{
    private readonly DataPermissionViewModel _viewModel;
    private DataPermissionView? _view;

    /// <summary>
    /// Initializes a new instance of the <see cref="DataPermissionStep"/> class.
    /// </summary>
    /// <param name="context">The wizard context.</param>
    public DataPermissionStep(IWizardContext context)
    {
        _viewModel = new DataPermissionViewModel(context.ProductName);
    }

    /// <summary>
    /// Gets the progress view model for this step.
    /// </summary>
    VmsViewModelBase IProgressAwareStep.ProgressViewModel => _viewModel;

    /// <inheritdoc />
    public string Title => Resources.DataPermissionTitle;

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
    public global::System.Windows.Controls.UserControl View => _view ??= new DataPermissionView(_viewModel);

    /// <inheritdoc />
    public void OnEntering(IWizardContext context)
    {
        // No preparation required.
    }

    /// <inheritdoc />
    public WizardStepValidationResult Validate()
    {
        // This step always passes, because a user is free to share usage data or not.
        return WizardStepValidationResult.Success;
    }

    /// <inheritdoc />
    public void OnLeaving(IWizardContext context, WizardStepDirection direction)
    {
        if (direction == WizardStepDirection.Forward)
        {
            // The choice is stored only on a forward move. Going back keeps the previous value in
            // the arguments.
            context.Arguments.ShareUsageData = _viewModel.ShareUsageData;
        }
    }
}
