using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace VideoOS.Installation.Manager.Core;

/// <summary>
/// Stores one remote site and what it reports. The constructor and the property initializers both
/// create the components list and security info, so neither is null on a new instance.
/// </summary>
public class SiteInfoDTO : IDatabaseEntity
{
    [Key]
    public Guid Id { get; set; } = Guid.Empty;
    public string Hostname { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string IpAddresses { get; set; } = string.Empty;

    /// <summary>
    /// Used for indirectly read and write list of ProductComponents from/to JSON
    /// </summary>
    /// <remarks>This property exists to work around System.Text.Json's restrictions on setting only some properties in
    /// a sub-object. If a property setter does not exist, an exception can be thrown when attempting to deserialize a JSON
    /// payload that only has some of the sub-object's properties set.<br/>
    /// For example: 
    /// {
    ///   "ProductComponents": [{
    ///       "componentType": 0,
    ///       "displayName": "Management Server",
    ///       "executablePath": "\"C:\\Program Files\\Server\\Server.Service.exe\""
    ///   }]
    /// }
    /// would fail due to "version" not having a setter.</remarks>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public List<ProductComponentDTO> ProductComponents { get; set; } = new List<ProductComponentDTO>();

    /// <summary>
    /// Written to JSON as the enum name, not its number.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public HostStatus Status { get; set; }

    /// <summary>
    /// Kept as its own flag, separate from the components list.
    /// </summary>
    public bool HasInstalledComponents { get; set; } = false;

    public DateTime LastReportedTime { get; set; }

    public SecurityInfo SecurityInfo { get; set; }

    /// <summary>
    /// Initialized to the creation time in UTC unless a caller overwrites it.
    /// </summary>
    public DateTime LastModified { get; set; } = DateTime.UtcNow;

    public SiteInfoDTO()
    {
        ProductComponents = new List<ProductComponentDTO>();
        SecurityInfo = new SecurityInfo();
    }
}

/// <summary>
/// Registration and authorization state of a site. IsAuthorized starts false, and SiteCertificate
/// is null until it is assigned.
/// </summary>
public class SecurityInfo
{
    public bool IsAuthorized { get; set; } = false;
    public string SiteCertificate { get; set; }
    public DateTime RegistrationTime { get; set; }
    public DateTime AuthorizationTime { get; set; }
}

/// <summary>
/// TaskError is a class that represents an error that occurred during the execution of a task.
/// </summary>
public class TaskError
{
    /// <summary>
    /// Gets or sets the type of the task error. <br />
    /// This property is serialized to JSON as a string using JsonStringEnumConverter.
    /// </summary>
    [EnumDataType(typeof(TaskErrorType))]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public TaskErrorType ErrorType { get; set; }
    /// <summary>
    /// Gets or sets the error message. Most times this will match the task error type converted to a string but it can also be a custom message. <br />
    /// </summary>
    public string ErrorText { get; set; } = string.Empty;
}

/// <summary>
/// TaskProperties is a class that represents the properties of a task in the system.
/// </summary>
public class TaskProperties
{
    /// <summary>
    /// Gets or sets the unique identifier of the task. <br />
    /// Due to the current ScheduledJobs library implementation, this is populated after the task is scheduled.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    /// <summary>
    /// Custom unique identifier for the task operation.
    /// </summary>
    /// <remarks>OperationId is used to track the task operation across different components and systems.<br />
    /// We use this for debugging.</remarks>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string OperationId { get; set; } = null;
    /// <summary>
    /// Gets or sets the unique identifier of the site associated with the task. <br />
    /// Used as a filter by the SiteInfoService in chaining tasks. SiteId is also displayed in task listings.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public Guid SiteId { get; set; } = Guid.Empty;
    /// <summary>
    /// Gets or sets the hostname of the management server. <br />
    /// This property is populated by the server because the product metadata Id is a hash of the HostName.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string HostName { get; set; } = string.Empty;
    /// <summary>
    /// Gets or sets the type of task. This property is required to create new tasks.
    /// Supported task types: Install, Update, Uninstall, PatchPackageUninstall, RestartRemoteSite
    ///
    /// This property is serialized to JSON using the StringEnumConverter.
    /// </summary>
    [EnumDataType(typeof(TaskType))]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public TaskType TaskType { get; set; }
    /// <summary>
    /// Gets or sets the unique identifier of the package associated with the task. <br />
    /// Must match a package Id from VideoOS.Installation.Manager/files/Update Manager/Feed/ProductsMetadata.json on the server from the deployment tools.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public Guid PackageId { get; set; } = Guid.Empty;
    /// <summary>
    /// Gets or sets the progress percentage of the task.
    /// </summary>
    public double Progress { get; set; } = 0.0;
    /// <summary>
    /// Gets or sets the State of the task (Queued, Executing, Error, Completed). <br />
    /// This property is serialized to JSON using the StringEnumConverter.
    /// </summary>
    [EnumDataType(typeof(TaskState))]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public TaskState State { get; set; }
    /// <summary>
    /// Gets or sets the timestamp indicating when the task was created.
    /// </summary>
    public DateTime TimeCreated { get; set; }
    /// <summary>
    /// Gets or sets the error message associated with the task.
    /// </summary>
    public TaskError Error { get; set; }
    /// <summary>
    /// Gets or sets the arguments associated with a custom task.
    /// </summary>
    /// <remarks>Arguments is used for package restart.</remarks>
    public string Arguments { get; set; } = string.Empty;
    /// <summary>
    /// Gets or sets the package execution exit code associated with the task.
    /// </summary>
    /// <remarks>This is used in TaskResult. When a task execution completes, we will try to get this value from the change log.</remarks>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? PackageExecutionExitCode { get; set; } = null;
    /// <summary>
    /// Gets or sets the product component type which is associated with the task.
    /// </summary>
    /// <remarks>This is used for package downgrade workflows.</remarks>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ProductComponentType ComponentType { get; set; }
    /// <summary>
    /// Gets or sets a value indicating whether the usage data should be shared.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool ShareUsageData { get; set; } = false;
    /// <summary>
    /// Gets or sets the package file name.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string PackageFileName { get; set; } = string.Empty;
    /// <summary>
    /// Gets or sets progress text.
    /// </summary>
    public string ProgressText { get; set; } = string.Empty;
    /// <summary>
    /// Gets or sets the package version.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public Version PackageVersion { get; set; } = null;
}
