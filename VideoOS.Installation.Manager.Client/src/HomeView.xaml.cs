using System.Windows.Controls;

namespace VideoOS.Installation.Manager.Client
{
    /// <summary>
    /// Interaction logic for HomeView.xaml
    /// </summary>
    public partial class HomeView : UserControl
    {
        /// <summary>
        /// The view holds no logic of its own beyond loading its markup.
        /// </summary>
        public HomeView()
        {
            InitializeComponent();
        }
    }
}
