using System.Windows.Controls;

namespace XUM.Installer.Views;

/// <summary>
/// The page of <see cref="ViewModels.SelectCertificateViewModel"/>.
/// </summary>
public partial class SelectCertificateView : UserControl
{
    public SelectCertificateView()
    {
        InitializeComponent();
    }
}
