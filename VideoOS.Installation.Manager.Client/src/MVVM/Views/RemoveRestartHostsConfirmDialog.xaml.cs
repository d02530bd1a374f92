using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using VideoOS.Platform.UI.Controls;

namespace VideoOS.Installation.Manager.Client.MVVM.Views
{
    /// <summary>
    /// Interaction logic for RemoveRestartHostsConfirmDialog.xaml
    /// </summary>
    public partial class RemoveRestartHostsConfirmDialog
    {
        public RemoveRestartHostsConfirmDialog(Window owner, string title, string header, string p1Text, string p2Text, string cancelButtonText, string confirmButtonText, bool isConfirmDestructive, bool hasIcon, bool hideCancelButton = false)
        {
            // initialize component
            InitializeComponent();

            // set owner and datacontext
            Owner = owner;
            HasIcon = hasIcon;
            // The dialog binds to itself, so XAML bindings such as HasIcon and WarningIcon resolve
            // against this instance.
            DataContext = this;

            // set the dialog texts
            Title = title;
            DialogHeader.Text = header;
            DialogText1.Text = p1Text;

            // Replace newlines with line breaks in the text
            SetFormattedText(DialogText2, p2Text);

            // cancel and confirm button texts
            CancelButton.Text = cancelButtonText;
            ConfirmButton.Text = confirmButtonText;

            // set whether the confirm button is a destructive action
            ConfirmButton.IsDestructive = isConfirmDestructive;

            if (hideCancelButton)
            {
                // The action list is replaced by the confirm button alone, so the dialog can only
                // be confirmed or closed.
                DialogActions = [ConfirmButton];
            }

            // Clears any tooltip on the body text.
            ToolTipService.SetToolTip(DialogText2, null);
        }

        private void SetFormattedText(VideoOSTextBlockBodyMedium textBlock, string text)
        {
            // Only text with a Bold tag is parsed as XAML; all other text is shown literally.
            if (text.Contains("<Bold>"))
            {
                try
                {
                    textBlock.Inlines.Clear();

                    // Environment.NewLine comes first so CRLF becomes one line break, not two.
                    var formattedText = text.Replace(Environment.NewLine, "<LineBreak/>")
                                            .Replace("\r\n", "<LineBreak/>")
                                            .Replace("\n", "<LineBreak/>");

                    // The text becomes inline XAML, so a stray "<" or "&" makes the parse throw
                    // and the catch below shows the raw text.
                    var span = (Span)XamlReader.Parse($"<Span xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">{formattedText}</Span>");

                    // The inlines are copied to a list first, because adding an inline to another
                    // collection removes it from the Span.
                    textBlock.Inlines.AddRange(span.Inlines.ToList());
                }
                catch
                {
                    // The raw string, tags included, is shown if parsing fails.
                    textBlock.Text = text;
                }
            }
            else
            {
                textBlock.Text = text;
            }
        }

        #region Properties

        /// <summary>
        /// Gets the warning icon source.
        /// </summary>
        public VideoOSIconSourceBase WarningIcon => new VideoOSIconBuiltInSource { Icon = VideoOSIconBuiltInSource.Icons.StatusWarning };

        /// <summary>
        /// Gets or sets whether the dialog has an icon.
        /// </summary>
        public bool HasIcon { get; set; }
        #endregion

        #region EventHandlers

        #region Button Click

        /// <summary>
        /// Cancel button click
        /// </summary>
        private void OnCancelButtonClick(object sender, EventArgs eventArgs)
        {
            // Setting DialogResult on a modal dialog already closes it; the extra Close keeps the
            // same end when not shown modally.
            DialogResult = false;

            Close();
        }

        /// <summary>
        /// Confirm button click
        /// </summary>
        private void OnConfirmButtonClick(object sender, EventArgs eventArgs)
        {
            DialogResult = true;

            Close();
        }
        #endregion
        #endregion
    }
}
