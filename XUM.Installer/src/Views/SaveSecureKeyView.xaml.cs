using System.Windows.Controls;

namespace XUM.Installer.Views;

/// <summary>
/// The page of <see cref="ViewModels.SaveSecureKeyViewModel"/>.
/// </summary>
public partial class SaveSecureKeyView : UserControl
{
    public SaveSecureKeyView()
    {
        InitializeComponent();
    }
}
