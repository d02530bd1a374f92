using VideoOS.Installation.Manager.Plugins.VmsInstaller.ViewModels;

namespace VideoOS.Installation.Manager.Plugins.VmsInstaller.Steps;

/// <summary>
/// Install step that provides a progress view model to the host.
/// </summary>
internal interface IProgressAwareStep
{
    /// <summary>
    /// The host wizard reads this step's progress and results through this view model.
    /// </summary>
    VmsViewModelBase ProgressViewModel { get; }
}
