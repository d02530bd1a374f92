// Stands in for DirectoryObjectPickerDialog of Tulpep.ActiveDirectoryObjectPicker: instead of the
// system's directory object picker, a small Windows Forms dialog in which the user enters the
// account (DOMAIN\name, name or name@domain); the entry becomes the selected object.
using System.Windows.Forms;

namespace Tulpep.ActiveDirectoryObjectPicker;

/// <summary>Where objects may be looked up.</summary>
[Flags]
public enum Locations
{
    LocalComputer = 0x1,
    All = 0x7f
}

/// <summary>Kinds of objects that may be picked.</summary>
[Flags]
public enum ObjectTypes
{
    Users = 0x1
}

/// <summary>An object the user picked.</summary>
public class DirectoryObject
{
    public DirectoryObject(string name, string upn)
    {
        Name = name;
        Upn = upn;
    }

    public string Name { get; }

    /// <summary>User principal name (name@domain), empty when the entry has none.</summary>
    public string Upn { get; }
}

public class DirectoryObjectPickerDialog : CommonDialog
{
    public bool MultiSelect { get; set; }

    public Locations DefaultLocations { get; set; }

    public Locations AllowedLocations { get; set; }

    public ObjectTypes AllowedObjectTypes { get; set; }

    /// <summary>The picked object, or null when the dialog was cancelled.</summary>
    public DirectoryObject? SelectedObject { get; private set; }

    public override void Reset()
    {
        SelectedObject = null;
    }

    protected override bool RunDialog(IntPtr hwndOwner)
    {
        using var form = new Form { Text = "Select User", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, ClientSize = new System.Drawing.Size(360, 110), MinimizeBox = false, MaximizeBox = false };
        var prompt = new Label { Text = "Enter the object name (DOMAIN\\name, name or name@domain):", Left = 10, Top = 10, Width = 340 };
        var name = new TextBox { Left = 10, Top = 35, Width = 340 };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 190, Top = 70, Width = 75 };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 275, Top = 70, Width = 75 };
        form.Controls.AddRange([prompt, name, ok, cancel]);
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        if (form.ShowDialog(NativeWindow.FromHandle(hwndOwner)) != DialogResult.OK || string.IsNullOrWhiteSpace(name.Text))
        {
            SelectedObject = null;
            return false;
        }
        var entry = name.Text.Trim();
        SelectedObject = new DirectoryObject(entry, entry.Contains('@') ? entry : string.Empty);
        return true;
    }
}
