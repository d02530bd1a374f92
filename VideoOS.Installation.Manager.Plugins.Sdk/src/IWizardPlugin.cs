using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Size = System.Windows.Size;

namespace VideoOS.Installation.Manager.Plugins.Sdk
{
    /// <summary>
    /// Wizard plugin contract to be implemented by plug-in component installation wizards.
    /// </summary>
    public interface IWizardPlugin
    {
        /// <summary>
        /// Identifies the plugin to the host. Unlike the members below, it has no default.
        /// </summary>
        string Id { get; }

        /// <summary>
        /// Optional icon used as the wizard window icon (taskbar/Alt-Tab).
        /// </summary>
        ImageSource? WindowIcon => null;

        /// <summary>
        /// Optional icon used inside the wizard UI for the component (library/detail surfaces).
        /// </summary>
        ImageSource? ComponentIcon => null;

        /// <summary>
        /// Optional window title. Prefer leaving null/whitespace to keep Installation Manager title + component icon.
        /// </summary>
        string? WindowTitle => null;

        /// <summary>
        /// These flags default to off, so the host's default appearance applies unless a plugin
        /// opts in.
        /// </summary>
        bool UseHostBrandedTitle => false;
        bool ShowStepProgress => false;
        bool UseLargeDialogActions => false;
        bool UseWizardBackground => false;

        /// <summary>
        /// Called with the host-supplied context. The returned order is the order in which steps
        /// are shown.
        /// </summary>
        IReadOnlyList<IWizardStep> CreateSteps(IWizardContext context);
    }

    /// <summary>
    /// Represents an action that should be displayed in the wizard's footer button area.
    /// </summary>
    public sealed class WizardAction
    {
        /// <summary>
        /// Image content displayed in the action.
        /// </summary>
        public ImageSource? Icon { get; init; }

        /// <summary>
        /// Never null by default. An action that is built without text shows an empty label.
        /// </summary>
        public string Text { get; init; } = string.Empty;

        /// <summary>
        /// Command to invoke when the action is activated.
        /// </summary>
        public ICommand? Command { get; init; }

        /// <summary>
        /// Visual style hint for the action button.
        /// </summary>
        public WizardActionStyle Style { get; init; } = WizardActionStyle.Text;

        /// <summary>
        /// Placement within the footer.
        /// </summary>
        public WizardActionPlacement Placement { get; init; } = WizardActionPlacement.Right;

        /// <summary>
        /// The host interprets certain roles itself, e.g. Back or Cancel.
        /// </summary>
        public WizardActionRole Role { get; init; } = WizardActionRole.Command;

        /// <summary>
        /// Whether the action is activated on submit.
        /// </summary>
        public bool ActivateOnSubmit { get; init; }

        /// <summary>
        /// Optional automation id when the surface is rendered by a UI host.
        /// </summary>
        public string? AutomationId { get; init; }
    }

    /// <summary>
    /// Describes the visual emphasis for a custom wizard action.
    /// </summary>
    public enum WizardActionStyle
    {
        /// <summary>
        /// Primary filled button.
        /// </summary>
        Primary,

        /// <summary>
        /// Secondary filled button.
        /// </summary>
        Secondary,

        /// <summary>
        /// Text button without a fill.
        /// </summary>
        Text
    }

    /// <summary>
    /// Describes placement within the footer for custom wizard actions.
    /// </summary>
    public enum WizardActionPlacement
    {
        /// <summary>
        /// Positioned on the left-hand side of the footer.
        /// </summary>
        Left,

        /// <summary>
        /// Positioned on the right-hand side of the footer.
        /// </summary>
        Right
    }

    /// <summary>
    /// Semantic action role for the host interpretation when the user activates this action.
    /// </summary>
    public enum WizardActionRole
    {
        /// <summary>
        /// Move the wizard forward to the next step.
        /// </summary>
        Advance,

        /// <summary>
        /// Move back to the previous wizard step.
        /// </summary>
        Back,

        /// <summary>
        /// Cancel the wizard.
        /// </summary>
        Cancel,

        /// <summary>
        /// Plugin specific action executed through <see cref="WizardAction.Command"/>.
        /// </summary>
        Command,
    }

    /// <summary>
    /// Raised when the step's custom actions change.
    /// </summary>
    public interface INotifyWizardActionsChanged
    {
        /// <summary>
        /// Raise this when GetCustomActions would return a different list, so the host knows to
        /// query it again.
        /// </summary>
        event EventHandler? ActionsChanged;
    }
}
