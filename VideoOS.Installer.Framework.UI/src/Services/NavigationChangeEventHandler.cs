/*
 * Callback type for navigation events; NavigationService passes it the new view model.
 */
namespace VideoOS.Installer.Framework.UI.Services
{
    public delegate void NavigationChangeEventHandler<T>(T to);
}
