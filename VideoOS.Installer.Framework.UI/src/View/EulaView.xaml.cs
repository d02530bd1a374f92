using System.Windows;
using System.Windows.Controls;

using VideoOS.Installer.Framework.Utilities;

namespace VideoOS.Installer.Framework.UI.View
{
    /// <summary>
    /// Interaction logic for EulaView.xaml
    /// </summary>
    public partial class EulaView : UserControl
    {
        public EulaView()
        {
            InitializeComponent();
        }

         /// <summary>
         /// Fills the box from the RTF licence stream when one exists; without a stream the box
         /// stays empty.
         /// </summary>
         private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (ResourceLoader.EulaFileStream != null)
            {
                // The page is built anew on each visit, and the stream is read from its start.
                ResourceLoader.EulaFileStream.Position = 0;
                RtbControl.Selection.Load(ResourceLoader.EulaFileStream, DataFormats.Rtf);
            }
        }
    }
}
