/*
 * Hosts the main window, bound to a main view model that is created on first use. It hooks the
 * window's native message loop so that one message activates the window and restores it if
 * minimized; that message's id comes from the application properties under "MessageBringToFront".
 * The hook is added once the native handle exists and removed when the window closes. Logging out
 * runs the home view model's connect command.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using VideoOS.Installation.Manager.Client.MVVM.ViewModels;
using VideoOS.Installation.Manager.Core.CommonUtils;
using VideoOS.Platform.UI.Controls;

namespace VideoOS.Installation.Manager.Client
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : VideoOSWindow
    {
        private HwndSource _hwndSource;
        private MainViewModel _mainModel;

        public MainWindow()
        {
            InitializeComponent();
            DataContext = MainViewModel;
        }

        public MainViewModel MainViewModel
        {
            get
            {
                if (_mainModel == null)
                {
                    _mainModel = new MainViewModel();
                }
                return _mainModel;
            }
        }

        /// <summary>
        /// Reads the message id on every message and does nothing if the property is absent. It
        /// never sets handled and always returns zero, so every message still reaches default
        /// processing.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            var wmId = App.Current.Properties["MessageBringToFront"];
            if (wmId != null && msg == (int)wmId)
            {
                Activate();
                if (WindowState == WindowState.Minimized)
                {
                    WindowState = WindowState.Normal;
                }
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// The native handle exists only from this point on, so the hook cannot be attached in the
        /// constructor.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            _hwndSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            _hwndSource?.AddHook(new HwndSourceHook(WndProc));
        }

        private void VideoOSWindow_Closed(object sender, EventArgs e)
        {
            try
            {
                _hwndSource?.RemoveHook(new HwndSourceHook(WndProc));
            }
            catch
            {
            }
        }

        private void Logout_Click(object sender, EventArgs e)
        {
            MainViewModel.HomeViewModel.ConnectToServerCommand.Execute(null);
        }

    }
}
