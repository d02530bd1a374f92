/*
 * Page view model with no state or behaviour beyond its base class.
 */
using VideoOS.Installer.Framework.UI.Core;

namespace VideoOS.Installer.Framework.UI.ViewModel;

public class UninstallViewModel : BaseViewModel
{
    public UninstallViewModel()
    {
    }
}
