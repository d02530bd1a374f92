/*
 * One step of a singly linked page chain: Key is the view model type, NextNode the next step or
 * null.
 */
namespace VideoOS.Installer.Framework.UI.Services
{
    public class NavigationNode<T>
    {
        public bool IsAvailableByViewModel { get; set; } = true;

        public T Key { get; set; }

        public NavigationNode<T> NextNode { get; set; }

        public NavigationNode(T key)
        {
            NextNode = null;
            Key = key;
        }
    }
}
