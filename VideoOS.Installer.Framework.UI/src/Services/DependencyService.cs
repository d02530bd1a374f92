/*
 * Owns the installer UI's dependency-injection container and builds its navigation graph. Init
 * merges the shared resource dictionary, registers the main window, the built-in view models, the
 * navigation service and a type-to-view-model factory, then passes the collection to an optional
 * callback for custom pages. CreateNavigationMap builds the provider from those registrations and
 * gives each built-in view model a graph node. It then links the fixed pages for the current
 * deployment state and lets callbacks add common and per-product pages before the chain is closed
 * and the first page chosen. Init must come first, and GetRequiredService and the graph-changing
 * part of ChangeDefaultView need the provider that CreateNavigationMap or BuildServiceProvider
 * creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using VideoOS.Installer.Framework.Deployment;
using VideoOS.Installer.Framework.UI;
using VideoOS.Installer.Framework.UI.Core;
using VideoOS.Installer.Framework.UI.ViewModel;
using VideoOS.Installer.Framework.Utilities;

namespace VideoOS.Installer.Framework.UI.Services
{
    public class DependencyService
    {
        /// <summary>
        /// Collects registrations until the provider is built; adding to it afterwards does not
        /// change a provider that already exists.
        /// </summary>
        private ServiceCollection _services = new ServiceCollection();
        /// <summary>
        /// Null until BuildServiceProvider runs; GetRequiredService refuses to resolve before then.
        /// </summary>
        private ServiceProvider _serviceProvider;

        public ServiceProvider ServiceProvider
        {
            get { return _serviceProvider; }
        }

        public IServiceCollection Services
        {
            get { return _services; }
        }

        public DependencyService()
        {
        }

        public T GetRequiredService<T>() where T : class
        {
            if (_serviceProvider == null)
            {
                throw new InvalidOperationException("DI container not initialized! Please call Init first!");
            }
            
            return _serviceProvider.GetRequiredService<T>();
        }

        public IServiceCollection Init(Action<IServiceCollection> initCustomConfigPages = null)
        {
            // Adds the library's shared XAML resources to the running application, so an
            // Application must already exist when Init is called.
            Application.Current.Resources.MergedDictionaries.Add(
                new ResourceDictionary { Source = new Uri("/VideoOS.Installer.Framework.UI;component/ResourceDictionary.xaml", UriKind.RelativeOrAbsolute) }
            );
            // The window is created on first request, and its DataContext is the
            // MainWindowViewModel singleton from the same provider.
            _services.AddSingleton<MainInstallerWindow>(provider => new MainInstallerWindow { DataContext = provider.GetRequiredService<MainWindowViewModel>() });
            
            _services.AddSingleton<WelcomeViewModel>();
            _services.AddSingleton<EulaViewModel>();
            _services.AddSingleton<ErrorViewModel>();
            _services.AddSingleton<InstallViewModel>();
            _services.AddSingleton<SummaryViewModel>();
            _services.AddSingleton<MainWindowViewModel>();
            // ComponentsViewModel is registered only for non-uninstaller builds;
            // CreateNavigationMap repeats this check when adding graph nodes and links.
            if (Singleton<Startup>.Instance.InstallerType != InstallerType.Uninstaller)
            {
                _services.AddSingleton<ComponentsViewModel>();
            }
            _services.AddSingleton<RequirementsViewModel>();
            _services.AddSingleton<UninstallViewModel>();
            _services.AddSingleton<UninstallComponentsViewModel>();

            RegisterViewModelToView<UninstallComponentsViewModel, View.UninstallComponentsView>();
            
            _services.AddSingleton<INavigationService, NavigationService>();
            // Resolves a view model from a runtime Type; an unregistered type throws
            // InvalidOperationException, and a registered type that is not a BaseViewModel throws
            // InvalidCastException.
            _services.AddSingleton<Func<Type, BaseViewModel>>(serviceProvider => viewModelType => (BaseViewModel)serviceProvider.GetRequiredService(viewModelType));
            
            // Custom registrations run last, so a service type registered again here is the one a
            // single-service resolve returns.
            if (initCustomConfigPages != null)
            {
                initCustomConfigPages(_services);
            }
            
            return _services;
        }

        public void BuildServiceProvider()
        {
            // Each call builds a new provider whose singletons are separate from any earlier
            // provider's.
            _serviceProvider = _services.BuildServiceProvider();
        }

        public void CreateNavigationMap(Action<InstallState, ServiceProvider, NavigationMap> commonPathsAction = null,
            Func<InstallState, ProductDefinition, Type[]> productPathsAction = null,
            Func<InstallState, ServiceProvider, Type> getFirstViewModel = null)
        {
            // Freezes the registrations made so far, so everything from Init and its callback must
            // already be added.
            BuildServiceProvider();
            var currentDeploymentState = Singleton<ProductInstaller>.Instance.DeploymentState;
            
            // The concrete NavigationService is needed for its graph and first-page setters, so
            // registering another INavigationService implementation makes this throw.
            var navStore = _serviceProvider.GetRequiredService<INavigationService>() as NavigationService ??
                           throw new InvalidOperationException("Cannot create NavigationService!");
            var nodeMap = navStore.NavigationGraph;

            // Nodes are added before any link, since the generic AddNavigationPath silently skips
            // a pair with a missing node.
            nodeMap.AddKey<WelcomeViewModel>();
            nodeMap.AddKey<EulaViewModel>();
            nodeMap.AddKey<ErrorViewModel>();
            nodeMap.AddKey<SummaryViewModel>();
            nodeMap.AddKey<InstallViewModel>();
            if (Singleton<Startup>.Instance.InstallerType != InstallerType.Uninstaller)
            {
                nodeMap.AddKey<ComponentsViewModel>();
            }
            nodeMap.AddKey<RequirementsViewModel>();
            nodeMap.AddKey<UninstallViewModel>();
            nodeMap.AddKey<UninstallComponentsViewModel>();

            switch (currentDeploymentState)
            {
                // Install chain: Welcome, Eula, Components, Requirements, plus Install to Summary;
                // the successor of Requirements is set later by BuildAllPaths.
                case InstallState.Install:
                    nodeMap.AddNavigationPath<WelcomeViewModel, EulaViewModel>();
                    if (Singleton<Startup>.Instance.InstallerType == InstallerType.Uninstaller)
                    {
                        nodeMap.AddNavigationPath<EulaViewModel, RequirementsViewModel>();
                    }
                    else
                    {
                        nodeMap.AddNavigationPath<EulaViewModel, ComponentsViewModel>();
                        nodeMap.AddNavigationPath<ComponentsViewModel, RequirementsViewModel>();
                    }
                    nodeMap.AddNavigationPath<InstallViewModel, SummaryViewModel>();
                    goto case InstallState.AfterInstall;
                case InstallState.Uninstall:
                    // Uninstall links component removal straight to the install page and then the
                    // summary, with no EULA or requirements step.
                    nodeMap.AddNavigationPath<UninstallComponentsViewModel, InstallViewModel>();
                    nodeMap.AddNavigationPath<InstallViewModel, SummaryViewModel>();
                    goto case InstallState.AfterInstall;
                case InstallState.AfterInstall:
                case InstallState.AfterUninstall:
                    if (commonPathsAction is not null)
                    {
                        commonPathsAction(currentDeploymentState, _serviceProvider, nodeMap);
                    }

                    // A product whose page function returns null, or any product when no function
                    // is given, gets no pages added here.
                    foreach (var product in ResourceLoader.ProductDefinitions)
                    {
                        var productPages = productPathsAction is not null ? productPathsAction(currentDeploymentState, product) : null;
                        nodeMap.AddProductPaths(product, productPages);
                    }
                    
                    // Example: Install state, no common pages, one product with pages A and B
                    // gives Welcome, Eula, Components, Requirements, A, B, Install, Summary.
                    nodeMap.BuildAllPaths();
                    if (getFirstViewModel is not null)
                    {
                        navStore.SetFirstViewModel(getFirstViewModel(currentDeploymentState, _serviceProvider));
                    }
                    else
                    {
                        // A run in the Uninstall state starts at the component removal
                        // page instead of the welcome page.
                        if (currentDeploymentState == InstallState.Uninstall)
                        {
                            navStore.SetFirstViewModel<UninstallComponentsViewModel>();
                        }
                        else
                        {
                            navStore.SetFirstViewModel<WelcomeViewModel>();
                        }
                    }
                    
                    navStore.BuildIndexes();
                    return;
                default:
                    // Any state other than the four handled ones stops the run.
                    throw new InvalidOperationException($"Invalid installer state: [{currentDeploymentState}]");
            }
        }

        public void RegisterViewModelToView<TViewModel, TView>()
            where TViewModel : BaseViewModel where TView : System.Windows.Controls.UserControl
        {
            // WPF picks this template implicitly for content of type TViewModel because it is
            // stored under a DataTemplateKey for that type; adding the same key twice throws
            // ArgumentException.
            var viewTemplate = new DataTemplate { DataType = typeof(TViewModel) };

            viewTemplate.VisualTree = new FrameworkElementFactory(typeof(TView));

            var key = new DataTemplateKey(typeof(TViewModel));

            Application.Current.Resources.Add(key, viewTemplate);
        }

        public void ChangeDefaultView<TDefaultViewModel, TCustomViewModel, TCustomView>() where TDefaultViewModel : BaseViewModel
            where TCustomViewModel : BaseViewModel where TCustomView : System.Windows.Controls.UserControl
        {
            var serviceProvider = ServiceProvider;

            // With a provider built, this resolve throws if TDefaultViewModel is not registered.
            if (serviceProvider is not null)
            {
                serviceProvider.GetRequiredService<TDefaultViewModel>();
            }

            // Looks only in the first merged dictionary, so Init must have merged one before this
            // runs.
            var keys = Application.Current.Resources.MergedDictionaries[0].Keys.OfType<DataTemplateKey>().ToList();
            var key = keys.FirstOrDefault(dtk => dtk.GetHashCode() == typeof(TDefaultViewModel).GetHashCode());
            if (key != null)
            {
                Application.Current.Resources.MergedDictionaries[0].Remove(key);
            }

            // This step uses the provider directly and so needs the provider to have been built.
            ReplaceDefaultViewModelToCustomViewModel<TDefaultViewModel, TCustomViewModel>();
            RegisterViewModelToView<TCustomViewModel, TCustomView>();
        }

        private void ReplaceDefaultViewModelToCustomViewModel<TDefaultViewModel, TCustomViewModel>() where TDefaultViewModel : BaseViewModel
            where TCustomViewModel : BaseViewModel
        {
            var navStore = _serviceProvider.GetRequiredService<INavigationService>() as NavigationService ??
                           throw new InvalidOperationException("Cannot create NavigationService!");
            navStore.NavigationGraph.ReplaceNextNode<TDefaultViewModel, TCustomViewModel>();
        }
    }
}
