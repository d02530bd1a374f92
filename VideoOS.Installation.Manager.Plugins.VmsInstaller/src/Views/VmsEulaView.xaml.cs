/*
 * Code-behind for the license step: it binds the view-model and loads its RTF text into the rich
 * text box once, at construction.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using VideoOS.Installation.Manager.Plugins.VmsInstaller.ViewModels;

namespace VideoOS.Installation.Manager.Plugins.VmsInstaller.Views;

public partial class VmsEulaView : UserControl
{
    public VmsEulaView(VmsEulaViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        LoadRtf(viewModel.RtfContent);
    }

    private void LoadRtf(string rtfContent)
    {
        // Null or empty content leaves the box empty.
        if (string.IsNullOrEmpty(rtfContent))
            return;

        try
        {
            using var stream = new MemoryStream(Encoding.UTF8.GetBytes(rtfContent));
            var range = new TextRange(RtbControl.Document.ContentStart, RtbControl.Document.ContentEnd);
            // Loading over the whole document range replaces its content; if Load throws
            // ArgumentException, the raw text is shown as a single plain paragraph instead.
            range.Load(stream, DataFormats.Rtf);
        }
        catch (System.ArgumentException)
        {
            // Content is not valid RTF — fall back to plain text
            RtbControl.Document.Blocks.Clear();
            RtbControl.Document.Blocks.Add(new Paragraph(new Run(rtfContent)));
        }
    }
}
