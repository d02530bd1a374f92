namespace VideoOS.Installation.Manager.Core;

public class ServerOptions
{
    // Keys of the options dictionary the client sends to PUT /Options: the property names.
    public const string PACKAGES_LOCAL_PATH = nameof(PackagesLocalPath);
    public const string PACKAGES_ONLINE_CHECK_ENABLED = nameof(PackagesOnlineCheckEnabled);
    public const string PACKAGES_ONLINE_CHECK_INTERVAL = nameof(PackagesOnlineCheckInterval);
    public const string OFFLINE_TIMEOUT_INTERVAL = nameof(OfflineTimeoutInterval);
    public const string REMOTE_SITES_UPDATE_BATCH_SIZE = nameof(RemoteSitesUpdateBatchSize);

    private const string DEFAULT_UPDATE_CHANNEL = "Production";
    private const string DEFAULT_FEED_BASE_PATH = "files/Update Manager/Feed";
    /// <summary>
    /// The floor for the offline timeout, in the same unit as the value stored.
    /// </summary>
    private const int SITE_UPDATE_INTERVAL_MIN = 600;
    /// <summary>
    /// The online check interval is in seconds (the service adds it with AddSeconds); 43200 is 12 hours.
    /// </summary>
    private const int PACKAGES_ONLINE_CHECK_INTERVAL_MIN = 43200; // 12 hours in seconds

    private bool _packagesOnlineCheckEnabled = false;

    public int OfflineTimeoutInterval
    {
        get => _offlineTimeoutInterval;
        // Values below 600 are raised to 600 rather than rejected, so a misconfigured timeout
        // cannot fall under the floor.
        set
        {
            if (value < SITE_UPDATE_INTERVAL_MIN)
                _offlineTimeoutInterval = SITE_UPDATE_INTERVAL_MIN;
            else
                _offlineTimeoutInterval = value;
        }
    }

    private int _offlineTimeoutInterval = SITE_UPDATE_INTERVAL_MIN;

    /// <summary>
    /// The field starts at 0, but the setter raises anything below 1 to 1, so only an unset value
    /// ever reads back as 0.
    /// </summary>
    private int _remoteSitesUpdateBatchSize = 0; // Default value for max parallel remote site updates

    public int RemoteSitesUpdateBatchSize
    {
        get => _remoteSitesUpdateBatchSize;
        set
        {
            if (value < 1)
                _remoteSitesUpdateBatchSize = 1; // Enforce a minimum of 1 to prevent a complete site update blockage
            else
                _remoteSitesUpdateBatchSize = value;
        }
    }

    public string PackagesLocalPath { get; set; } = string.Empty;

    public bool PackagesOnlineCheckEnabled
    {
        get { return _packagesOnlineCheckEnabled; }
        set
        {
            // The timestamp moves only on a real change; setting the same value again leaves it as
            // it was.
            if (value != _packagesOnlineCheckEnabled)
            {
                _packagesOnlineCheckEnabled = value;
                PackagesOnlineCheckLastModified = DateTime.UtcNow;
            }
        }
    }

    public DateTime PackagesOnlineCheckLastModified { get; private set; } = DateTime.UtcNow;

    private int _packagesOnlineCheckInterval = PACKAGES_ONLINE_CHECK_INTERVAL_MIN; // Default to 12 hours in seconds

    public int PackagesOnlineCheckInterval
    {
        get => _packagesOnlineCheckInterval;
        // Values below 43200 are clamped up to 43200, so checks happen at most once every 12 hours.
        set
        {
            if (value < PACKAGES_ONLINE_CHECK_INTERVAL_MIN) // Enforce a minimum of 12 hours
                _packagesOnlineCheckInterval = PACKAGES_ONLINE_CHECK_INTERVAL_MIN;
            else
                _packagesOnlineCheckInterval = value;
        }
    }

    public string PackagesOnlineUrl { get; set; } = string.Empty;

    public string PackagesOnlineDevicePackUrl { get; set; } = string.Empty;

    private string _updateChannel = string.Empty;
    public string UpdateChannel
    {
        get => string.IsNullOrWhiteSpace(_updateChannel)
            ? DEFAULT_UPDATE_CHANNEL
            : _updateChannel;
        set => _updateChannel = value;
    }

    private string _feedBasePath = string.Empty;
    /// <summary>
    /// An empty or whitespace-only value falls back to the default feed path on read.
    /// </summary>
    public string FeedBasePath
    {
        get => string.IsNullOrWhiteSpace(_feedBasePath)
            ? DEFAULT_FEED_BASE_PATH
            : _feedBasePath;
        set => _feedBasePath = value;
    }
}
