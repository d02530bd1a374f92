#region

using System.Collections.ObjectModel;
using System.Linq;
using VideoOS.Installation.Manager.Plugins.VmsInstaller.Properties;

#endregion

namespace VideoOS.Installation.Manager.Plugins.VmsInstaller.ViewModels;

/// <summary>
///     View model for a single requirement check result.
/// </summary>
public sealed class RequirementResultItemViewModel : VmsViewModelBase
{
    /// <summary>
    ///     The name of the requirement being checked (e.g., "Windows Version").
    /// </summary>
    public string RequirementName { get; set; } = string.Empty;

    /// <summary>
    ///     The expected value (e.g., "Windows 10/11 Pro/Enterprise, Windows Server 2016/2019/2022/2025 (64-bit)").
    /// </summary>
    public string? ExpectedValue { get; set; }

    /// <summary>
    ///     The actual value found (e.g., "Windows 11 Enterprise").
    /// </summary>
    private string? _actualValue;

    /// <summary>
    /// Unlike IsChecking, this setter notifies even when the value is unchanged.
    /// </summary>
    public string? ActualValue
    {
        get => _actualValue;
        set
        {
            _actualValue = value;
            NotifyPropertyChanged(nameof(ActualValue));
        }
    }

    /// <summary>
    ///     True while the requirement check is running. Starts true.
    /// </summary>
    private bool _isChecking = true;

    public bool IsChecking
    {
        get => _isChecking;
        set
        {
            // IsComplete and StatusText derive from IsChecking and must be notified with it.
            // IsWarning also reads IsComplete and is raised here too.
            if (_isChecking != value)
            {
                _isChecking = value;
                NotifyPropertyChanged(nameof(IsChecking));
                NotifyPropertyChanged(nameof(IsComplete));
                NotifyPropertyChanged(nameof(StatusText));
                NotifyPropertyChanged(nameof(IsWarning));
            }
        }
    }

    /// <summary>
    ///     True once the check has completed and the requirement passed; only
    ///     meaningful when <see cref="IsComplete" /> is true.
    /// </summary>
    private bool _isSatisfied;

    public bool IsSatisfied
    {
        get => _isSatisfied;
        set
        {
            // StatusText and IsWarning depend on this value. IsCritical has no notification, so it
            // should be set before the item is shown.
            if (_isSatisfied != value)
            {
                _isSatisfied = value;
                NotifyPropertyChanged(nameof(IsSatisfied));
                NotifyPropertyChanged(nameof(StatusText));
                NotifyPropertyChanged(nameof(IsWarning));
            }
        }
    }

    /// <summary>
    ///     True if the requirement is critical and must be satisfied to continue.
    ///     False if it is a warning and continuation is allowed.
    /// </summary>
    public bool IsCritical { get; set; } = true;

    private string? _errorMessage;

    public string? ErrorMessage
    {
        get => _errorMessage;
        set
        {
            _errorMessage = value;
            NotifyPropertyChanged(nameof(ErrorMessage));
        }
    }

    /// <summary>
    ///     True once the check has completed (see <see cref="IsChecking" />), pass or fail.
    /// </summary>
    public bool IsComplete => !IsChecking;

    /// <summary>
    ///     Status text shown for this item: empty while still checking, otherwise
    ///     Resources.StatusPass / StatusWarning / StatusFail.
    /// </summary>
    public string StatusText
    {
        get
        {
            if (IsChecking)
                return string.Empty;
            if (IsSatisfied)
                return Resources.StatusPass;
            // A failed non-critical item reads as a warning. A failed critical item reads as a
            // failure.
            return IsCritical ? Resources.StatusFail : Resources.StatusWarning;
        }
    }

    /// <summary>
    ///     True if this item failed but is a warning rather than a critical failure,
    ///     allowing the user to continue anyway.
    /// </summary>
    public bool IsWarning => IsComplete && !IsSatisfied && !IsCritical;
}

/// <summary>
///     View model for host requirements check (validation).
/// </summary>
public sealed class HostRequirementsViewModel : VmsViewModelBase
{
    /// <summary>
    /// Starts in the checking state, so StatusSummary shows Resources.Checking until a caller
    /// clears it.
    /// </summary>
    private bool _isChecking = true;
    private bool _allSatisfied;

    private string? _errorMessage;

    /// <summary>
    ///     The host name of the server being validated.
    /// </summary>
    public string HostName { get; set; } = string.Empty;

    /// <summary>
    ///     The IP address of the server being validated.
    /// </summary>
    public string IpAddress { get; set; } = string.Empty;

    /// <summary>
    ///     True while a validation check is in progress.
    /// </summary>
    public bool IsChecking
    {
        get => _isChecking;
        set
        {
            if (_isChecking != value)
            {
                _isChecking = value;
                NotifyPropertyChanged(nameof(IsChecking));
                NotifyPropertyChanged(nameof(IsComplete));
                NotifyPropertyChanged(nameof(StatusSummary));
            }
        }
    }

    /// <summary>
    ///     True if the validation check has completed.
    /// </summary>
    public bool IsComplete => !IsChecking;

    /// <summary>
    ///     True if all requirements are satisfied and the validation passed.
    /// </summary>
    public bool AllSatisfied
    {
        get => _allSatisfied;
        set
        {
            if (_allSatisfied != value)
            {
                _allSatisfied = value;
                NotifyPropertyChanged(nameof(AllSatisfied));
                NotifyPropertyChanged(nameof(StatusSummary));
            }
        }
    }

    /// <summary>
    ///     Error message displayed when the host cannot be reached or validated.
    /// </summary>
    public string? ErrorMessage
    {
        get => _errorMessage;
        set
        {
            // Setting a non-empty message makes HasError true. That turns HasCriticalFailures true
            // and makes StatusSummary show the message regardless of the item results.
            _errorMessage = value;
            NotifyPropertyChanged(nameof(ErrorMessage));
            NotifyPropertyChanged(nameof(HasError));
            NotifyPropertyChanged(nameof(StatusSummary));
        }
    }

    /// <summary>
    ///     True if the validation encountered an error (e.g., host unreachable, validation failed).
    /// </summary>
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    /// <summary>
    ///     True if any critical requirements have failed (which should prevent continuation).
    /// </summary>
    public bool HasCriticalFailures => HasError || Requirements.Any(r => !r.IsSatisfied && r.IsCritical);

    /// <summary>
    ///     True if only warnings (non-critical failures) exist, allowing continuation with warnings.
    /// </summary>
    public bool HasWarningFailuresOnly => !HasCriticalFailures && Requirements.Any(r => !r.IsSatisfied && !r.IsCritical);

    /// <summary>
    ///     A summary of the validation status (e.g., "(3/5)" or "Checking...").
    /// </summary>
    public string StatusSummary
    {
        get
        {
            if (IsChecking)
                return Resources.Checking;

            // An error takes precedence over the count. With no requirements and no error, the
            // summary is "(0/0)".
            if (HasError)
                return ErrorMessage!;

            // Counts satisfied items of every severity. With 3 passed, 1 warning and 1 failure out
            // of 5, the summary is "(3/5)".
            var satisfied = Requirements.Count(r => r.IsSatisfied);
            return $"({satisfied}/{Requirements.Count})";
        }
    }

    /// <summary>
    ///     List of requirement-specific error messages for failed requirements.
    /// </summary>
    public IEnumerable<string> FailedRequirementMessages
    {
        get
        {
            // An error replaces the per-item messages entirely.
            if (HasError)
                return new[] { ErrorMessage }!;

            // Failed items without a message are skipped, so this list can be shorter than the
            // failure count. Items still checking are included.
            return Requirements
                   .Where(r => !r.IsSatisfied && !string.IsNullOrEmpty(r.ErrorMessage))
                   .Select(r => r.ErrorMessage!);
        }
    }

    /// <summary>
    ///     Whether the requirements panel is expanded to show detailed information.
    /// </summary>
    private bool _isExpanded;

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (_isExpanded != value)
            {
                _isExpanded = value;
                NotifyPropertyChanged(nameof(IsExpanded));
            }
        }
    }

    /// <summary>
    ///     Collection of individual requirement check results.
    /// </summary>
    public ObservableCollection<RequirementResultItemViewModel> Requirements { get; set; } = [];
}
