using System.Windows.Controls;

namespace XUM.Installer.Views;

/// <summary>
/// The page of <see cref="ViewModels.SelectKeyOnAgentViewModel"/>.
/// </summary>
public partial class SelectKeyOnAgentView : UserControl
{
    public SelectKeyOnAgentView()
    {
        InitializeComponent();
    }
}
