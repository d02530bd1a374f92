using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.Logging;
using VideoOS.Installation.Manager.Client.MVVM.ViewModels.Plugins;
using VideoOS.Installation.Manager.Client.MVVM.Views.Plugins;
using VideoOS.Installation.Manager.Client.Plugins;
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Core.Common;
using VideoOS.Installation.Manager.Plugins.Sdk;
using VideoOS.Platform.UI.Controls;

namespace VideoOS.Installation.Manager.Client.Common;

/// <summary>
/// <see cref="ComponentItem"/> for a product that ships a wizard plugin via the server: gathers the
/// install arguments an interactive wizard collected.
/// </summary>
public class PluginWizardComponentItem : JsonComponentItem
{
    private readonly WizardPluginDescriptor _descriptor;
    private readonly WizardPluginLoader _loader;
    private readonly IPluginSource _pluginSource;

    private System.Windows.Media.ImageSource? _resolvedIcon;
    private bool _iconResolved;

    public PluginWizardComponentItem(ProductComponentType componentType, WizardPluginDescriptor descriptor, IPluginSource pluginSource) : base(componentType)
    {
        _descriptor = descriptor;
        _loader = new WizardPluginLoader(pluginSource);
        _pluginSource = pluginSource;
    }

    /// <summary>
    /// Icon shown in the components list. The server holds each plugin's list icon and
    /// piggybacks it on the existing "get components" response (see <see cref="WizardPluginDescriptor.IconData"/>);
    /// we decode that first. Only when the server has no icon for this component do we fall back to
    /// resolving one from a known product type or, if not found, exercising the plugin assembly itself.
    /// </summary>
    public override System.Windows.Media.ImageSource? Icon
    {
        get
        {
            // The flag stops a failed lookup from being retried on every get; after a null result
            // the base icon is returned each time.
            if (_iconResolved)
                return _resolvedIcon ?? base.Icon;

            _iconResolved = true;
            // The sources are tried in order: server-supplied data, then the bundled icon for a
            // known type, then the plugin assembly itself.
            _resolvedIcon = DecodeDescriptorIcon() ?? ResolveKnownTypeIcon() ?? LoadPluginIcon();
            return _resolvedIcon ?? base.Icon;
        }
    }

    /// <summary>
    /// For an installed known product (NVR/MFA/MC), returns the standard bundled icon that matches the
    /// detail window — without reading the plugin assembly (which would share its plugin load/unload lock).
    /// Returns null for Unknown (plugin-wizard) components so they keep the plugin's own icon or fallback.
    /// </summary>
    private System.Windows.Media.ImageSource? ResolveKnownTypeIcon()
    {
        if (ComponentType == ProductComponentType.NotSpecified)
            return null;

        // This returns the base icon, which can still be null; in that case the chain falls
        // through to LoadPluginIcon.
        return base.Icon; // For known installed component types
    }

    private System.Windows.Media.ImageSource? LoadPluginIcon()
    {
        try
        {
            var plugin = _loader.Load(_descriptor, App.Logger, null);
            var icon = plugin?.ComponentIcon ?? plugin?.WindowIcon;
            // The icon is frozen so that it can be used from threads other than the one that
            // created it.
            if (icon != null && icon.CanFreeze && !icon.IsFrozen)
                icon.Freeze();
            return icon;
        }
        catch (Exception ex)
        {
            App.Logger.LogWarning(ex, "Failed to load icon from wizard plugin for component '{component}'; using fallback icon.", ComponentName);
            return null;
        }
    }

    /// <summary>
    /// Loads the list icon the server piggybacked on the "get components" response (see <see cref="WizardPluginDescriptor.IconData"/>).
    /// Returns null when the plugin supplied no icon, the data is malformed, or the decoded image is fully transparent
    /// (e.g. an empty 1x1 PNG) — in which case the caller falls back.
    /// </summary>
    private System.Windows.Media.ImageSource? DecodeDescriptorIcon()
    {
        if (string.IsNullOrWhiteSpace(_descriptor.IconData))
            return null;

        try
        {
            var bytes = Convert.FromBase64String(_descriptor.IconData);
            using var stream = new MemoryStream(bytes);
            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole stream during EndInit, so disposing the MemoryStream when the
            // method returns is allowed.
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            bitmap.Freeze();

            if (IsFullyTransparent(bitmap))
            {
                App.Logger.LogWarning("Server-supplied list icon for plugin component '{component}' is fully transparent; using default icon.", ComponentName);
                return null;
            }

            return bitmap;
        }
        catch (Exception ex)
        {
            App.Logger.LogWarning(ex, "Failed to decode server-supplied list icon for plugin component '{component}'; using default icon.", ComponentName);
            return null;
        }
    }

    /// <summary>Returns true when every pixel's alpha is zero (treated as "no icon" rather than an invisible image).</summary>
    private bool IsFullyTransparent(System.Windows.Media.Imaging.BitmapSource bitmap)
    {
        try
        {
            var converted = new System.Windows.Media.Imaging.FormatConvertedBitmap(bitmap, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            // Bgra32 uses 4 bytes per pixel with alpha last, so a width of 16 gives a stride of 64
            // and the alpha byte is at i + 3.
            int stride = converted.PixelWidth * 4;
            var pixels = new byte[stride * converted.PixelHeight];
            converted.CopyPixels(pixels, stride, 0);
            for (int i = 0; i < pixels.Length; i += 4)
            {
                if (pixels[i + 3] != 0)
                    return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            App.Logger.LogWarning(ex, "Failed to inspect transparency of server-supplied list icon for plugin component '{component}'.", ComponentName);
            // If the check itself fails, the image is kept rather than rejected.
            return false;
        }
    }

    private string PluginDisplayId => string.IsNullOrWhiteSpace(_descriptor.PluginId)
        ? _descriptor.AssemblyFileName
        : _descriptor.PluginId;

    // Runs the IWizardPlugin.CreateSteps flow on the UI thread because steps are dialog view models
    // hosted in WPF. The EULA is fetched before the UI hop.
    public override async Task<CanInstallArguments> CanInstallWizardAsync(LocalServiceClient serviceClient)
    {
        // An SDK mismatch is reported and the method stops before the plugin assembly is fetched
        // or loaded.
        var sdkCompatibility = WizardPluginLoader.CheckSdkCompatibility(_descriptor.MinSdkVersion);
        if (!sdkCompatibility.IsCompatible)
        {
            App.Logger.LogError("Wizard plugin for component '{component}' requires plugin SDK version '{Required}' but the host provides '{Host}'; the plugin will not be loaded.",
                ComponentName, sdkCompatibility.RequiredVersion, sdkCompatibility.HostVersion);
            Application.Current.Dispatcher.Invoke(() => VideoOSMessageBox.Show(
                Application.Current.MainWindow,
                Properties.Resources.Error,
                Properties.Resources.PluginSdkIncompatibleTitle,
                string.Format(
                    Properties.Resources.PluginSdkIncompatibleMessage,
                    ComponentName,
                    sdkCompatibility.RequiredVersion,
                    sdkCompatibility.HostVersion),
                buttons: VideoOSMessageBox.Buttons.OK,
                primaryResultButton: VideoOSMessageBox.ResultButtons.OK,
                icon: new VideoOSIconBuiltInSource { Icon = VideoOSIconBuiltInSource.Icons.Error }));
            return new CanInstallArguments(false, string.Empty, false);
        }

        var assemblyPath = await _pluginSource.EnsureAssemblyAsync(_descriptor).ConfigureAwait(false);
        // The plugin is loaded on the UI thread because its steps are WPF view models; a null
        // result cancels the install.
        var plugin = Application.Current.Dispatcher.Invoke(
            () => _loader.Load(_descriptor, App.Logger, assemblyPath));
        if (plugin is null)
            return new CanInstallArguments(false, string.Empty, false);

        var eulaContent = LatestVersion != null
            ? await serviceClient.GetEulaContentAsync(ComponentName, LatestVersion)
            : null;

        var selectedHosts = HostItems
            .Where(h => h.IsSelected)
            .Select(h => new WizardHost(h.HostName, h.Address ?? string.Empty))
            .ToList();

        var installedVersion = CurrentVersion != null && CurrentVersion != new Version(0, 0, 0, 0)
            ? CurrentVersion.ToString()
            : null;

        var systemRequirements = SystemRequirements
            .Select(r => new WizardSystemRequirement(r.Name, r.Value))
            .ToList();

        // The callback lets the plugin deselect hosts it judges ineligible, through
        // ApplyEligibleHosts.
        var hostServices = new ClientWizardHostServices(
            serviceClient,
            eligibleHostNames => ApplyEligibleHosts(eligibleHostNames));

        var context = new WizardContext
        {
            ProductName = ComponentName,
            ProductVersion = LatestVersion?.ToString() ?? string.Empty,
            InstalledVersion = installedVersion,
            EulaContent = eulaContent,
            SelectedHosts = selectedHosts,
            SystemRequirements = systemRequirements,
            RequiresManagementServer = RequiresManagementServer,
            HostServices = hostServices,
            Logger = new ClientWizardLogger(App.Logger, ComponentName)
        };

        bool completed = false;
        // Invoke blocks until the modal wizard closes, so completed is set before it is read
        // below.
        Application.Current.Dispatcher.Invoke(() => completed = RunWizard(plugin, context));

        if (!completed)
            return new CanInstallArguments(false, string.Empty, false);

        // The arguments are built only after the wizard has completed successfully.
        return new CanInstallArguments(true, context.Arguments.Build(), context.Arguments.ShareUsageData);
    }

    private bool RunWizard(IWizardPlugin plugin, WizardContext context)
    {
        System.Collections.Generic.IReadOnlyList<IWizardStep> steps;
        try
        {
            steps = plugin.CreateSteps(context);
        }
        catch (Exception ex)
        {
            App.Logger.LogError(ex, "Wizard plugin '{plugin}' threw while creating steps for component '{component}'.", PluginDisplayId, ComponentName);
            return false;
        }

        // A plugin that returns no steps is treated as a failure, not as an empty wizard that
        // completes at once.
        if (steps.Count == 0)
        {
            App.Logger.LogError("Wizard plugin '{plugin}' returned no steps for component '{component}'; skipping installation.", PluginDisplayId, ComponentName);
            return false;
        }

        // This is set before the dialog is shown and remains set even if the wizard is cancelled.
        ShowsInstallProcessDialog = plugin.UseHostBrandedTitle;

        var windowIcon = !plugin.UseHostBrandedTitle
            ? plugin.WindowIcon
            : OemExtensionsHelper.GetBitmapFromResourceObject(VideoOS.Installation.Manager.Core.Oem.OemManager.ProductIconBase64)
              ?? plugin.WindowIcon;
        var viewModel = new PluginWizardViewModel(ComponentName, steps, context, windowIcon, ResolveChrome(plugin));
        var dialog = new PluginWizardDialog(Application.Current.MainWindow) { DataContext = viewModel };

        var dialogResult = dialog.ShowDialog();
        // Both the dialog result and the view model's result must show completion; closing the
        // window in any other way counts as a cancel.
        return dialogResult == true && viewModel.Result == PluginWizardResult.Completed;
    }

    private static PluginWizardChrome ResolveChrome(IWizardPlugin plugin) =>
        new(plugin.UseHostBrandedTitle
                ? string.Format(VideoOS.Installation.Manager.Client.Properties.Resources.InstallationWizardTitle, VideoOS.Installation.Manager.Core.Oem.OemManager.BrandName)
                : plugin.WindowTitle,
            plugin.ShowStepProgress,
            plugin.UseLargeDialogActions,
            plugin.UseWizardBackground);

    private void ApplyEligibleHosts(IReadOnlyList<string> eligibleHostNames)
    {
        // Host names are compared case-insensitively. Hosts are only ever deselected here, never
        // selected.
        var eligible = eligibleHostNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var host in HostItems.Where(h => h.IsSelected && !eligible.Contains(h.HostName)))
            host.IsSelected = false;
    }
}
