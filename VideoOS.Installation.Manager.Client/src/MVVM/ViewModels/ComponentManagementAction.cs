namespace VideoOS.Installation.Manager.Client.MVVM.ViewModels;

/// <summary>
/// The action a component management dialog confirms.
/// </summary>
public enum ComponentManagementAction
{
    Install,
    Update,
    Uninstall,
    RemovePatches
}
