/*
 * Code-behind for the error page: its small hyperlink button opens, in Notepad, the file of each
 * trace listener that is a FileLogger, so the user can read the log.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

using VideoOS.Installer.Framework.Logging;
using VideoOS.Installer.Framework.Utilities;
using VideoOS.Installer.Framework.UI.ViewModel;

namespace VideoOS.Installer.Framework.UI.View
{
    /// <summary>
    /// Interaction logic for ErrorView.xaml
    /// </summary>
    public partial class ErrorView : UserControl
    {
        public ErrorView()
        {
            InitializeComponent();
        }

        private void VideoOSButtonHyperlinkSmall_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Each FileLogger found opens its own Notepad window, and any exception raised
                // while listing listeners or starting Notepad is written to the trace instead of
                // being thrown.
                foreach (TraceListener tracelistener in Trace.Listeners)
                {
                    if (tracelistener is FileLogger fileLogger)
                    {
                        Process.Start("notepad.exe", fileLogger.Location);
                    }
                }
            }
            catch (System.Exception x)
            {
                Trace.WriteLine(x); 
            }
        }
    }
}
