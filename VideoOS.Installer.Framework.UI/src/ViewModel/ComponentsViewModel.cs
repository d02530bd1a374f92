/*
 * View model for the component selection page. On its first visit it builds one ProductViewItem
 * per product definition and marks those already installed. Next stays enabled only while at least
 * one item is selected or flagged for reinstall.
 */
using System.Collections.Generic;
using System.Linq;

using VideoOS.Installer.Framework.Deployment;
using VideoOS.Installer.Framework.UI.Properties;
using VideoOS.Installer.Framework.UI.Core;
using VideoOS.Installer.Framework.Utilities;

namespace VideoOS.Installer.Framework.UI.ViewModel
{
    public class ComponentsViewModel : BaseViewModel
    {
        private string _componentsTitle = Resources.ComponentsToInstall;

        public string ComponentsTitle { get => _componentsTitle; }

        public List<ProductViewItem>? Products { get; set; }

        public ComponentsViewModel()
        {
            Products = null;
            NavigationState.CanMoveNext = false;
        }

        internal void UpdateNavigationState()
        {
            // Each ProductViewItem calls this after its selection or reinstall flag changes.
            NavigationState.CanMoveNext = Products.Any(p => p.IsSelected || p.IsReinstall);
        }
        
        public override void OnNavigatedTo()
        {
            base.OnNavigatedTo();
            // Products stays null until the first visit, so the items and their flags are kept
            // when the user navigates back to this page.
            if (Products == null)
            {
                var installedProducts = Singleton<ConfigurationHelper>.Instance.InstalledProducts;
                Products = ResourceLoader.ProductDefinitions.Select(pd => new ProductViewItem(this, pd) { IsSelected = false, ProductName = pd.Name, IsInstalled = installedProducts.Contains(pd)}).ToList();
                OnPropertyChanged(nameof(Products));
            }
        }
    }
}
