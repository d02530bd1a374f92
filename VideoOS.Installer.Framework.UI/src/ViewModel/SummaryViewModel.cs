/*
 * Final success page that shows only the Exit button, turns off the exit confirmation through
 * ShowWarning, and lists the selected products.
 */
using VideoOS.Installer.Framework.Deployment;
using VideoOS.Installer.Framework.UI.Core;
using VideoOS.Installer.Framework.UI.Properties;
using VideoOS.Installer.Framework.Utilities;

namespace VideoOS.Installer.Framework.UI.ViewModel;

public class SummaryViewModel : BaseViewModel
{
    public System.Collections.Generic.List<ProductDefinition> Products { get; set; } = new();

    public SummaryViewModel()
    {
        ShowWarning = false;
        ViewTitle = Resources.Success;
        ViewSubTitle = Resources.ComponentsInstalled;
        NavigationState.IsExitButtonVisible = true;
        NavigationState.IsBackButtonVisible = false;
        NavigationState.IsNextButtonVisible = false;
    }

    public override void OnNavigatedTo()
    {
        base.OnNavigatedTo();
        // The list is copied from the configuration helper on the first visit and kept afterwards.
        // An empty selection is read again on every visit.
        if (Products.Count == 0)
        {
            Products = Singleton<ConfigurationHelper>.Instance.SelectedProducts.ToList();
            OnPropertyChanged(nameof(Products));
        }
    }
}
