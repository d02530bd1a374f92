using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace VideoOS.Installation.Manager.Plugins.VmsInstaller.ViewModels;

/// <summary>
/// Base class for VMS wizard step view models. Provides INotifyPropertyChanged implementation
/// and wizard step progress tracking properties.
/// </summary>
public abstract class VmsViewModelBase : INotifyPropertyChanged
{
    /// <summary>
    /// Occurs when a property value changes.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Gets the zero-based index of the current step (excluding the Welcome step).
    /// Use this to calculate progress: (StepIndex / TotalSteps) * 100
    /// </summary>
    public int WizardStepIndex { get; protected set; }

    /// <summary>
    /// Gets the total number of steps (excluding the Welcome step).
    /// </summary>
    public int WizardTotalSteps { get; protected set; }

    /// <summary>
    /// Gets the progress percentage (0-100) based on the current step position.
    /// </summary>
    public double WizardProgress => WizardTotalSteps > 0 ? (double)WizardStepIndex / WizardTotalSteps * 100 : 0;

    /// <summary>
    /// Sets the wizard step position. Called internally by the wizard framework.
    /// </summary>
    internal void SetWizardPosition(int stepIndex, int totalSteps)
    {
        // Both values are set before any notification goes out, so a listener reading
        // WizardProgress sees a matching index and total.
        WizardStepIndex = stepIndex;
        WizardTotalSteps = totalSteps;
        NotifyPropertyChanged(nameof(WizardStepIndex));
        NotifyPropertyChanged(nameof(WizardTotalSteps));
        // WizardProgress has no setter of its own, so it is raised here by hand. For example,
        // index 2 of 4 gives 50.
        NotifyPropertyChanged(nameof(WizardProgress));
    }

    /// <summary>
    /// Notifies listeners that a property value has changed.
    /// </summary>
    /// <param name="propertyName">Name of the property that changed. Automatically populated by compiler.</param>
    protected void NotifyPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        // A null name is passed through as it stands, which WPF reads as "every property changed".
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
