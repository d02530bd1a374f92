/*
 * Models one installable product component for the client UI, with its versions, install status,
 * icon and the hosts it can be installed on, and raises change notifications so bound views stay
 * current. Derived properties such as IsUpdating, InstalledOnFormatted, SelectedHostCount,
 * HasSelectedHosts and HostsSummary are recomputed on each read, so setters and the host handler
 * raise notifications for them by name. Hosts are subscribed to Host_PropertyChanged as they come
 * in through AddHost or the HostItems setter, and are unsubscribed as they leave through
 * RemoveHost or that setter. Icons come from OEM base64 data when it is present, otherwise from a
 * packaged image, and are resolved once per item. CanInstallArguments is a separate small holder
 * for an install decision and its argument string.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using VideoOS.Installation.Manager.Client.Properties;
using VideoOS.Installation.Manager.Common;
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Core.Common;
using VideoOS.Installation.Manager.Core.Common.Enums;
using VideoOS.Installation.Manager.Core.Oem;
using VideoOS.Installation.Manager.MVVM;
using VideoOS.Platform.UI.Controls;

namespace VideoOS.Installation.Manager.Client.Common
{
    public class ComponentItem : ViewModelBase
    {
        private Version _latestVersion;
        private ComponentStatus _status;


        public string ComponentName { get; set; } = string.Empty; // "Recording Server", "Smart Client", etc.

        public Version CurrentVersion { get; set; }
        public virtual bool IsPatch { get { return false; } }
        public string Category { get; set; } = string.Empty;

        public bool CanUninstall { get; set; }
        public bool IsLatestVersionOnline { get; set; }

        /// <summary>
        /// Whether this component's install process requires displaying UI (e.g. Management Client).
        /// </summary>
        public bool ShowsInstallProcessDialog { get; set; }

        /// <summary>
        /// Indicates whether this component requires a Management Server to be installed or
        /// selected as a host before it can be installed.
        /// </summary>
        public bool RequiresManagementServer { get; set; }
        /// <summary>
        /// A change notification is raised only when the value differs, and System.Version compares
        /// by value, so assigning an equal version that was parsed again raises nothing.
        /// </summary>
        public Version LatestVersion
        {
            get { return _latestVersion; }
            set
            {
                if (_latestVersion != value)
                {
                    _latestVersion = value;
                    NotifyPropertyChanged(nameof(LatestVersion));
                }
            }
        }
        public List<SystemRequirementItemDTO> SystemRequirements { get; set; } = new List<SystemRequirementItemDTO>();

        /// <summary>
        /// A Status change also notifies IsUpdating, because that property is computed from Status
        /// and has no setter of its own.
        /// </summary>
        public ComponentStatus Status
        {
            get { return _status; }
            set
            {
                if (_status != value)
                {
                    _status = value;
                    NotifyPropertyChanged(nameof(Status));
                    NotifyPropertyChanged(nameof(IsUpdating));
                }
            }
        }
        /// <summary>
        /// Drives the icon lookup and takes part in equality and hashing.
        /// </summary>
        public ProductComponentType ComponentType { get; protected set; }

        private ImageSource _cachedIcon;
        private bool _iconResolved;

        /// <summary>
        /// The icon is resolved on first read and then cached, and _iconResolved is kept apart from
        /// _cachedIcon so that a null result is also cached and the lookup is not repeated on every
        /// read.
        /// </summary>
        public virtual ImageSource Icon
        {
            get
            {
                if (_iconResolved)
                    return _cachedIcon;

                _cachedIcon = ResolveIcon();
                _iconResolved = true;
                return _cachedIcon;
            }
        }

        private ImageSource ResolveIcon()
        {
            // An OEM icon takes precedence, and the packaged image path is used only when
            // GetOemIconForType yields nothing.
            var fromOem = GetOemIconForType(ComponentType);
            if (fromOem != null)
            {
                return fromOem;
            }

            var iconPath = GetIconPathForType(ComponentType);
            if (string.IsNullOrEmpty(iconPath))
            {
                return null;
            }

            // Any failure while building the image, such as a bad URI or a missing resource,
            // yields a null icon instead of an exception.
            try
            {
                return new BitmapImage(new Uri(iconPath, UriKind.RelativeOrAbsolute));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Only the Management Client and the 64-bit Smart Client types are mapped to OEM icon
        /// data, so every other type gets null here and falls back to a packaged image.
        /// </summary>
        internal static ImageSource GetOemIconForType(ProductComponentType type)
        {
            var base64 = type switch
            {
                ProductComponentType.ManagementClient => OemManager.ManagementClientIconBase64,
                ProductComponentType.SmartClientX64 => OemManager.SmartClientIconBase64,
                _ => null
            };
            if (!string.IsNullOrEmpty(base64))
            {
                return VideoOS.Installation.Manager.Plugins.Sdk.OemExtensionsHelper
                    .GetBitmapFromResourceObject(base64);
            }
            return null;
        }

        /// <summary>
        /// Maps a component type to a WPF pack URI for an image among the application resources,
        /// and any type not listed gets the cloud icon.
        /// </summary>
        internal static string GetIconPathForType(ProductComponentType type)
        {
            return type switch
            {
                ProductComponentType.EventServer => @"pack://application:,,,/Resources/Icons/event_server.png",
                ProductComponentType.FailoverRecordingServer => @"pack://application:,,,/Resources/Icons/recording_server_failover.png",
                ProductComponentType.LogServer => @"pack://application:,,,/Resources/Icons/log_server.png",
                ProductComponentType.ManagementClient => @"pack://application:,,,/Resources/Icons/management_client.png",
                ProductComponentType.ManagementServer => @"pack://application:,,,/Resources/Icons/management_server.png",
                ProductComponentType.MobileServer => @"pack://application:,,,/Resources/Icons/mobile_server.png",
                ProductComponentType.RecordingServer => @"pack://application:,,,/Resources/Icons/recording_server.png",
                ProductComponentType.SmartClientX64 => @"pack://application:,,,/Resources/Icons/smart_client.png",
                _ => @"pack://application:,,,/Resources/Icons/cloud_icon.png"
            };
        }

        /// <summary>
        /// A new wrapper is built on each read, and if Icon is null or is not a BitmapSource, the
        /// wrapper's BitmapSource is null.
        /// </summary>
        public VideoOSIconBitmapSource? IconSourceObject => new VideoOSIconBitmapSource() { BitmapSource = Icon as BitmapSource };
        private DateTime? _installedOn;
        public DateTime? InstalledOn
        {
            get { return _installedOn; }
            set
            {
                if (_installedOn != value)
                {
                    _installedOn = value;
                    NotifyPropertyChanged(nameof(InstalledOn));
                    NotifyPropertyChanged(nameof(InstalledOnFormatted));
                }
            }
        }
        /// <summary>
        /// Formats the date in day-month-year order, and in a .NET custom format the slash is
        /// replaced by the current culture's date separator; the result is null when InstalledOn is
        /// unset.
        /// </summary>
        public string InstalledOnFormatted => InstalledOn?.ToString("dd/MM/yyyy");
        public ProductState State { get; set; }

        public ObservableCollection<HostItem> HostItems
        {
            get { return _hostItems; }
            set
            {
                // Every host in the outgoing collection is unsubscribed first, so hosts that are
                // swapped out stop sending selection changes to this item.
                if (_hostItems != null)
                {
                    foreach (var host in _hostItems)
                    {
                        host.PropertyChanged -= Host_PropertyChanged;
                    }
                }
                // Null is replaced by an empty collection, so the Count and Any calls in this
                // class can rely on a non-null value.
                _hostItems = value ?? new ObservableCollection<HostItem>();
                foreach (var host in _hostItems)
                {
                    host.PropertyChanged += Host_PropertyChanged;
                }
                NotifyPropertyChanged(nameof(HostItems));
                NotifyPropertyChanged(nameof(SelectedHostCount));
            }
        }

        private ObservableCollection<HostItem> _hostItems = [];
        public int SelectedHostCount => HostItems?.Count(h => h.IsSelected) ?? 0;
        public ComponentItem(ProductComponentType componentType)
        {
            ComponentType = componentType;
            foreach (var host in HostItems)
            {
                host.PropertyChanged += Host_PropertyChanged;
            }
        }
        /// <summary>
        /// Only IsSelected changes matter here, and each one raises notifications for the three
        /// selection-based properties so their bound views read them again.
        /// </summary>
        internal void Host_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(HostItem.IsSelected))
            {
                NotifyPropertyChanged(nameof(SelectedHostCount));
                NotifyPropertyChanged(nameof(HasSelectedHosts));
                NotifyPropertyChanged(nameof(HostsSummary));
            }
        }

        public bool HasSelectedHosts => HostItems.Any(h => h.IsSelected);
        public bool HasHosts => HostItems.Count > 0;

        /// <summary>
        /// Summary text for the Hosts button, e.g. "Hosts" or "Hosts (2)".
        /// </summary>
        public string HostsSummary => HostItems.Count == 0 ? Resources.Hosts : $"{Resources.Hosts} ({HostItems.Count})";

        /// <summary>
        /// Whether this component supports patch removal (rollback) via a dialog.
        /// Override in derived classes and return true to show a Remove Patches button on the product page.
        /// </summary>
        public virtual bool CanRemovePatches { get { return false; } }

        /// <summary>
        /// A patch item never offers package uninstall, whatever CanUninstall says, and any other
        /// item follows CanUninstall.
        /// </summary>
        public bool CanUninstallPackage
        {
            get
            {
                if (!CanUninstall || IsPatch)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// This is true for four statuses (updates available, installing, queued and updating), and
        /// any other status gives false.
        /// </summary>
        public bool IsUpdating
        {
            get
            {
                return Status == ComponentStatus.UpdatesAvailable ||
                       Status == ComponentStatus.Installing ||
                       Status == ComponentStatus.Queued ||
                       Status == ComponentStatus.Updating;
            }
        }
        /// <summary>
        /// Two items are equal when type, name, current version and latest version all match, while
        /// hosts, status and every other property are ignored; versions compare by value, and two
        /// null versions count as equal.
        /// </summary>
        public override bool Equals(object other)
        {
            if (other == null)
            {
                return false;
            }

            if (!(other is ComponentItem safeOther))
            {
                return false;
            }

            // GetHashCode is overridden to match, so two items that compare equal land in the
            // same hash bucket.
            return ComponentType == safeOther.ComponentType && ComponentName == safeOther.ComponentName && CurrentVersion == safeOther.CurrentVersion && LatestVersion == safeOther.LatestVersion;
        }
        public override int GetHashCode()
        {
            return HashCode.Combine(ComponentType, ComponentName, CurrentVersion, LatestVersion);
        }
        /// <summary>
        /// Adds a host to this component. If a host with the same ID already exists, this method does nothing.
        /// </summary>
        public void AddHost(HostItem host)
        {
            // Hosts are identified by Id, so a host whose Id is already present is ignored and
            // this method never subscribes twice for the same Id.
            if (!HostItems.Any(h => h.Id == host.Id))
            {
                host.PropertyChanged += Host_PropertyChanged;
                HostItems.Add(host);
                NotifyPropertyChanged(nameof(SelectedHostCount));
                NotifyPropertyChanged(nameof(HasSelectedHosts));
                NotifyPropertyChanged(nameof(HostsSummary));
            }
        }

        public void RemoveHost(Guid hostId)
        {
            // Nothing happens when no host has the given Id; otherwise the host is unsubscribed
            // before removal so it stops notifying this item.
            var existingHostsById = HostItems.ToDictionary(h => h.Id);
            if (existingHostsById.TryGetValue(hostId, out var host))
            {
                host.PropertyChanged -= Host_PropertyChanged;
                HostItems.Remove(host);
                NotifyPropertyChanged(nameof(SelectedHostCount));
                NotifyPropertyChanged(nameof(HasSelectedHosts));
                NotifyPropertyChanged(nameof(HostsSummary));
            }
        }

        /// <summary>
        /// Ensures that if there is only one host in this component, that host is selected.
        /// This is useful for components that only ever have one host (like the management server for management components).
        /// </summary>
        internal void UpdateHostsSelection()
        {
            // With no hosts nothing happens, and with two or more hosts the current selection is
            // left as it is, so only a single host is forced to selected.
            if (HostItems.Count == 0)
            {
                return;
            }
            // if there is only one host, it is always selected, because there is nothing else to select.
            if (HostItems.Count == 1)
            {
                HostItems[0].IsSelected = true;
            }
        }

        public void ClearHostSelection()
        {
            if (HostItems.Count == 0)
            {
                return;
            }
            var hostsToDeselect = HostItems.Where(h => h.IsSelected).ToArray();
            foreach (var host in hostsToDeselect)
            {
                host.IsSelected = false;
            }
            // These notifications are raised even when no host was selected, and HostsSummary is
            // not raised here because it depends only on the host count.
            NotifyPropertyChanged(nameof(SelectedHostCount));
            NotifyPropertyChanged(nameof(HasSelectedHosts));
        }
    }
    /// <summary>
    /// Carries the result of an install check, made up of whether the install can go ahead, the
    /// argument string to use, and a usage-data flag that defaults to false when it is not passed.
    /// </summary>
    public class CanInstallArguments
    {
        public CanInstallArguments(bool canInstall, string installArguments, bool shareUsageData = false)
        {
            CanInstall = canInstall;
            InstallArguments = installArguments;
            ShareUsageData = shareUsageData;
        }
        public bool CanInstall { get; set; }
        public string InstallArguments { get; set; }
        public bool ShareUsageData { get; set; }
    }
}
