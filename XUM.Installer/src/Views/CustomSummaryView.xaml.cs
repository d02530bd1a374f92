using System.Windows.Controls;

namespace XUM.Installer.Views;

/// <summary>
/// The page of <see cref="ViewModels.CustomSummaryViewModel"/>.
/// </summary>
public partial class CustomSummaryView : UserControl
{
    public CustomSummaryView()
    {
        InitializeComponent();
    }
}
