/*
 * A step supplies a title and a view, reacts when it is entered or left, and reports whether the
 * user may move on. Most members have default bodies, so a step overrides only what it uses.
 * Title, View, OnEntering, Validate and OnLeaving have no default and must be implemented.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media;

namespace VideoOS.Installation.Manager.Plugins.Sdk
{
    /// <summary>
    /// A step in the wizard
    /// </summary>
    public interface IWizardStep
    {
        string Title { get; }

        UserControl View { get; }

        string? PrimaryButtonText => null;

        string? SecondaryButtonText => null;

        ImageSource? SecondaryButtonIcon => null;

        bool ShowStepProgress => false;

        bool UseWizardBackground => false;

        bool HandlesSecondaryAction => false;

        void OnSecondaryAction(IWizardContext context)
        {
        }

        bool SecondaryActionClosesWizard => false;

        bool ProvidesCustomActions => false;

        /// <summary>
        /// By default a step has no custom actions, so it returns the shared empty array.
        /// </summary>
        IReadOnlyList<WizardAction> GetCustomActions()
        {
            return Array.Empty<WizardAction>();
        }

        void OnEntering(IWizardContext context);

        /// <summary>
        /// The default wraps Validate's result in a completed task, so a step that overrides only
        /// Validate still works when ValidateAsync is awaited.
        /// </summary>
        Task<WizardStepValidationResult> ValidateAsync()
        {
            return Task.FromResult(Validate());
        }

        WizardStepValidationResult Validate();

        void OnLeaving(IWizardContext context, WizardStepDirection direction);
    }
}
