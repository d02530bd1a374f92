using VideoOS.Platform.UI.Controls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using VideoOS.Installation.Manager.Client.Properties;

namespace VideoOS.Installation.Manager.Client.Controls
{
    /// <summary>
    /// This is a base class for all other buttons.
    ///
    /// There is a few things that are not working directly when subclassing a button and
    /// overriding the command on a property. This class fixes that.
    /// </summary>
    public partial class VideoOSButtonBase : Button
    {
        public VideoOSButtonBase()
        {
            InitializeComponent();
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // The template must contain a Button named "ControlButton"; without one the control
            // cannot work, so this fails loudly instead of leaving a dead button.
            if (Template.FindName("ControlButton", this) is not Button buttonToAssignCommand)
                throw new System.ApplicationException("No control button in template to assign command to!");

            // Copies the Command value once at template time, so a Command set after the template
            // is applied never reaches the inner button.
            buttonToAssignCommand.Command = Command;
            // The parameter is the DataContext of the enclosing DataGridRow, so outside a grid row
            // it has no source.
            buttonToAssignCommand.SetBinding(ButtonBase.CommandParameterProperty,
                new Binding(){Path = new PropertyPath("DataContext"), RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(DataGridRow), 1)});
        }
    }
}
