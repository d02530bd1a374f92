/*
 * A view-model entry for one segmented tab, holding its header text, arbitrary content and a badge
 * flag. Each setter stores the new value and calls NotifyPropertyChanged only when it differs from
 * the current one.
 */
using VideoOS.Installation.Manager.MVVM;

namespace VideoOS.Installation.Manager.Client.Controls.Tabs
{
    public class SegmentedTabItem : ViewModelBase
    {
        /// <summary>
        /// The header starts as an empty string rather than null.
        /// </summary>
        private string _header = string.Empty;
        private object _content;
        private bool _isBadgeVisible;

        public string Header
        {
            get => _header;
            set
            {
                if (_header != value)
                {
                    _header = value;
                    NotifyPropertyChanged(nameof(Header));
                }
            }
        }

        public object Content
        {
            get => _content;
            set
            {
                // Content is an object, so != compares references. A different object with equal
                // contents still counts as a change and raises a notification.
                if (_content != value)
                {
                    _content = value;
                    NotifyPropertyChanged(nameof(Content));
                }
            }
        }

        public bool IsBadgeVisible
        {
            get => _isBadgeVisible;
            set
            {
                if (_isBadgeVisible != value)
                {
                    _isBadgeVisible = value;
                    NotifyPropertyChanged(nameof(IsBadgeVisible));
                }
            }
        }
    }
}
