/*
 * Supplies the welcome page bindings: a product name and requirements list fixed at construction,
 * plus a logo, a requirements URL and a launch command drawn from OemManager. The logo and the
 * command are created on first access and cached. The command opens the URL through the shell.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Media.Imaging;
using VideoOS.Installation.Manager.Core.Oem;
using VideoOS.Installation.Manager.Plugins.Sdk;
using VideoOS.Installation.Manager.Plugins.VmsInstaller.Properties;

namespace VideoOS.Installation.Manager.Plugins.VmsInstaller.ViewModels;

/// <summary>
/// View model for the welcome page shown at the beginning of the installation wizard.
/// </summary>
public sealed class WelcomeViewModel : VmsViewModelBase
{
    private BitmapImage _companyLogo;
    private RelayCommand _openSystemRequirementsCommand;

    public WelcomeViewModel(string productName, IReadOnlyList<WizardSystemRequirement> systemRequirements)
    {
        ProductName = productName;
        SystemRequirements = systemRequirements;
    }

    /// <summary>
    /// Gets the name of the product being installed.
    /// </summary>
    public string ProductName { get; }

    /// <summary>
    /// Decoded from the stored image string on the first read only. Later reads return the same
    /// bitmap.
    /// </summary>
    public BitmapImage CompanyLogo => _companyLogo ??= OemExtensionsHelper.GetBitmapFromResourceObject(OemManager.CompanyLogoWithNameBase64);

    /// <summary>
    /// The product name is uppercased with invariant rules, so the result does not depend on the
    /// current culture.
    /// </summary>
    public string InstallerSubtitle => string.Format(Resources.WelcomeSubtitle, ProductName.ToUpperInvariant());

    public string WelcomeDescription => string.Format(Resources.WelcomeDescription, ProductName);

    public IReadOnlyList<WizardSystemRequirement> SystemRequirements { get; }

    /// <summary>
    /// HasSystemRequirements and HasNoSystemRequirements are exact opposites, derived from the same
    /// count.
    /// </summary>
    public bool HasSystemRequirements => SystemRequirements.Count > 0;

    public bool HasNoSystemRequirements => SystemRequirements.Count == 0;

    public string SystemRequirementsUrl => OemManager.SystemRequirementsUrl;

    public bool HasSystemRequirementsUrl => !string.IsNullOrWhiteSpace(SystemRequirementsUrl);

    /// <summary>
    /// The command is created once. Each run reads the URL again and does nothing when it is blank
    /// or whitespace.
    /// </summary>
    public RelayCommand OpenSystemRequirementsCommand => _openSystemRequirementsCommand ??= new RelayCommand(() =>
    {
        var uri = SystemRequirementsUrl;
        if (string.IsNullOrWhiteSpace(uri))
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo { FileName = uri, UseShellExecute = true });
        }
        catch (System.Exception)
        {
            // Best effort: launching the default browser should never break the wizard.
        }
    });
}
