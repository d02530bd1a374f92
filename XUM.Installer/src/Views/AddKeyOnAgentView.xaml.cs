using System.Windows.Controls;

namespace XUM.Installer.Views;

/// <summary>
/// The page of <see cref="ViewModels.AddKeyOnAgentViewModel"/>.
/// </summary>
public partial class AddKeyOnAgentView : UserControl
{
    public AddKeyOnAgentView()
    {
        InitializeComponent();
    }
}
