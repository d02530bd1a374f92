/*
 * Lets only one client process run, using a named mutex built from the brand and product names.
 * The first process sets up file logging, hooks the dispatcher exception handler, and shows the
 * themed main window. Any later process broadcasts a registered window message asking the running
 * client to come to the front, then shuts itself down. Unhandled UI-thread exceptions are logged
 * as warnings and swallowed when any exception in their inner chain is a cancellation, HTTP, IO or
 * socket error; all others are logged as critical and shown in a message box.
 */
using Microsoft.Extensions.Logging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using VideoOS.Installation.Manager.Client.Controls;
using VideoOS.Installation.Manager.Core;
using VideoOS.Platform.UI.Controls;

namespace VideoOS.Installation.Manager.Client
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Posts the message and returns without waiting for any receiving window to process it.
        /// </summary>
        [DllImport("user32")]
        private static extern bool PostMessage(IntPtr hwnd, Int32 msg, IntPtr wparam, IntPtr lparam);

        /// <summary>
        /// Registering the same string returns the same message id in every process of the session,
        /// which is how the second instance and the running one agree on the message.
        /// </summary>
        [DllImport("user32", CharSet = CharSet.Unicode)]
        private static extern Int32 RegisterWindowMessage(string message);

        /// <summary>
        /// Win32's broadcast handle sends the posted message to all top-level windows.
        /// </summary>
        public readonly IntPtr HWND_BROADCAST = (IntPtr)0xffff;
        public readonly int WM_BRINGINSTALLATIONMANAGERTOFRONT = RegisterWindowMessage("WM_BRINGINSTALLATIONMANAGERTOFRONT");

        /// <summary>
        /// Stays null unless this process wins the mutex; it is assigned before the exception
        /// handler is subscribed, so the handler never sees null.
        /// </summary>
        public static ILogger Logger = null;

        private static readonly Mutex _mutex = new Mutex(true, $"{VideoOS.Installation.Manager.Core.Oem.OemManager.BrandName} {VideoOS.Installation.Manager.Core.Oem.OemManager.ProductName}");

        public App()
        {
            // The application exits as soon as its last window closes.
            ShutdownMode = ShutdownMode.OnLastWindowClose;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Singleplication (only allows one instance to run)
            if (_mutex.WaitOne(TimeSpan.Zero, true))
            {
                // Writes log files to the client's Logs folder under ProgramData, keeping every
                // level from Trace up.
                ILoggerFactory loggerFactory = LoggerFactory.Create(builder =>
                {
                    builder.AddProvider(new FileLoggerProvider(Path.Combine(PathHelper.ProgramDataClient, "Logs"), "InstallationManager.Client", LogLevel.Trace));
                });
                Logger = loggerFactory.CreateLogger("Client");
                Logger.LogInformation("[Client] Version: {Version}", Core.CommonUtils.ApplicationVersion.Get());

                Current.DispatcherUnhandledException += AppDispatcherUnhandledException;
                // Holds the same id as WM_BRINGINSTALLATIONMANAGERTOFRONT, because both register
                // the same string.
                Current.Properties["MessageBringToFront"] = RegisterWindowMessage("WM_BRINGINSTALLATIONMANAGERTOFRONT");

                MainWindow wnd = new MainWindow();
                // The theme is applied before Show so the window first appears already styled.
                ApolloThemeHelper.ApplyTheme(this, wnd, Core.Oem.OemManager.PrimaryColor, Core.Oem.OemManager.BrandName);
                wnd.Show();
                _mutex.ReleaseMutex();
                base.OnStartup(e);
            }
            else
            {
                // Runs when WaitOne with a zero timeout fails to get the mutex, because another
                // process holds it.
                PostMessage(HWND_BROADCAST, WM_BRINGINSTALLATIONMANAGERTOFRONT, IntPtr.Zero, IntPtr.Zero);
                Current.Shutdown();
            }
        }

        private void AppDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Suppress transient network errors (HttpRequestException with no inner exception)
            // that occur when the server restarts during development. These leak through SignalR's
            // internal async loop as unhandled dispatcher exceptions.
            if (IsTransientNetworkException(e.Exception))
            {
                Logger.LogWarning(e.Exception, "Transient network error suppressed (likely server restart).");
                // Marking the exception handled keeps WPF from tearing the application down.
                e.Handled = true;
                return;
            }

            // Handled stays false on this path, so after the box is dismissed the exception
            // carries on as unhandled.
            Logger.LogCritical($"An unexpected error occurred:{Environment.NewLine}{e.Exception}");
            VideoOSMessageBox.Show(Current.MainWindow, global::VideoOS.Installation.Manager.Client.Properties.Resources.Error, global::VideoOS.Installation.Manager.Client.Properties.Resources.AnUnexpectedError, global::VideoOS.Installation.Manager.Client.Properties.Resources.SeeLogFile, VideoOSMessageBox.Buttons.OK, VideoOSMessageBox.ResultButtons.OK, new VideoOSIconBuiltInSource() { Icon = VideoOSIconBuiltInSource.Icons.CAUTION });
        }

        /// <summary>
        /// Checks if an exception is a transient network error that should not be surfaced to the user.
        /// These occur during development when the server restarts and the client's SignalR/HTTP
        /// connections briefly fail.
        /// </summary>
        private static bool IsTransientNetworkException(Exception ex)
        {
            // Walk the inner exception chain — SignalR wraps these
            Exception? current = ex;
            // Returns true at the first link of the chain that matches; for example, an exception
            // whose inner exception is an HttpRequestException matches on the second pass.
            while (current != null)
            {
                if (current is System.Threading.Tasks.TaskCanceledException
                    || current is OperationCanceledException
                    || current is System.Net.Http.HttpRequestException
                    || current is System.IO.IOException
                    || current is System.Net.Sockets.SocketException)
                {
                    return true;
                }
                current = current.InnerException;
            }
            // Reached only when no exception in the chain is one of the listed types.
            return false;
        }
    }
}
