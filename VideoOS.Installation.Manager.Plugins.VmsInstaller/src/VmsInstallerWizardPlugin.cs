/*
 * Wizard plugin that supplies the install-wizard steps and icons for its product family.
 * CreateSteps always adds the welcome, license and data-permission steps. It adds the
 * system-requirements step only when the context declares requirements, and the
 * server-configuration step only when a management server is required, logging each skip. It ends
 * with the location and language step and then numbers the progress-aware steps.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using VideoOS.Installation.Manager.Plugins.Sdk;
using VideoOS.Installation.Manager.Plugins.VmsInstaller.Steps;

namespace VideoOS.Installation.Manager.Plugins.VmsInstaller;

/// <summary>
/// Wizard payload plugin that drives the install-wizard sequence for VMS-family products.
/// </summary>
[WizardPlugin]
public sealed class VmsInstallerWizardPlugin : IWizardPlugin
{
    /// <summary>Stable identifier of this plugin.</summary>
    public const string PLUGIN_ID = "VmsInstaller";

    /// <summary>
    /// Icons are created on first access and cached in these fields, so each getter builds its
    /// bitmap at most once per plugin instance.
    /// </summary>
    private System.Windows.Media.ImageSource? _windowIcon;
    private System.Windows.Media.ImageSource? _componentIcon;

    /// <inheritdoc />
    public string Id => PLUGIN_ID;

    public System.Windows.Media.ImageSource? WindowIcon =>
        _windowIcon ??= LoadIcon("Logo.png");

    public System.Windows.Media.ImageSource? ComponentIcon =>
        _componentIcon ??= LoadIcon("recording_server.png");

    private static System.Windows.Media.ImageSource? LoadIcon(string fileName)
    {
        // Pack URI pointing at an image resource compiled into this assembly under
        // Resources/Icons.
        return new System.Windows.Media.Imaging.BitmapImage(
            new Uri("pack://application:,,,/VideoOS.Installation.Manager.Plugins.VmsInstaller;component/Resources/Icons/" + fileName, UriKind.Absolute));
    }

    /// <inheritdoc />
    public bool UseHostBrandedTitle => true;

    /// <inheritdoc />
    public bool ShowStepProgress => true;

    /// <inheritdoc />
    public bool UseLargeDialogActions => true;

    /// <inheritdoc />
    public bool UseWizardBackground => true;

    /// <inheritdoc />
    public IReadOnlyList<IWizardStep> CreateSteps(IWizardContext context)
    {
        context.Logger.LogInformation(
            $"Building VMS install wizard for '{context.ProductName}' {context.ProductVersion}.");

        var steps = new List<IWizardStep>
        {
            new WelcomeStep(context),
            new VmsEulaStep(context),
            new DataPermissionStep(context),
        };

        if (context.SystemRequirements.Count > 0)
            steps.Add(new SystemRequirementsStep(context));
        else
            context.Logger.LogInformation(
                $"Skipping system requirements step for '{context.ProductName}'; no requirements declared.");

        if (context.RequiresManagementServer)
            steps.Add(new ServerConfigurationStep(context));
        else
            context.Logger.LogInformation(
                $"Skipping server configuration step for '{context.ProductName}'; product does not require a Management Server address.");

        steps.Add(new InstallLocationAndLanguageStep(context));

        AssignProgressPositions(steps);
        return steps;
    }

    /// <summary>
    /// Assigns every <see cref="IProgressAwareStep"/> its 0-based position and the index of the
    /// last step, in declaration order. Steps gated out above are simply never declared, so the
    /// numbering stays contiguous.
    /// </summary>
    private static void AssignProgressPositions(IReadOnlyList<IWizardStep> steps)
    {
        // totalSteps is the index of the last step, not the count: with all six steps it is 5, and
        // an empty list gives 0 rather than -1.
        var totalSteps = Math.Max(0, steps.Count - 1);

        for (var i = 0; i < steps.Count; i++)
        {
            // Steps that are not progress-aware still hold their slot in the numbering, so i is
            // always the step's position in the full list.
            if (steps[i] is Steps.IProgressAwareStep aware)
                aware.ProgressViewModel.SetWizardPosition(i, totalSteps);
        }
    }
}
