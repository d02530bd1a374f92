using System.Windows;
using System.Windows.Controls;

namespace VideoOS.Installation.Manager.Client.MVVM.Views
{
    /// <summary>
    /// Interaction logic for ResourceHolderUserControl.
    /// Any resource like fonts or style defs, which we want to reference as static in the WPF xaml must be
    /// defined here in this non-localized file with no x:UID specified for its nodes. This control must be included 
    /// as the top level control inside any localized container like Dialogs or Windows.
    /// </summary>
    public partial class ResourceHolderUserControl : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ResourceHolderUserControl"/> class.
        /// </summary>
        public ResourceHolderUserControl()
        {
            // Holds the shared static resources; it must be the top-level control of localized
            // windows and dialogs so those resources resolve.
            InitializeComponent();
        }
    }
}
