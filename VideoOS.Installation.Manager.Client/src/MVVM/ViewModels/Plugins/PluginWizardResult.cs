namespace VideoOS.Installation.Manager.Client.MVVM.ViewModels.Plugins;

/// <summary>
/// How a plug-in wizard ended; it counts as cancelled until it completes.
/// </summary>
public enum PluginWizardResult
{
    Cancelled,
    Completed
}
