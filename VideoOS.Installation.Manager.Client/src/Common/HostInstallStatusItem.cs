namespace VideoOS.Installation.Manager.Client.Common;

using System.Collections.ObjectModel;
using VideoOS.Installation.Manager;
using VideoOS.Installation.Manager.MVVM;
using VideoOS.Installation.Manager.Client.Properties;

/// <summary>
/// Per-host row in the install status view; its outcome drives the flags, grouping and sort order
/// below.
/// </summary>
internal class HostInstallStatusItem : ViewModelBase
{
    public string HostName { get; set; } = string.Empty;
    public string IpAddress { get; set; } = string.Empty;
    public ObservableCollection<ComponentInstallStatusItem> Components
    {
        get => _components;
        // Setting a new collection refreshes the joined names, but adding to or removing from the
        // existing collection does not; call UpdateComponentsDisplay after such edits.
        set
        {
            _components = value;
            UpdateComponentsDisplay();
        }
    }

    private string _componentsDisplay = string.Empty;
    public string ComponentsDisplay => _componentsDisplay;

    public void UpdateComponentsDisplay()
    {
        // Create comma-separated string directly from collection
        var componentNames = new List<string>(Components.Count);
        foreach (var component in Components)
        {
            componentNames.Add(component.ComponentName);
        }
        // For example, components "A" and "B" give "A, B"; an empty collection gives an empty
        // string.
        _componentsDisplay = string.Join(", ", componentNames);
        NotifyPropertyChanged(nameof(ComponentsDisplay));
    }

    private ObservableCollection<ComponentInstallStatusItem> _components = new();

    public InstallOutcome Outcome
    {
        get => _outcome;
        // Every derived flag reads Outcome, so each one is raised here; a new flag that depends on
        // Outcome must be added to this list as well.
        set
        {
            _outcome = value;
            NotifyPropertyChanged(nameof(Outcome));
            NotifyPropertyChanged(nameof(IsSuccess));
            NotifyPropertyChanged(nameof(IsError));
            NotifyPropertyChanged(nameof(IsSkipped));
            NotifyPropertyChanged(nameof(IsPending));
            NotifyPropertyChanged(nameof(IsComplete));
            NotifyPropertyChanged(nameof(IsWaiting));
        }
    }

    private InstallOutcome _outcome;

    public string ErrorMessage
    {
        get => _errorMessage;
        // HasError is derived from this value, so it is raised together with it.
        set
        {
            _errorMessage = value;
            NotifyPropertyChanged(nameof(ErrorMessage));
            NotifyPropertyChanged(nameof(HasError));
        }
    }

    private string _errorMessage = string.Empty;
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            _isExpanded = value;
            NotifyPropertyChanged(nameof(IsExpanded));
        }
    }

    private bool _isExpanded;

    /// <summary>Installation progress 0–100 for this host.</summary>
    public double Progress
    {
        get => _progress;
        set
        {
            _progress = value;
            NotifyPropertyChanged(nameof(Progress));
        }
    }

    private double _progress;

    /// <summary>Progress message displayed under the progress bar (e.g. "Downloading 45.6 MB" or "Installing...").</summary>
    public string ProgressText
    {
        get => _progressText;
        set
        {
            _progressText = value;
            NotifyPropertyChanged(nameof(ProgressText));
        }
    }

    private string _progressText = string.Empty;

    /// <summary>True when the host task has started installing components (leaves "Waiting to install" state).</summary>
    public bool IsInstalling
    {
        get => _isInstalling;
        // IsWaiting depends on this flag as well as on Outcome, so it is raised from both setters.
        set
        {
            _isInstalling = value;
            NotifyPropertyChanged(nameof(IsInstalling));
            NotifyPropertyChanged(nameof(IsWaiting));
        }
    }

    private bool _isInstalling;

    /// <summary>True while the host is pending and has not started installing.</summary>
    public bool IsWaiting => IsPending && !IsInstalling;

    /// <summary>True if we've received at least one RemoteInstallationTaskUpdate for this host (used to show real component names for older servers).</summary>
    public bool HasReceivedTaskUpdate { get; set; }
    
    // Outcome property helpers
    public bool IsSuccess => Outcome == InstallOutcome.Success;
    public bool IsError => Outcome == InstallOutcome.Error;
    public bool IsSkipped => Outcome == InstallOutcome.DidNotStart;
    public bool IsPending => Outcome == InstallOutcome.Pending;
    /// <summary>
    /// Anything other than Pending counts as complete only for these three outcomes; any other enum
    /// value is neither pending nor complete.
    /// </summary>
    public bool IsComplete => Outcome == InstallOutcome.Success || Outcome == InstallOutcome.Error || Outcome == InstallOutcome.DidNotStart;
    
    // Grouping properties for installation results details
    public string DetailsGroupName => Outcome switch
    {
        InstallOutcome.Error => Resources.ToFix,
        InstallOutcome.DidNotStart => Resources.DidNotStart,
        InstallOutcome.Success => Resources.GoodToGo,
        _ => string.Empty
    };
    
    /// <summary>
    /// Returns the sort order for outcome: Error=0, DidNotStart=1, Success=2
    /// </summary>
    public int OutcomeSortOrder => Outcome switch
    {
        InstallOutcome.Error => 0,
        InstallOutcome.DidNotStart => 1,
        InstallOutcome.Success => 2,
        _ => 3
    };
    
}
