using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using VideoOS.Installation.Manager.Client.Plugins;
using VideoOS.Installation.Manager.Client.Properties;
using VideoOS.Installation.Manager.MVVM;
using VideoOS.Installation.Manager.Plugins.Sdk;
using WizardStep = VideoOS.Installation.Manager.Plugins.Sdk.IWizardStep;

namespace VideoOS.Installation.Manager.Client.MVVM.ViewModels.Plugins;

/// <param name="ShowStepProgress">
/// Whether the wizard's step-progress indicator should be available to this wizard. Each step
/// must still opt in through <see cref="IWizardStep.ShowStepProgress"/>.
/// </param>
/// <param name="UseLargeDialogActions">
/// When <c>true</c>, the title bar and the required Install/Next and Previous/Cancel buttons are
/// presented as one button-style dialog control instead of separate title and footer rows.
/// </param>
/// <param name="UseWizardBackground">
/// Whether the wizard's built-in plugin surface should be available to this wizard. Each step
/// must still opt in through <see cref="IWizardStep.UseWizardBackground"/>.
/// </param>
public sealed record PluginWizardChrome(
    string? WindowTitle = null,
    bool ShowStepProgress = false,
    bool UseLargeDialogActions = false,
    bool UseWizardBackground = false)
{
    /// <summary>
    /// Standard wizard window: <see cref="PluginWizardViewModel.ProductName"/> as the title and
    /// no step-progress.
    /// </summary>
    public static PluginWizardChrome Default { get; } = new();
}

/// <summary>
/// Drives the Manager's shared plugin wizard: runs a plugin's <see cref="WizardStep"/>s in order,
/// handling Previous/Next navigation, progress display and whether the last step has been
/// reached. Knows nothing about what the steps do — that is the plugin's job.
///
/// The window always has two buttons: a primary one that advances (<c>Install</c> on the last
/// step) and a secondary one that goes back (<c>Previous</c>, or <c>Cancel</c> on the first step).
/// </summary>
public sealed class PluginWizardViewModel : ViewModelBase
{
    private readonly IReadOnlyList<WizardStep> _steps;
    private readonly IWizardContext _context;
    private readonly PluginWizardChrome _chrome;
    private UserControl? _currentView;
    private int _currentIndex = -1;
    private string _currentTitle = string.Empty;
    private string? _validationMessage;
    private string _secondaryButtonText = string.Empty;
    private ImageSource? _secondaryButtonIcon;
    private string _primaryButtonText = string.Empty;
    private bool _isAdvancing;
    private bool _isClosed;
    private readonly Stack<int> _argumentCounts = new();
    private INotifyWizardActionsChanged? _actionsChangedSource;

    public PluginWizardViewModel(
        string productName,
        IReadOnlyList<WizardStep> steps,
        IWizardContext context,
        ImageSource? windowIcon = null,
        PluginWizardChrome? chrome = null)
    {
        ProductName = productName;
        WindowIcon = windowIcon;
        _chrome = chrome ?? PluginWizardChrome.Default;
        // A null steps list is rejected here. An empty list is not, and it still fails when
        // MoveTo(0) indexes it.
        _steps = steps ?? throw new ArgumentNullException(nameof(steps));
        _context = context ?? throw new ArgumentNullException(nameof(context));

        PrimaryCommand = new RelayCommand<object>(_ => true, _ => GoNext());
        SecondaryCommand = new RelayCommand<object>(_ => true, _ => GoSecondary());

        // The wizard opens on the first step with a forward entry. OnEntering of step 0 therefore
        // runs during construction, before any handlers are attached.
        MoveTo(0, WizardStepDirection.Forward);
    }

    /// <summary>Raised when the wizard finishes or is cancelled — <c>true</c> if it completed.</summary>
    public event EventHandler<bool>? RequestClose;

    /// <summary>
    /// Raised when the current step's secondary action should close the wizard only after the
    /// user confirms.
    /// </summary>
    public event EventHandler? RequestCloseWithConfirmation;

    public string ProductName { get; }

    /// <summary>
    /// The window's title. Falls back to <see cref="ProductName"/> when the wizard's chrome
    /// doesn't name one.
    /// </summary>
    public string WindowTitle => _chrome.WindowTitle ?? ProductName;

    /// <summary>
    /// Whether the shell's step-progress header should be shown. Both the wizard's
    /// chrome and the current step must opt in.
    /// </summary>
    public bool ShowStepProgress => _chrome.ShowStepProgress && (CurrentStep?.ShowStepProgress ?? false);

    /// <summary>
    /// Whether this wizard uses the large dialog action layout instead of the standard title bar
    /// and footer.
    /// </summary>
    public bool UseLargeDialogActions => _chrome.UseLargeDialogActions;

    /// <summary>
    /// Whether the shell background is available. Both the wizard's chrome and the
    /// current step must opt in.
    /// </summary>
    public bool UseWizardBackground => _chrome.UseWizardBackground && (CurrentStep?.UseWizardBackground ?? false);

    /// <summary>The image of the window icon; <c>null</c> when not supplied by the host.</summary>
    public ImageSource? WindowIcon { get; }

    /// <summary>
    /// Whether the current step supplies custom primary actions.
    /// </summary>
    public bool HasCustomActions => CurrentStep?.ProvidesCustomActions ?? false;

    /// <summary>
    /// Custom primary actions for the current step.
    /// </summary>
    public IReadOnlyList<WizardAction> CustomActions =>
        CurrentStep is { ProvidesCustomActions: true } step
            ? step.GetCustomActions()
            : Array.Empty<WizardAction>();

    /// <summary>Progress through the wizard as a percentage.</summary>
    public double WizardProgress => _steps.Count == 0 ? 0 : (double)_currentIndex / _steps.Count * 100;

    /// <summary>For each step, whether it has been completed. Drives the step-progress segments.</summary>
    public IReadOnlyList<bool> ProgressSegments => _steps.Select((_, index) => index < _currentIndex).ToArray();

    /// <summary>
    /// The outcome of the wizard.
    /// </summary>
    public PluginWizardResult Result { get; private set; }

    /// <summary>Command backing the bottom <c>Previous</c> / <c>Cancel</c> button.</summary>
    public ICommand SecondaryCommand { get; }

    /// <summary>Command backing the bottom <c>Next</c> / <c>Install</c> button.</summary>
    public ICommand PrimaryCommand { get; }

    /// <summary>The view of the step currently shown in the content area.</summary>
    public UserControl? CurrentView
    {
        get => _currentView;
        private set { _currentView = value; NotifyPropertyChanged(); }
    }

    /// <summary>Title of the current step, shown above its content.</summary>
    public string CurrentTitle
    {
        get => _currentTitle;
        private set { _currentTitle = value; NotifyPropertyChanged(); }
    }

    /// <summary>
    /// A message shown when Next is blocked by validation; <c>null</c> when there is nothing to show.
    /// </summary>
    public string? ValidationMessage
    {
        get => _validationMessage;
        private set { _validationMessage = value; NotifyPropertyChanged(); NotifyPropertyChanged(nameof(HasValidationMessage)); }
    }

    public bool HasValidationMessage => !string.IsNullOrEmpty(ValidationMessage);

    /// <summary>Label on the bottom secondary button — <c>Previous</c>, <c>Cancel</c> or the step's override.</summary>
    public string SecondaryButtonText
    {
        get => _secondaryButtonText;
        private set { _secondaryButtonText = value; NotifyPropertyChanged(); }
    }

    /// <summary>
    /// Optional image drawn inside the secondary button; <c>null</c> when the step has none.
    /// Supplied by the step itself, like <see cref="SecondaryButtonText"/>.
    /// </summary>
    public ImageSource? SecondaryButtonIcon
    {
        get => _secondaryButtonIcon;
        private set { _secondaryButtonIcon = value; NotifyPropertyChanged(); }
    }

    /// <summary>Label on the bottom primary button — <c>Next</c>, <c>Install</c> or the step's override.</summary>
    public string PrimaryButtonText
    {
        get => _primaryButtonText;
        private set { _primaryButtonText = value; NotifyPropertyChanged(); }
    }

    /// <summary>
    /// Going back is only allowed past the first step. On step 0 the secondary button becomes
    /// Cancel instead.
    /// </summary>
    private bool CanGoBack => _currentIndex > 0;

    private WizardStep? CurrentStep
        => _currentIndex >= 0 && _currentIndex < _steps.Count ? _steps[_currentIndex] : null;

    /// <summary>
    /// With no steps this compares against -1. It is only reached once a step is current.
    /// </summary>
    private bool IsLastStep => _currentIndex == _steps.Count - 1;

    /// <summary>
    /// This is async void because it is a command handler, so exceptions from ValidateAsync or step
    /// callbacks are not caught here.
    /// </summary>
    private async void GoNext()
    {
        // While validation is awaiting, the flag drops repeated clicks, so one step is never
        // validated or left twice in parallel.
        if (_isAdvancing)
        {
            return;
        }

        var current = _steps[_currentIndex];
        var index = _currentIndex;
        _isAdvancing = true;
        try
        {
            // Validation runs before OnLeaving. A failed check keeps the user on the step and
            // shows the message without leaving it.
            var validation = await current.ValidateAsync();
            if (_isClosed || _currentIndex != index)
            {
                return;
            }

            if (!validation.IsValid)
            {
                ValidationMessage = validation.Message;
                return;
            }
        }
        finally
        {
            // The flag is cleared before OnLeaving and MoveTo run. Only the awaited validation is
            // guarded against re-entry.
            _isAdvancing = false;
        }

        // OnLeaving runs on the last step too, before the wizard closes as completed.
        _argumentCounts.Push((_context.Arguments as WizardArgumentsBuilder)?.Count ?? 0);
        current.OnLeaving(_context, WizardStepDirection.Forward);

        if (IsLastStep)
        {
            // Result is set before RequestClose, so handlers of that event read the final outcome.
            Result = PluginWizardResult.Completed;
            RequestClose?.Invoke(this, true);
            return;
        }

        MoveTo(_currentIndex + 1, WizardStepDirection.Forward);
    }

    /// <summary>
    /// Routes the secondary button. When the current step reports
    /// <see cref="WizardStep.HandlesSecondaryAction"/>, the step handles the action itself. When it
    /// reports <see cref="WizardStep.SecondaryActionClosesWizard"/>, the wizard closes only after the
    /// user confirms. Otherwise Previous goes back a step, and on the first step the same button
    /// cancels the wizard.
    /// </summary>
    private void GoSecondary()
    {
        // The step's own handling takes priority. After that comes a confirmed close, then back
        // navigation, and finally cancel.
        var step = _steps[_currentIndex];
        if (step.HandlesSecondaryAction)
        {
            step.OnSecondaryAction(_context);
            return;
        }

        if (step.SecondaryActionClosesWizard)
        {
            RequestCloseWithConfirmation?.Invoke(this, EventArgs.Empty);
            return;
        }

        if (CanGoBack)
        {
            // The step is told it is being left backward before the previous step is entered.
            _steps[_currentIndex].OnLeaving(_context, WizardStepDirection.Backward);
            // The previous step adds its arguments again when it is left forward again.
            if (_argumentCounts.TryPop(out var count))
                (_context.Arguments as WizardArgumentsBuilder)?.RemoveFrom(count);
            MoveTo(_currentIndex - 1, WizardStepDirection.Backward);
            return;
        }

        Cancel();
    }

    private void Cancel()
    {
        // Result is set before the event fires so that listeners see Cancelled.
        _isClosed = true;
        Result = PluginWizardResult.Cancelled;
        RequestClose?.Invoke(this, false);
    }

    /// <summary>
    /// Cancels the wizard as if the user chose to cancel it. Used by the shell when the host
    /// window is closed, so the result reflects the close.
    /// </summary>
    public void CancelWizard() => Cancel();

    /// <summary>
    /// The order here matters. The old step's subscription is removed first, so events from a step
    /// no longer shown never refresh the action row. Then the new step is entered and the bound
    /// properties are raised.
    /// </summary>
    private void MoveTo(int index, WizardStepDirection direction)
    {
        // Detach from the previous step before attaching to the new one.
        DetachActionsChanged();

        _currentIndex = index;
        // The index is assigned before the step is read. IsLastStep, CanGoBack and CurrentStep all
        // depend on it below.
        var step = _steps[index];

        // Leftover validation is cleared before OnEntering, so a message set there is shown.
        ValidationMessage = null;
        // The subscription is attached after OnEntering, so action changes made while entering are
        // covered by the refresh at the end instead.
        step.OnEntering(_context);
        AttachActionsChanged(step);

        CurrentView = step.View;
        CurrentTitle = step.Title;
        // A step's own label overrides the defaults. Otherwise the last step shows Install, and
        // every other step shows Next.
        PrimaryButtonText = step.PrimaryButtonText ?? (IsLastStep ? Resources.Install : Resources.Next);
        // The default is Previous when back navigation is possible, and Cancel on the first step.
        SecondaryButtonText = step.SecondaryButtonText ?? (CanGoBack ? Resources.Previous : Resources.Cancel);
        SecondaryButtonIcon = step.SecondaryButtonIcon;

        // These computed properties depend on the current index or step and have no setter of
        // their own, so they are raised explicitly.
        NotifyPropertyChanged(nameof(WizardProgress));
        NotifyPropertyChanged(nameof(ProgressSegments));
        NotifyPropertyChanged(nameof(ShowStepProgress));
        NotifyPropertyChanged(nameof(UseWizardBackground));
        NotifyPropertyChanged(nameof(HasCustomActions));
        NotifyPropertyChanged(nameof(CustomActions));
        ActionsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Hooks up <see cref="INotifyWizardActionsChanged"/> on the new step so the action row can
    /// react to button changes while the step is shown.
    /// </summary>
    private void AttachActionsChanged(WizardStep step)
    {
        // Only steps that implement the interface are tracked. Otherwise the source stays null and
        // detaching does nothing.
        if (step is INotifyWizardActionsChanged changed)
        {
            _actionsChangedSource = changed;
            changed.ActionsChanged += OnStepActionsChanged;
        }
    }

    private void DetachActionsChanged()
    {
        if (_actionsChangedSource != null)
        {
            _actionsChangedSource.ActionsChanged -= OnStepActionsChanged;
            _actionsChangedSource = null;
        }
    }

    /// <summary>
    /// The step's custom actions may have changed while the index stayed the same, so only the
    /// action-related properties are refreshed.
    /// </summary>
    private void OnStepActionsChanged(object? sender, EventArgs e)
    {
        NotifyPropertyChanged(nameof(HasCustomActions));
        NotifyPropertyChanged(nameof(CustomActions));
        ActionsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Raised when the wizard should refresh its custom-action row (different step, or its own
    /// actions changed).
    /// </summary>
    public event EventHandler? ActionsChanged;
}
