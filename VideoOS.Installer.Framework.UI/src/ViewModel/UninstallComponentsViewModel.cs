/*
 * Lets the user pick installed products to remove. Rows are built once from the installed
 * products, and each row reports its checkbox changes back here. The handler forwards the choice
 * to the configuration helper and re-evaluates whether Next is enabled.
 */
using VideoOS.Installer.Framework.Deployment;
using VideoOS.Installer.Framework.UI.Core;
using VideoOS.Installer.Framework.UI.Properties;
using VideoOS.Installer.Framework.Utilities;

namespace VideoOS.Installer.Framework.UI.ViewModel;

public class UninstallComponentsViewModel : BaseViewModel
{
    public string UninstallComponentsTitle
    {
        get { return Resources.ComponentsToRemove; }
    }

    public override void OnNavigatedTo()
    {
        base.OnNavigatedTo();
        if (Products.Count == 0)
        {
            var installedProducts = Singleton<ConfigurationHelper>.Instance.InstalledProducts;
            Products = installedProducts
                .Select(pd => new UninstallProductViewItem(pd, OnSelectionChanged) { IsSelected = false }).ToList();
            OnPropertyChanged(nameof(Products));
        }

        // Next reflects whether any rows, including those from an earlier visit, are selected.
        NavigationState.CanMoveNext = Products.Any(p => p.IsSelected);
    }

    private void OnSelectionChanged(ProductDefinition definition, bool isSelected)
    {
        Singleton<ConfigurationHelper>.Instance.ChangeProductSelection(definition, isSelected);
        NavigationState.CanMoveNext = Products.Any(p => p.IsSelected);
    }

    public List<UninstallProductViewItem> Products { get; set; } = new();
}
