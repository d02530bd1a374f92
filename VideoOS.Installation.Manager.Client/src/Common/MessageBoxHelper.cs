using System.Linq;
using System.Windows;

namespace VideoOS.Installation.Manager.Client.Common
{
    /// <summary>
    /// State and helpers for the message boxes shown while logging in.
    /// </summary>
    public static class MessageBoxHelper
    {
        /// <summary>
        /// Set when waiting for the user to approve the server certificate timed out.
        /// </summary>
        public static bool ErrorOccurredWhileWaitingForCertificateApproval { get; set; }

        /// <summary>
        /// Closes the most recently opened window with the given title, from any thread.
        /// </summary>
        public static void CloseLastMessageBox(string title)
        {
            Application.Current?.Dispatcher.Invoke(() =>
            {
                Application.Current.Windows.OfType<Window>().LastOrDefault(w => w.Title == title)?.Close();
            });
        }
    }
}
