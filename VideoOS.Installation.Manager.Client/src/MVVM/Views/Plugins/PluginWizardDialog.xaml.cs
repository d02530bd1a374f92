/*
 * Hosts a plugin wizard view model in a modal dialog and keeps the dialog's chrome, button texts
 * and action bar in step with it. When the DataContext changes, the handlers move from the old
 * view model to the new one, and the chrome, texts and actions are applied at once. Later
 * property-change and actions-changed events reapply only the part they affect. Clicks on the
 * default or custom buttons are passed to the view model's commands. Closing is guarded by
 * _allowClose: a close the view model asks for goes straight through, while any other close first
 * asks the user to confirm.
 */
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using VideoOS.Platform.UI.Controls;
using VideoOS.Installation.Manager.Client.MVVM.ViewModels.Plugins;
using VideoOS.Installation.Manager.Core.Oem;
using VideoOS.Installation.Manager.Client.Properties;
using VideoOS.Installation.Manager.Plugins.Sdk;

namespace VideoOS.Installation.Manager.Client.MVVM.Views.Plugins;

public partial class PluginWizardDialog : VideoOSDialog
{
  private PluginWizardViewModel? _viewModel;
  /// <summary>
  /// Set only just before a close that should not prompt, so OnWindowClosing lets it through.
  /// </summary>
  private bool _allowClose;

  public PluginWizardDialog(Window owner)
  {
    InitializeComponent();
    Owner = owner;
    DataContextChanged += OnDataContextChanged;
    Closing += OnWindowClosing;
  }

  private void OnDataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
  {
    // Detaches from the previous view model first, so a replaced view model can no longer drive
    // this dialog.
    if (_viewModel != null)
    {
      _viewModel.RequestClose -= OnRequestClose;
      _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
      _viewModel.ActionsChanged -= OnActionsChanged;
      _viewModel.RequestCloseWithConfirmation -= OnRequestCloseWithConfirmation;
    }

    // A DataContext of any other type leaves _viewModel null, and then no handlers are attached.
    _viewModel = e.NewValue as PluginWizardViewModel;
    if (_viewModel != null)
    {
      _viewModel.RequestClose += OnRequestClose;
      _viewModel.PropertyChanged += OnViewModelPropertyChanged;
      _viewModel.ActionsChanged += OnActionsChanged;
      _viewModel.RequestCloseWithConfirmation += OnRequestCloseWithConfirmation;

      // A null icon keeps whatever icon the window already has.
      if (_viewModel.WindowIcon != null)
      {
        Icon = _viewModel.WindowIcon;
      }

      ApplyChrome();
      UpdateButtonText();
      UpdateActionBar();
    }
  }

  private void ApplyChrome()
  {
    if (_viewModel == null)
    {
      return;
    }

    if (_viewModel.UseLargeDialogActions)
    {
      // The property is looked up by name on the runtime type; if no such property exists, the
      // dialog keeps its default action size.
      var dialogActionsSizeProperty = GetType().GetProperty("DialogActionsSize");
      if (dialogActionsSizeProperty != null)
      {
        dialogActionsSizeProperty.SetValue(this, Enum.Parse(dialogActionsSizeProperty.PropertyType, "Large"));
      }
    }

    ApplyStepBackground();

    SecondaryButton.IconSource = _viewModel.SecondaryButtonIcon is System.Windows.Media.Imaging.BitmapSource secondaryIconBitmap
      ? new VideoOSIconBitmapSource { BitmapSource = secondaryIconBitmap }
      : null;
  }

  private void ApplyStepBackground()
  {
    if (_viewModel == null)
    {
      return;
    }

    // A resource reference rather than a fixed brush, so the background follows resource changes;
    // the flag picks between the two brush keys.
    SetResourceReference(System.Windows.Controls.Control.BackgroundProperty,
      _viewModel.UseWizardBackground ? "VideoOSBrushN97" : "VideoOSBrushN100");
  }

  private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
  {
    if (e.PropertyName == nameof(PluginWizardViewModel.PrimaryButtonText) ||
        e.PropertyName == nameof(PluginWizardViewModel.SecondaryButtonText))
    {
      UpdateButtonText();
    }
    else if (e.PropertyName == nameof(PluginWizardViewModel.SecondaryButtonIcon))
    {
      // An icon change reruns the whole chrome step, which also reapplies the action size and the
      // background.
      ApplyChrome();
    }
    else if (e.PropertyName == nameof(PluginWizardViewModel.UseWizardBackground))
    {
      ApplyStepBackground();
    }
    else if (e.PropertyName == nameof(PluginWizardViewModel.HasCustomActions) ||
             e.PropertyName == nameof(PluginWizardViewModel.CustomActions))
    {
      UpdateActionBar();
    }
  }

  private void OnActionsChanged(object? sender, System.EventArgs e)
  {
    UpdateActionBar();
  }

  private void UpdateActionBar()
  {
    if (_viewModel == null)
      return;

    // Without custom actions, the default Secondary and Primary pair is restored and its text
    // refreshed from the view model.
    if (!_viewModel.HasCustomActions)
    {
      // The property is cleared before the new list is assigned, so it passes through null instead
      // of going straight from one list to the next.
      DialogActions = null;
      DialogActions = new List<VideoOSDialogActionBase> { SecondaryButton, PrimaryButton };
      UpdateButtonText();
      return;
    }

    var actions = new List<VideoOSDialogActionBase>();
    // One control per custom action, in the view model's order.
    foreach (var action in _viewModel.CustomActions)
    {
      actions.Add(CreateDialogAction(action));
    }

    DialogActions = null;
    DialogActions = actions;
  }

  private VideoOSDialogActionBase CreateDialogAction(WizardAction action)
  {
    // Any placement other than Left maps to Right.
    var placement = action.Placement == WizardActionPlacement.Left
      ? VideoOSDialogActionBase.Placements.Left
      : VideoOSDialogActionBase.Placements.Right;
    // Only a BitmapSource icon is wrapped; any other icon value gives no icon.
    var iconSource = action.Icon is System.Windows.Media.Imaging.BitmapSource iconBitmap
      ? new VideoOSIconBitmapSource { BitmapSource = iconBitmap }
      : null;

    switch (action.Style)
    {
      case WizardActionStyle.Primary:
        // Primary-style actions get no placement or icon, but they do carry ActivateOnSubmit.
        var primaryButton = new VideoOSDialogActionButtonPrimary
        {
          Text = action.Text,
          AutomationId = action.AutomationId,
          ActivateOnSubmit = action.ActivateOnSubmit
        };
        primaryButton.Click += (_, _) => ExecuteAction(action);
        return primaryButton;

      case WizardActionStyle.Secondary:
        var secondaryButton = new VideoOSDialogActionButtonSecondary
        {
          Text = action.Text,
          AutomationId = action.AutomationId,
          Placement = placement,
          IconSource = iconSource
        };
        secondaryButton.Click += (_, _) => ExecuteAction(action);
        return secondaryButton;

      default:
        var textButton = new VideoOSDialogActionButtonText
        {
          Text = action.Text,
          AutomationId = action.AutomationId,
          Placement = placement,
          IconSource = iconSource
        };
        textButton.Click += (_, _) => ExecuteAction(action);
        return textButton;
    }
  }

  private void ExecuteAction(WizardAction action)
  {
    // Advance and Back reuse the same commands as the default buttons, and Cancel cancels the
    // wizard without asking for confirmation.
    switch (action.Role)
    {
      case WizardActionRole.Advance:
        _viewModel?.PrimaryCommand.Execute(null);
        break;

      case WizardActionRole.Back:
        _viewModel?.SecondaryCommand.Execute(null);
        break;

      case WizardActionRole.Cancel:
        _viewModel?.CancelWizard();
        break;

      default:
        // Any other role runs the action's own command, but only when it exists and
        // CanExecute(null) returns true.
        if (action.Command != null && action.Command.CanExecute(null))
        {
          action.Command.Execute(null);
        }
        break;
    }
  }

  private void UpdateButtonText()
  {
    if (_viewModel == null)
      return;

    PrimaryButton.Text = _viewModel.PrimaryButtonText;
    SecondaryButton.Text = _viewModel.SecondaryButtonText;
  }

  private void OnRequestClose(object? sender, bool completed)
  {
    // Must be set before DialogResult, because setting DialogResult on a modal window closes it;
    // without the flag, OnWindowClosing would cancel that close and prompt the user.
    _allowClose = true;
    DialogResult = completed;
  }

  private void OnWindowClosing(object? sender, CancelEventArgs e)
  {
    if (_allowClose)
    {
      return;
    }

    // The current close is always cancelled here, even after the user confirms.
    e.Cancel = true;

    if (!ConfirmCloseWizard())
    {
      return;
    }

    _allowClose = true;
    // The wizard cancellation is queued to run after this handler returns, and because _allowClose
    // is now set, the next close attempt passes without asking again.
    Dispatcher.BeginInvoke(() => _viewModel?.CancelWizard());
  }

  private void OnRequestCloseWithConfirmation(object? sender, EventArgs e)
  {
    // Unlike OnWindowClosing, this path cancels the wizard straight away when the user confirms.
    if (ConfirmCloseWizard())
    {
      _viewModel?.CancelWizard();
    }
  }

  private bool ConfirmCloseWizard()
  {
    // The confirmation is owned by this dialog's owner when there is one, otherwise by this
    // dialog.
    var confirmDialog = new CommonConfirmDialog(
      Owner ?? this,
      string.Format(Properties.Resources.InstallationWizardTitle, OemManager.BrandName),
      string.Format(Properties.Resources.CloseWizardHeader, OemManager.BrandName),
      string.Format(Properties.Resources.CloseWizardBody, OemManager.BrandName),
      Properties.Resources.CloseWizardConfirm,
      Properties.Resources.Cancel,
      Properties.Resources.CloseWizard,
      false,
      false);

    // The overlay covers this dialog while the confirmation is open, and the finally block removes
    // it even if ShowDialog throws.
    DialogOverlayHelper.ShowOverlay(this);
    try
    {
      // Only an explicit true counts as confirmed; false or null means the wizard stays open.
      return confirmDialog.ShowDialog() == true;
    }
    finally
    {
      DialogOverlayHelper.HideOverlay(this);
    }
  }

  private void OnSecondaryButtonClick(object? sender, EventArgs e)
  {
    _viewModel?.SecondaryCommand.Execute(null);
  }

  private void OnPrimaryButtonClick(object? sender, EventArgs e)
  {
    _viewModel?.PrimaryCommand.Execute(null);
  }
}
