using System.Windows;
using System.Windows.Controls;

namespace VideoOS.Installation.Manager.Plugins.SampleWizard
{
	/// <summary>
	/// Interaction logic for OptionsPanel.xaml
	/// </summary>
	public partial class OptionsPanel : UserControl
	{
		public OptionsPanel()
		{
			// Bindings resolve against the DataContext that OptionsStep assigns after
			// construction, not against this control.
			InitializeComponent();
		}
	}
}
