namespace VideoOS.Installation.Manager.Client.MVVM.ViewModels;

/// <summary>
/// Which components tab the preview panel shows a component for.
/// </summary>
public enum PreviewPanelSource
{
    AvailablePatches,
    AvailableVersions,
    UpToDate
}
