using System.Runtime.CompilerServices;
using VideoOS.Installation.Manager.Core.Oem;
using VideoOS.Installation.Manager.Plugins.VmsInstaller.Properties;

namespace VideoOS.Installation.Manager.Plugins.VmsInstaller.ViewModels;

/// <summary>
/// Holds the EULA title and RTF content, exposed for XAML binding.
/// </summary>
public sealed class VmsEulaViewModel
{
    public VmsEulaViewModel(string rtfContent)
    {
        RtfContent = rtfContent;
    }

    /// <summary>
    /// The title is rebuilt on every read, so it always shows the current company name from the OEM
    /// settings.
    /// </summary>
    public string EulaTitle => string.Format(Resources.AcceptCompanyEula, OemManager.CompanyName);

    public string RtfContent { get; }
}
