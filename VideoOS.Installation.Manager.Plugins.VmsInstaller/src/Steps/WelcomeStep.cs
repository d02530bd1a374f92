/*
 * Shows the welcome page with a full-window background and an optional setup-guide button. The
 * guide link is read from OemManager.HelpLink on every access. Whether the link is blank decides
 * the secondary button's text and icon and whether the step handles its click. Clicking opens the
 * link through the shell. The step validates unconditionally and captures no data.
 */
using System;
using System.Diagnostics;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using VideoOS.Installation.Manager.Core.Oem;
using VideoOS.Installation.Manager.Plugins.Sdk;
using VideoOS.Installation.Manager.Plugins.VmsInstaller.Properties;
using VideoOS.Installation.Manager.Plugins.VmsInstaller.ViewModels;
using VideoOS.Installation.Manager.Plugins.VmsInstaller.Views;

namespace VideoOS.Installation.Manager.Plugins.VmsInstaller.Steps;

/// <summary>
/// Wizard step that shows the welcome page.
/// </summary>
internal sealed class WelcomeStep : IWizardStep, IProgressAwareStep
{
    private readonly WelcomeViewModel _viewModel;
    private WelcomeView? _view;
    /// <summary>
    /// Static, so every instance shares one icon. It is loaded on first use and, unlike the
    /// WizardActionIcons images, not frozen.
    /// </summary>
    private static ImageSource? _setupGuideIcon;

    public WelcomeStep(IWizardContext context)
    {
        _viewModel = new WelcomeViewModel(context.ProductName, context.SystemRequirements);
    }

    VmsViewModelBase IProgressAwareStep.ProgressViewModel => _viewModel;

    public string Title => Resources.WelcomeTitle;

    public string PrimaryButtonText => Resources.Continue;

    /// <summary>
    /// A blank or whitespace link makes both the text and the icon null and HandlesSecondaryAction
    /// false.
    /// </summary>
    public string? SecondaryButtonText => HasSetupGuideUri ? Resources.SetupGuide : null;

    public ImageSource? SecondaryButtonIcon => HasSetupGuideUri ? SetupGuideIcon : null;

    public bool HandlesSecondaryAction => HasSetupGuideUri;

    /// <summary>Cover image that spans the whole window behind the wizard chrome.</summary>
    public bool UseWizardBackground => true;

    private static ImageSource SetupGuideIcon => _setupGuideIcon ??= new BitmapImage(new Uri("pack://application:,,,/VideoOS.Installation.Manager.Plugins.VmsInstaller;component/Resources/Icons/open_in_new.png", UriKind.Absolute));

    private static string? SetupGuideUri => OemManager.HelpLink;

    private static bool HasSetupGuideUri => !string.IsNullOrWhiteSpace(SetupGuideUri);
    public global::System.Windows.Controls.UserControl View => _view ??= new WelcomeView(_viewModel);

    public void OnEntering(IWizardContext context)
    {
    }

    public WizardStepValidationResult Validate() => WizardStepValidationResult.Success;

    public void OnSecondaryAction(IWizardContext context)
    {
        var uri = SetupGuideUri;
        // The link is read again at click time and checked again, so a link that became blank
        // since the button was shown opens nothing.
        if (string.IsNullOrWhiteSpace(uri))
        {
            return;
        }

        // UseShellExecute lets the operating system open the link with its default handler; any
        // exception from the launch is discarded and the step keeps running.
        try
        {
            Process.Start(new ProcessStartInfo { FileName = uri, UseShellExecute = true });
        }
        catch (System.Exception)
        {
        }
    }

    public void OnLeaving(IWizardContext context, WizardStepDirection direction)
    {
        // The welcome page has no data to capture.
    }
}
