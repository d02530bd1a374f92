using System.Collections.Generic;
using System.Windows;
using VideoOS.Installation.Manager.Client.Common;
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.MVVM;

namespace VideoOS.Installation.Manager.Common
{
    public class HostItem : ViewModelBase
    {
        private HostStatus _status = HostStatus.NotResponding;
        private string _statusTooltip = string.Empty;
        private string _address = string.Empty;
        private List<string> _componentNames = new List<string>();
        public Guid Id { get; internal set; }

        public string HostName { get; set; } = string.Empty;

        public string Address
        {
            get { return _address; }
            set
            {
                _address = value;
                NotifyPropertyChanged("Address");
            }
        }

        public string StatusTooltip
        {
            get { return _statusTooltip; }
            set
            {
                _statusTooltip = value;
                NotifyPropertyChanged("StatusTooltip");
            }
        }

        /// <summary>
        /// Current operational status of the host.
        /// Changing this also raises <see cref="IsUpdating"/> so the UI updates automatically.
        /// </summary>
        public HostStatus Status
        {
            get { return _status; }
            set
            {
                _status = value;
                NotifyPropertyChanged("Status");
                // IsUpdating and AvailabilityStatus are computed from Status and have no setters,
                // so this setter must raise their change notifications or bound views keep showing
                // the old values.
                NotifyPropertyChanged("IsUpdating");
                NotifyPropertyChanged("AvailabilityStatus");
                NotifyPropertyChanged("UpdatingVisibility");
                NotifyPropertyChanged("StatusDescription");
            }
        }

        /// <summary>
        /// Space-separated list of component display names installed on this host.
        /// </summary>
        public string Components
        {
            // With no components this is an empty string; names that contain spaces can't be told
            // apart here, so ComponentNames is the source for individual entries.
            get { return string.Join(" ", ComponentNames); }
        }

        /// <summary>
        /// The individual component display names installed on this host.
        /// </summary>
        public List<string> ComponentNames
        {
            get { return _componentNames; }
            set
            {
                // The list is replaced, not changed in place, to refresh the view; adding to the
                // current list raises no notification, so Components, ComponentCount and the
                // tooltip stay stale.
                _componentNames = value;
                NotifyPropertyChanged("ComponentNames");
                NotifyPropertyChanged("Components");
                NotifyPropertyChanged("ComponentCount");
                NotifyPropertyChanged("ComponentNamesTooltip");
            }
        }

        /// <summary>
        /// The number of components installed on this host.
        /// </summary>
        public int ComponentCount => ComponentNames.Count;

        /// <summary>
        /// Tooltip text showing each component on its own line.
        /// </summary>
        public string ComponentNamesTooltip => string.Join(Environment.NewLine, ComponentNames);

        private bool _isSelected = false;

        public bool IsSelected
        {
            get { return this._isSelected; }
            set
            {
                // Notifies only on a real change, so two-way selection bindings don't loop or fire
                // again for the same value.
                if (this._isSelected != value)
                {
                    this._isSelected = value;
                    this.NotifyPropertyChanged("IsSelected");
                }
            }
        }

        public bool IsUpdating
        {
            get
            {
                // Every busy state the service reports (installing, updating, uninstalling, removing a
                // patch) shows the busy indicator.
                return Status == HostStatus.Installing
                    || Status == HostStatus.Updating
                    || Status == HostStatus.Uninstalling
                    || Status == HostStatus.RemovingPatch;
            }
        }

        public Visibility UpdatingVisibility
        {
            get
            {
                if (IsUpdating)
                    return Visibility.Visible;
                // Hidden rather than Collapsed keeps the indicator's space in the layout, so rows
                // don't shift when a host starts or stops updating.
                return Visibility.Hidden;
            }
        }

        /// <summary>
        /// Availability status for category filtering.
        /// </summary>
        public HostAvailabilityStatus AvailabilityStatus
        {
            get
            {
                // RestartRequired is checked before Offline; every other status, busy ones
                // included, counts as Online for filtering.
                if (Status == HostStatus.PendingReboot)
                    return HostAvailabilityStatus.PendingRestart;
                if (Status == HostStatus.NotResponding)
                    return HostAvailabilityStatus.Offline;
                return HostAvailabilityStatus.Online;
            }
        }

        /// <summary>
        /// Gets the description from the HostStatus enum.
        /// </summary>
        public string StatusDescription => EnumHelper.GetDescription(Status);
    }
}
