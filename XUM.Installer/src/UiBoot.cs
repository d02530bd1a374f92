using Microsoft.Extensions.DependencyInjection;
using VideoOS.Installer.Framework.Deployment;
using VideoOS.Installer.Framework.UI;
using VideoOS.Installer.Framework.UI.Core;
using VideoOS.Installer.Framework.UI.Services;
using VideoOS.Installer.Framework.UI.ViewModel;
using VideoOS.Installer.Framework.Utilities;
using VideoOS.Installer.OEM;
using XUM.Installer.OEM;
using XUM.Installer.ViewModels;
using XUM.Installer.Views;

namespace XUM.Installer;

/// <summary>
/// Starts the installer's wizard: the framework's pages, this installer's own pages between the
/// requirements and the install page, and its summary page.
/// </summary>
internal static class UiBoot
{
    public static int Run(string[] args)
    {
        var application = new MainApplication();
        var dependencyService = Singleton<DependencyService>.Instance;
        // As singletons, each page keeps one view model, and so its entries, for the whole run.
        dependencyService.Init(services =>
        {
            services.AddSingleton<ReinstallSettingsViewModel>();
            services.AddSingleton<ConfigViewModel>();
            services.AddSingleton<SelectCertificateViewModel>();
            services.AddSingleton<SaveSecureKeyViewModel>();
            services.AddSingleton<SelectKeyOnAgentViewModel>();
            services.AddSingleton<AddKeyOnAgentViewModel>();
            // The summary view model gets its view through ChangeDefaultView rather than
            // RegisterViewModelToView.
            services.AddSingleton<CustomSummaryViewModel>();
        });
        dependencyService.RegisterViewModelToView<ReinstallSettingsViewModel, ReinstallSettingsView>();
        dependencyService.RegisterViewModelToView<ConfigViewModel, ConfigView>();
        dependencyService.RegisterViewModelToView<SelectCertificateViewModel, SelectCertificateView>();
        dependencyService.RegisterViewModelToView<SaveSecureKeyViewModel, SaveSecureKeyView>();
        dependencyService.RegisterViewModelToView<SelectKeyOnAgentViewModel, SelectKeyOnAgentView>();
        dependencyService.RegisterViewModelToView<AddKeyOnAgentViewModel, AddKeyOnAgentView>();

        // The stage is detected before the navigation map is built and the window is resolved.
        Singleton<ProductInstaller>.Instance.DetectStage();
        // Each of these pages decides by itself (CanNavigateTo) whether the selection needs it.
        dependencyService.CreateNavigationMap((state, provider, map) => map.AddCommonViewModels(
            typeof(ReinstallSettingsViewModel), typeof(ConfigViewModel), typeof(SelectCertificateViewModel),
            typeof(SaveSecureKeyViewModel), typeof(SelectKeyOnAgentViewModel), typeof(AddKeyOnAgentViewModel)));
        // This installer's summary page replaces the framework's summary page.
        dependencyService.ChangeDefaultView<SummaryViewModel, CustomSummaryViewModel, CustomSummaryView>();

        var window = dependencyService.GetRequiredService<MainInstallerWindow>();
        // The theme is applied before Run, so the window is first shown with the OEM colour and
        // brand name.
        ApolloThemeHelper.ApplyTheme(application, window, OemManager.Instance.PrimaryColor, OemManager.Instance.BrandName);
        return application.Run(window);
    }
}
