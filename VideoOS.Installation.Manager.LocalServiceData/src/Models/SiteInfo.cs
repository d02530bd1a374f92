/*
 * Holds the stored record of one registered site: its host identity, certificate, authorization
 * and reporting times, status and installed product components. The component list is left out of
 * JSON output when it is null.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using VideoOS.Installation.Manager.Core;

namespace VideoOS.Installation.Manager.LocalServiceData.Models;

public class SiteInfo : IDatabaseEntity
{
    public SiteInfo()
    {
        ProductComponents = new List<ProductComponent>();
    }

    [Key]
    public Guid Id{ get; set; }

    public string Hostname { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public string IpAddresses { get; set; } = string.Empty;

    public string SiteCertificate { get; set; } = string.Empty;

    public bool IsAuthorized { get; set; }

    public DateTime RegistrationTime { get; set; }

    public DateTime AuthorizationTime { get; set; }
    public DateTime LastReportedTime { get; set; }

    /// <summary>
    /// Status is a concurrency token, so Entity Framework checks its original value on update and
    /// rejects a save when another writer has changed it first.
    /// </summary>
    [ConcurrencyCheck]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public HostStatus Status{ get; set; }

    public bool HasInstalledComponents { get; set; }

    public DateTime LastModified { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// List of product components installed on this site.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public List<ProductComponent> ProductComponents { get; set; } = new List<ProductComponent>();
}
