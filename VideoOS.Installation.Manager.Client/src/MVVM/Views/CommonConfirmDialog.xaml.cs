/*
 * A modal yes/no dialog whose owner, title, texts, button labels, destructive styling and icon
 * flag all come from the constructor. The chosen button sets DialogResult, which ShowDialog
 * returns to the caller.
 */
using System;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Markup;
using VideoOS.Platform.UI.Controls;

namespace VideoOS.Installation.Manager.Client.MVVM.Views
{
    public partial class CommonConfirmDialog : VideoOSDialog, IComponentConnector
    {
        public CommonConfirmDialog(Window owner, string title, string header, string p1Text, string p2Text,  string cancelButtonText, string confirmButtonText, bool isConfirmDestructive, bool hasIcon)
        {
            this.InitializeComponent();

            this.Owner = owner;
            // HasIcon raises no change notification, so XAML bindings against this dialog read the
            // value assigned here; later assignments raise no PropertyChanged.
            HasIcon = hasIcon;
            this.DataContext = this;
            this.Title = title;
            DialogHeader.Text = header;
            DialogText1.Text = p1Text;
            DialogText2.Text = p2Text;
            CancelButton.Text = cancelButtonText;
            ConfirmButton.Text = confirmButtonText;
            ConfirmButton.IsDestructive = isConfirmDestructive;
        }

        public VideoOSIconSourceBase WarningIcon
        {
            get
            {
                // A new icon object is built on each read.
                return new VideoOSIconBuiltInSource() { Icon = VideoOSIconBuiltInSource.Icons.WarningSolid };
            }
        }

        public bool HasIcon{ get; set; }

        private void OnCancelButtonClick(object sender, EventArgs eventArgs)
        {
            DialogResult = false;
        }

        private void OnConfirmButtonClick(object sender, EventArgs eventArgs)
        {
            DialogResult = true;
        }

    }    
}
