using System.Globalization;
using VideoOS.Installation.Manager.Core.Oem;
using VideoOS.Installation.Manager.Plugins.VmsInstaller.Properties;


namespace VideoOS.Installation.Manager.Plugins.VmsInstaller.ViewModels;

/// <summary>
/// View-model for the data-permission step.
/// </summary>
public sealed class DataPermissionViewModel : VmsViewModelBase
{
    /// <summary>
    /// This is the only stored state; DoNotShareUsageData is always its negation, so the two radio
    /// buttons can never both be checked.
    /// </summary>
    private bool _shareUsageData;

    public DataPermissionViewModel(string productName)
    {
        ProductName = productName;
    }

    /// <summary>Name of the product being installed.</summary>
    public string ProductName { get; }

    /// <summary>
    /// Display name of the product being installed: the brand name followed by the product name.
    /// </summary>
    public string ProductDisplayName =>
        $"{OemManager.BrandName} {ProductName}";

    /// <summary>Description text formatted with the brand name.</summary>
    public string HelpImproveDescription =>
        string.Format(CultureInfo.CurrentCulture,
            Properties.Resources.HelpImproveDescription, OemManager.BrandName);

    /// <summary>
    /// True when the operator has opted to share anonymous usage data.
    /// </summary>
    public bool ShareUsageData
    {
        get => _shareUsageData;
        set
        {
            if (_shareUsageData != value)
            {
                _shareUsageData = value;
                NotifyPropertyChanged();
                // The paired property is raised too, so the other radio button updates its check
                // state.
                NotifyPropertyChanged(nameof(DoNotShareUsageData));
            }
        }
    }

    /// <summary>
    /// True when the operator has chosen to not share anonymous usage data.
    /// </summary>
    public bool DoNotShareUsageData
    {
        get => !_shareUsageData;
        set
        {
            // Equal values mean the requested state differs from the current one: DoNotShare =
            // true while sharing is true requires a flip.
            if (_shareUsageData == value)
            {
                // Setting DoNotShare to false stores sharing = true, so clearing either radio
                // button selects the other option.
                _shareUsageData = !value;
                NotifyPropertyChanged();
                NotifyPropertyChanged(nameof(ShareUsageData));
            }
        }
    }

    /// <summary>Company's privacy policy URL to open when the operator clicks the privacy-policy link.</summary>
    public string? PrivacyPolicyUrl => OemManager.PrivacyPolicyUrl;

    /// <summary>True when a privacy policy URL is available.</summary>
    public bool HasPrivacyPolicyUrl => !string.IsNullOrWhiteSpace(PrivacyPolicyUrl);

    /// <summary>Text shown on the clickable privacy-policy hyperlink.</summary>
    public string PrivacyPolicyLinkText =>
        string.Format(CultureInfo.CurrentCulture, Properties.Resources.PrivacyPolicyLinkText, OemManager.CompanyName);

    /// <summary>Title shown in the data-permission help popup.</summary>
    public string DataPermissionTooltipTitle =>
        string.Format(CultureInfo.CurrentCulture, Properties.Resources.DataPermissionTooltipTitle, OemManager.CompanyName);
}
