using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VideoOS.Installation.Manager.Client.Common;
using VideoOS.Installation.Manager.MVVM;

namespace VideoOS.Installation.Manager.Client.Controls.Buttons
{
    public partial class VideoOSSegmentedButtonGroup : UserControl
    {
        /// <summary>
        /// Identifies the SelectedSegmentType dependency property.
        /// </summary>
        public static readonly DependencyProperty SelectedSegmentTypeProperty =
            DependencyProperty.Register(
                nameof(SelectedSegmentType),
                typeof(SegmentType),
                typeof(VideoOSSegmentedButtonGroup),
                new PropertyMetadata(
                    SegmentType.Left,
                    new PropertyChangedCallback(OnSelectedSegmentTypeChanged)));

        /// <summary>
        /// Identifies the SegmentWidth dependency property.
        /// </summary>
        public static readonly DependencyProperty SegmentWidthProperty =
            DependencyProperty.Register(
                nameof(SegmentWidth),
                typeof(double),
                typeof(VideoOSSegmentedButtonGroup),
                new PropertyMetadata(160.5));

        /// <summary>
        /// Identifies the SegmentHeight dependency property.
        /// </summary>
        public static readonly DependencyProperty SegmentHeightProperty =
            DependencyProperty.Register(
                nameof(SegmentHeight),
                typeof(double),
                typeof(VideoOSSegmentedButtonGroup),
                new PropertyMetadata(32.0));

        /// <summary>
        /// Identifies the ItemsSource dependency property.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register(
                nameof(ItemsSource),
                typeof(IEnumerable<SegmentItem>),
                typeof(VideoOSSegmentedButtonGroup),
                new PropertyMetadata(null));

        /// <summary>
        /// Identifies the SelectedSegment dependency property.
        /// </summary>
        public static readonly DependencyProperty SelectedSegmentProperty =
            DependencyProperty.Register(
                nameof(SelectedSegment),
                typeof(SegmentItem),
                typeof(VideoOSSegmentedButtonGroup),
                new PropertyMetadata(
                    null,
                    OnSelectedSegmentChanged));

        public VideoOSSegmentedButtonGroup()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Gets the command used to select a segment.
        /// </summary>
        public ICommand SelectSegmentCommand
        {
            get
            {
                // A new RelayCommand is built on every read of the property, so bindings that read
                // it twice get two separate command instances.
                return new RelayCommand<object>(param =>
                {
                    // A SegmentItem parameter selects that exact item; a SegmentType parameter
                    // selects the first item whose Type matches.
                    if (param is SegmentItem item)
                    {
                        // Only update if different to prevent unnecessary updates
                        if (SelectedSegment != item)
                        {
                            SelectedSegment = item;
                            // The SelectedSegment callback already sets the type, so this
                            // assignment only repeats the same value and causes no further change.
                            SelectedSegmentType = item.Type;
                        }
                    }
                    else if (param is SegmentType type)
                    {
                        // Find and select the segment item with this type
                        SelectedSegmentType = type;
                        // Before ItemsSource is set there is no item to select.
                        foreach (var segment in ItemsSource ?? Enumerable.Empty<SegmentItem>())
                        {
                            if (segment.Type.Equals(type))
                            {
                                SelectedSegment = segment;
                                break;
                            }
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Gets or sets the collection of items to display in the segmented button group.
        /// </summary>
        public IEnumerable<SegmentItem> ItemsSource
        {
            get { return (IEnumerable<SegmentItem>)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        /// <summary>
        /// Gets or sets the width of each segment button.
        /// </summary>
        public double SegmentWidth
        {
            get { return (double)GetValue(SegmentWidthProperty); }
            set { SetValue(SegmentWidthProperty, value); }
        }

        /// <summary>
        /// Gets or sets the height of each segment button.
        /// </summary>
        public double SegmentHeight
        {
            get { return (double)GetValue(SegmentHeightProperty); }
            set { SetValue(SegmentHeightProperty, value); }
        }

        /// <summary>
        /// Gets or sets the currently selected segment type.
        /// </summary>
        public SegmentType SelectedSegmentType
        {
            get { return (SegmentType)GetValue(SelectedSegmentTypeProperty); }
            set { SetValue(SelectedSegmentTypeProperty, value); }
        }

        /// <summary>
        /// Gets or sets the currently selected segment item.
        /// </summary>
        public SegmentItem SelectedSegment
        {
            get { return (SegmentItem)GetValue(SelectedSegmentProperty); }
            set { SetValue(SelectedSegmentProperty, value); }
        }

        /// <summary>
        /// Handles property changes for the SelectedSegmentType dependency property.
        /// </summary>
        private static void OnSelectedSegmentTypeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // SelectedSegmentType and SelectedSegment update each other. The loop stops because a
            // dependency property raises no change callback when it is set to the value it already
            // has.
            if (d is VideoOSSegmentedButtonGroup group)
            {
                // Find and set the corresponding SegmentItem
                var segmentType = (SegmentType)e.NewValue;
                // Before ItemsSource is assigned, or if no item has the type, SelectedSegment stays
                // unchanged.
                foreach (var segment in group.ItemsSource ?? Enumerable.Empty<SegmentItem>())
                {
                    if (segment.Type.Equals(segmentType))
                    {
                        group.SelectedSegment = segment;
                        break;
                    }
                }
            }
        }

        private static void OnSelectedSegmentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Setting SelectedSegment to null leaves SelectedSegmentType as it was.
            if (d is VideoOSSegmentedButtonGroup group && e.NewValue is SegmentItem newSegmentItem)
            {
                // Update SelectedType, UI will auto update from binding
                 group.SelectedSegmentType = newSegmentItem.Type;
            }
        }
    }
}
