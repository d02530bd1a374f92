using System.Windows;
using System.Windows.Controls;

namespace VideoOS.Installation.Manager.Plugins.SampleWizard
{
	/// <summary>
	/// Interaction logic for WelcomeView.xaml
	/// </summary>
	public partial class WelcomeView : UserControl
	{
		public WelcomeView()
		{
			// Bindings resolve against the anonymous object WelcomeStep assigns as DataContext.
			InitializeComponent();
		}
	}
}
