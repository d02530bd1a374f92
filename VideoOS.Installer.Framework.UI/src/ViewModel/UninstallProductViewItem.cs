/*
 * Row for one product in the uninstall list, forwarding checkbox changes to the callback supplied
 * by its owner.
 */
using VideoOS.Installer.Framework.Deployment;
using VideoOS.Installer.Framework.UI.Core;

namespace VideoOS.Installer.Framework.UI.ViewModel;

public class UninstallProductViewItem : BaseViewModel
{
    private readonly Action<ProductDefinition, bool> _onSelectionAction;
    private ProductDefinition _productDefinition;
    private bool _isSelected;
    private string _designValue = "N/A";

    public UninstallProductViewItem()
    {
    }

    public UninstallProductViewItem(ProductDefinition productDefinition, System.Action<ProductDefinition, bool> selectionAction)
    {
        _productDefinition = productDefinition;
        _onSelectionAction = selectionAction;
    }

    public bool IsSelected
    {
        get { return _isSelected; }
        set
        {
            if (_isSelected != value)
            {
                // Only a real change raises PropertyChanged and then invokes the callback, which
                // is skipped when none was given.
                _isSelected = value;
                OnPropertyChanged();
                _onSelectionAction?.Invoke(_productDefinition, value);
            }
        }
    }

    public string ProductName
    {
        // Without a definition, as with the parameterless constructor, the name falls back to the
        // design value, which starts as N/A. The internal setter changes only that fallback.
        get => _productDefinition?.Name ?? _designValue;
        internal set => _designValue = value;
    }

    public string ProductSize
    {
        // Sums the package sizes and formats the number as is, so packages of 100 and 250 give
        // "350". It requires a definition.
        get => _productDefinition.Packages.Sum(p => p.PackageSize).ToString();
    }
}
