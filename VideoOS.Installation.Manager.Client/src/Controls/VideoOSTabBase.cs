using System.Windows;
using System.Windows.Input;

namespace VideoOS.Installation.Manager.Client.Controls
{
    /// <summary>
    /// Abstract so that only concrete tab styles like VideoOSVerticalSimpleTabs are used directly.
    /// </summary>
    public abstract class VideoOSTabBase : System.Windows.Controls.TabControl
    {
        public VideoOSTabBase()
        {
        }
        /// <summary>
        /// Registered without metadata, so the default is null and callers must allow for no
        /// command.
        /// </summary>
        public static readonly DependencyProperty PreviewSelectionChangeCommandProperty =
            DependencyProperty.Register(nameof(PreviewSelectionChangeCommand), typeof(ICommand), typeof(VideoOSTabBase));

        /// <summary>
        /// Command to be invoked before the selection change is completed.
        /// The content of this property will provide a ICommand to be invoked during the transitioning from one tab to the other while the new tab is being shown.
        /// </summary>
        public ICommand PreviewSelectionChangeCommand
        {
            get => (ICommand)GetValue(PreviewSelectionChangeCommandProperty);
            set => SetValue(PreviewSelectionChangeCommandProperty, value);
        }
    }
}
