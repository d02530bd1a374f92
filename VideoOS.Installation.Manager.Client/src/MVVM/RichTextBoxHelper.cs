/*
 * Provides an attached DocumentRtf string. When it is set on a RichTextBox, the box's whole
 * document is replaced with the parsed RTF. Other element types accept the value, but nothing is
 * loaded.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace VideoOS.Installation.Manager.Client.MVVM
{
    public static class RichTextBoxHelper
    {
        public static readonly DependencyProperty DocumentRtfProperty =
            DependencyProperty.RegisterAttached("DocumentRtf", typeof(string), typeof(RichTextBoxHelper),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnDocumentRtfChanged));

        public static string GetDocumentRtf(DependencyObject obj)
        {
            return (string)obj.GetValue(DocumentRtfProperty);
        }

        public static void SetDocumentRtf(DependencyObject obj, string value)
        {
            obj.SetValue(DocumentRtfProperty, value);
        }

        private static void OnDocumentRtfChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is RichTextBox rtb)
            {
                // When the bound RTF changes (e.g. switching version), load it into the rich text box
                string rtf = e.NewValue as string;
                // A null value leaves the current document as it is rather than clearing it.
                if (rtf != null)
                {
                    // The string is turned into UTF-8 bytes because TextRange.Load reads a stream.
                    // Loading over the range from ContentStart to ContentEnd replaces all existing
                    // content.
                    using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(rtf)))
                    {
                        new TextRange(rtb.Document.ContentStart, rtb.Document.ContentEnd).Load(stream, System.Windows.DataFormats.Rtf);
                    }
                }
            }
        }
    }
}
