/*
 * Wraps a requirements-check view model that the step builds from the wizard context and listens
 * to. When the view model reports a change to one of its status properties, the step raises
 * ActionsChanged so the host can call GetCustomActions again and rebuild the buttons.
 * GetCustomActions returns no buttons while checking, a Close-ending set when the install cannot
 * proceed, and otherwise a Continue-ending set. Validate applies the same two states to block
 * advancing. Only on a forward exit does the step hand the eligible host names to the host
 * services.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using VideoOS.Installation.Manager.Plugins.Sdk;
using VideoOS.Installation.Manager.Plugins.VmsInstaller.Properties;
using VideoOS.Installation.Manager.Plugins.VmsInstaller.ViewModels;
using VideoOS.Installation.Manager.Plugins.VmsInstaller.Views;

namespace VideoOS.Installation.Manager.Plugins.VmsInstaller.Steps;

/// <summary>
/// Wizard step for system requirements check.
/// </summary>
internal sealed class SystemRequirementsStep : IWizardStep, IProgressAwareStep, INotifyWizardActionsChanged
{
    private readonly SystemRequirementsViewModel _viewModel;
    /// <summary>
    /// Created on the first read of View with its DataContext set to the shared view model, then
    /// reused on every later read.
    /// </summary>
    private SystemRequirementsView? _view;

    /// <summary>
    /// Initializes a new instance of the <see cref="SystemRequirementsStep"/> class.
    /// </summary>
    /// <param name="context">The wizard context.</param>
    public SystemRequirementsStep(IWizardContext context)
    {
        // Every input is read from the context once, here; later changes to the context's hosts or
        // requirements are not seen by this view model.
        _viewModel = new SystemRequirementsViewModel(
            hostServices: context.HostServices,
            componentName: context.ProductName,
            version: context.ProductVersion,
            hosts: context.SelectedHosts,
            systemRequirements: context.SystemRequirements,
            logger: context.Logger);

        // This subscription is what keeps the custom buttons in step with the check's progress,
        // through OnViewModelPropertyChanged.
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
    }

    /// <summary>
    /// Gets the progress view model for this step.
    /// </summary>
    VmsViewModelBase IProgressAwareStep.ProgressViewModel => _viewModel;

    /// <summary>
    /// Raised when step-specific actions change.
    /// </summary>
    public event EventHandler? ActionsChanged;

    /// <inheritdoc />
    public string Title => Resources.SystemRequirementsCheck;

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
    public global::System.Windows.Controls.UserControl View => _view ??= new SystemRequirementsView { DataContext = _viewModel };

    /// <inheritdoc />
    public bool ProvidesCustomActions => true;

    /// <inheritdoc />
    public IReadOnlyList<WizardAction> GetCustomActions()
    {
        // While the check is running the list is empty, whatever the other flags say.
        if (_viewModel.IsChecking)
        {
            return Array.Empty<WizardAction>();
        }

        // Buttons are added left to right in the order the host lists them; each one also carries
        // its own Placement.
        var actions = new List<WizardAction>();

        // When the install cannot go ahead, the set ends with Close, which has the Cancel role,
        // and has neither Previous nor Continue.
        if (_viewModel.CannotProceed)
        {
            // The link is added only when a requirements URL is set, so a blank URL leaves just
            // Export and Close.
            if (_viewModel.HasSystemRequirementsUrl)
            {
                actions.Add(new WizardAction
                {
                    // A link to the OEM system requirements page.
                    Text = Resources.SystemRequirements,
                    Icon = WizardActionIcons.OpenInNew,
                    Style = WizardActionStyle.Text,
                    Placement = WizardActionPlacement.Left,
                    Role = WizardActionRole.Command,
                    Command = _viewModel.OpenSystemRequirementsCommand,
                    AutomationId = "_buttonSysReqLink",
                });
            }

            actions.Add(CreateExportAction());
            actions.Add(new WizardAction
            {
                Text = Resources.Close, Style = WizardActionStyle.Primary, Placement = WizardActionPlacement.Right, Role = WizardActionRole.Cancel,
                ActivateOnSubmit = true,
                AutomationId = "_buttonClose"
            });

            return actions;
        }

        // If some hosts failed but the install can still proceed, the link takes the left slot in
        // place of Previous. If there are no failed hosts, or the URL is blank, Previous with the
        // Back role is shown.
        if (_viewModel.HasFailedHosts && _viewModel.HasSystemRequirementsUrl)
        {
            actions.Add(new WizardAction
            {
                Text = Resources.SystemRequirements,
                Icon = WizardActionIcons.OpenInNew,
                Style = WizardActionStyle.Text,
                Placement = WizardActionPlacement.Left,
                Role = WizardActionRole.Command,
                Command = _viewModel.OpenSystemRequirementsCommand,
                AutomationId = "_buttonSysReqLink",
            });
        }
        else
        {
            actions.Add(new WizardAction
            {
                Text = Resources.Previous,
                Icon = WizardActionIcons.PreviousArrow,
                Style = WizardActionStyle.Text,
                Placement = WizardActionPlacement.Left,
                Role = WizardActionRole.Back,
                AutomationId = "_buttonPrevious",
            });
        }

        // The export button appears in both branches. Continue carries the Advance role and is
        // triggered by the submit key.
        actions.Add(CreateExportAction());
        actions.Add(new WizardAction
        {
            Text = Resources.Continue, Style = WizardActionStyle.Primary, Placement = WizardActionPlacement.Right, Role = WizardActionRole.Advance,
            ActivateOnSubmit = true,
            AutomationId = "_buttonContinue"
        });

        return actions;
    }

    /// <summary>
    /// Builds a new action on each call. It is bound to the view model's export-menu command and
    /// uses the chevron icon.
    /// </summary>
    private WizardAction CreateExportAction()
    {
        return new WizardAction
        {
            Text = Resources.ExportReport,
            Icon = WizardActionIcons.ChevronDown, Style = WizardActionStyle.Secondary,
            Placement = WizardActionPlacement.Right,
            Role = WizardActionRole.Command,
            Command = _viewModel.ShowExportMenuCommand,
            AutomationId = "_buttonExportReport",
        };
    }

    /// <summary>
    /// Only the six listed property names trigger a refresh; changes to any other view model
    /// property leave the buttons as they are.
    /// </summary>
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Raise ActionsChanged when properties that affect button visibility change
        if (e.PropertyName == nameof(SystemRequirementsViewModel.IsChecking) ||
            e.PropertyName == nameof(SystemRequirementsViewModel.IsComplete) ||
            e.PropertyName == nameof(SystemRequirementsViewModel.CanProceed) ||
            e.PropertyName == nameof(SystemRequirementsViewModel.CannotProceed) ||
            e.PropertyName == nameof(SystemRequirementsViewModel.HasFailedHosts) ||
            e.PropertyName == nameof(SystemRequirementsViewModel.HasFailures))
        {
            // With no subscriber attached, nothing is raised.
            ActionsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <inheritdoc />
    public void OnEntering(IWizardContext context)
    {
        // No preparation required.
    }

    /// <inheritdoc />
    public WizardStepValidationResult Validate()
    {
        // The checking test comes first, so a running check reports CheckingHosts even if
        // CannotProceed is also true.
        if (_viewModel.IsChecking)
        {
            return WizardStepValidationResult.Failure(Resources.CheckingHosts);
        }

        if (_viewModel.CannotProceed)
        {
            return WizardStepValidationResult.Failure(Resources.CannotProceedWithInstallation);
        }

        return WizardStepValidationResult.Success;
    }

    /// <inheritdoc />
    public Task<WizardStepValidationResult> ValidateAsync()
    {
        // Runs the synchronous check and wraps its result in an already completed task.
        return Task.FromResult(Validate());
    }

    /// <inheritdoc />
    public void OnLeaving(IWizardContext context, WizardStepDirection direction)
    {
        // Going back leaves the host services' eligible hosts unchanged.
        if (direction == WizardStepDirection.Forward)
        {
            context.HostServices.SetEligibleHosts(_viewModel.EligibleHostNames);
        }
    }
}
