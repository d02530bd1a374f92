// Stands in for VistaFolderBrowserDialog of Ookii.Dialogs.Wpf: the system folder picker, shown
// through WPF's own OpenFolderDialog.
using Microsoft.Win32;

namespace Ookii.Dialogs.Wpf;

public class VistaFolderBrowserDialog
{
    /// <summary>The folder chosen (also the folder the dialog starts in).</summary>
    public string SelectedPath { get; set; } = string.Empty;

    /// <summary>Shows the dialog; true when the user chose a folder.</summary>
    public bool? ShowDialog()
    {
        var dialog = new OpenFolderDialog { FolderName = SelectedPath };
        var result = dialog.ShowDialog();
        if (result == true)
        {
            SelectedPath = dialog.FolderName;
        }
        return result;
    }
}
