/*
 * One row of the component list: it wraps a product definition with installed, selected and
 * reinstall flags. Changing either selection or reinstall records the product as chosen or not in
 * the shared configuration, asks the owning ComponentsViewModel to recheck Next, and switches the
 * product's nodes in the navigation graph on or off.
 */
using VideoOS.Installer.Framework.UI.Core;
using VideoOS.Installer.Framework.UI.Services;
using VideoOS.Installer.Framework.Utilities;
using VideoOS.Installer.Framework.Deployment;

namespace VideoOS.Installer.Framework.UI.ViewModel
{
    public class ProductViewItem : BaseViewModel
    {
        private bool _isSelected;
        private ProductDefinition _productDefinition;
        private ComponentsViewModel _componentsViewModel;
        private string _productName;
        private bool _isInstalled;
        private bool _isReinstall;

        public ProductDefinition ProductDefinition => _productDefinition;

        /// <summary>
        /// Falls back to an empty string when the definition has no product id.
        /// </summary>
        public string Id => _productDefinition.ProductId ?? string.Empty;


        public bool IsInstalled
        {
            get => _isInstalled;
            set
            {
                if (_isInstalled != value)
                {
                    _isInstalled = value;
                    OnPropertyChanged(nameof(IsInstalled));
                }
            }
        }

        public bool IsReinstall 
        {
            get => _isReinstall;
            set
            {
                if (_isReinstall != value)
                {
                    _isReinstall = value;
                    OnPropertyChanged(nameof(IsReinstall));

                    // The two flags are combined, so the product counts as chosen while either one
                    // is true; for example, clearing IsSelected while IsReinstall is still true
                    // keeps it chosen.
                    UpdateComponentsViewModelNavigationState();
                    UpdateNavigationGraph();
                }
            }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged(nameof(IsSelected));

                    UpdateComponentsViewModelNavigationState();
                    UpdateNavigationGraph();
                }
            }
        }

        public string ProductName
        {
            get => _productName;
            set
            {
                if (_productName != value)
                {
                    _productName = value;
                    OnPropertyChanged(nameof(ProductName));
                }
            }
        }

        public ProductViewItem()
        {
            // null! only silences nullable warnings; these fields hold null until the two-argument
            // constructor sets them.
            _productDefinition = null!;
            _componentsViewModel = null!;
            _productName = string.Empty;
        }

        public ProductViewItem(ComponentsViewModel componentsViewModel, ProductDefinition productDefinition) : this()
        {
            _componentsViewModel = componentsViewModel;
            _productDefinition = productDefinition;
        }

        private void UpdateNavigationGraph()
        {
            var navigationService  = Singleton<DependencyService>.Instance.GetRequiredService<INavigationService>();
            // Turns this product's nodes in the shared navigation graph on or off to match the
            // combined flag.
            navigationService.NavigationGraph.UpdateNodesActiveStateByProductDefinition(_productDefinition, _isSelected ||_isReinstall);
        }

        private void UpdateComponentsViewModelNavigationState()
        {
            Singleton<ConfigurationHelper>.Instance.ChangeProductSelection(_productDefinition, _isSelected || _isReinstall);
            // The owner may be null for items built without one, in which case only the shared
            // configuration is updated.
            _componentsViewModel?.UpdateNavigationState();
        }
    }
}
