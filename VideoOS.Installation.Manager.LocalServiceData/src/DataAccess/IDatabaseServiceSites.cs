using Microsoft.Extensions.Logging;
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Core.Common.Enums;

namespace VideoOS.Installation.Manager.LocalServiceData.DataAccess;

/// <summary>
/// Site storage: certificates, authorization flags, host names and the reported status of the site
/// and its components.
/// </summary>
public interface IDatabaseServiceSites
{
    /// <summary>
    /// Inserts a new site entity based on the provided id, certificate and host name.
    /// </summary>
    /// <param name="id">The ID of the site.</param>
    /// <param name="siteCertificate">The site's certificate bundle.</param>
    /// <param name="hostName">The site's host name.</param>
    /// <returns>True if the insertion was successful; otherwise, false.</returns>
    Task<bool> InsertSiteAsync(Guid id, string siteCertificate, string hostName);

    /// <summary>
    /// Loads all site entities.
    /// </summary>
    /// <param name="logger">Optional logger for recording diagnostics.</param>
    /// <returns>A list of SiteInfoDTO.</returns>
    Task<List<SiteInfoDTO>> LoadAllSites(ILogger? logger = null);

    /// <summary>
    /// Updates an existing site entity in the database with the values from the provided SiteInfoDTO.
    /// </summary>
    /// <param name="siteInfo">The site information containing updated values.</param>
    /// <param name="logger">Optional logger for recording diagnostics.</param>
    /// <returns>True if the update was successful; otherwise, false.</returns>
    Task<bool> UpdateSiteAsync(SiteInfoDTO siteInfo, ILogger? logger = null);

    /// <summary>
    /// Sets the "is_authorized" flag for all sites whose ID matches one in the provided list.
    /// </summary>
    /// <param name="siteIds">The list of site IDs to authorize.</param>
    /// <param name="value">The value to assign to the "is_authorized" flag (true to authorize, false to deauthorize).</param>
    /// <returns>The number of sites that were updated.</returns>
    Task<int> SetSitesAuthorizedAsync(IEnumerable<Guid> siteIds, bool value);

    /// <summary>
    /// Finds all site entities in the database.
    /// </summary>
    /// <returns>A list of SiteInfoDTO.</returns>
    Task<List<SiteInfoDTO>> FindAllSitesAsync();

    /// <summary>
    /// Finds a site entity by its ID.
    /// </summary>
    /// <param name="id">The ID of the site.</param>
    /// <returns>The SiteInfoDTO with the given ID, or null if not found.</returns>
    Task<SiteInfoDTO?> FindSiteByIdAsync(Guid id);

    /// <summary>
    /// Finds site entities by their IDs.
    /// </summary>
    /// <param name="ids">The list of site IDs to query.</param>
    /// <returns>A list of SiteInfoDTO matching the provided IDs.</returns>
    Task<List<SiteInfoDTO>> FindSitesByIdsAsync(IEnumerable<Guid> ids);

    /// <summary>
    /// Looks for a site entity by its ID and returns a tuple containing its security info.
    /// </summary>
    /// <param name="id">The ID of the site.</param>
    /// <returns>
    /// A tuple containing:
    /// <list type="bullet">
    ///   <item><description><b>SiteCertificate:</b> The site's certificate bundle, or null if not found.</description></item>
    ///   <item><description><b>IsAuthorized:</b> A boolean indicating whether the site is authorized.</description></item>
    /// </list>
    /// </returns>
    Task<(string? SiteCertificate, bool IsAuthorized)> FindSiteSecurityInfoByIdAsync(Guid id);

    /// <summary>
    /// Deletes a site from the database by its identifier.
    /// </summary>
    /// <param name="id">The site identifier to delete.</param>
    /// <returns>True if deletion was successful; otherwise, false.</returns>
    Task<bool> DeleteSiteAsync(Guid id);

    /// <summary>
    /// Looks for a site entity by hostname.
    /// </summary>
    /// <param name="hostname">The site entity hostname to look for.</param>
    /// <returns>The SiteInfoDTO with the given hostname, or null if not found.</returns>
    Task<SiteInfoDTO?> FindSiteByHostnameAsync(string hostname);

    /// <summary>
    /// Deletes a site by hostname from the database.
    /// </summary>
    /// <param name="hostname">The site entity hostname to delete.</param>
    /// <returns>True if deletion was successful; otherwise, false.</returns>
    Task<bool> DeleteSiteAsync(string hostname);

    /// <summary>
    /// Checks presence by id without loading the whole site record.
    /// </summary>
    Task<bool> SiteExistsAsync(Guid id);

    /// <summary>
    /// Checks presence by host name; used where a site must be matched by the name it reports
    /// rather than its id.
    /// </summary>
    Task<bool> SiteExistsAsync(string hostname);

    /// <summary>
    /// Persists the status-related fields of the given SiteInfoDTO into the database.
    /// </summary>
    /// <param name="siteInfoDto">The SiteInfoDTO containing the latest status data from memory.</param>
    Task<bool> UpdateSiteInfoStatusAsync(SiteInfoDTO siteInfoDto);

    /// <summary>
    /// Persists both the site-level status fields and, for a single component, the
    /// component-level status-related fields of the given SiteInfoDTO.
    /// </summary>
    /// <param name="siteInfoDto">The SiteInfoDTO containing the latest status data from memory.</param>
    /// <param name="componentType">The component whose last-reported fields should be updated together with the site.</param>
    /// <param name="status">The component status to persist for <paramref name="componentType"/>.</param>
    Task<bool> UpdateSiteInfoAndComponentStatusAsync(SiteInfoDTO siteInfoDto, ProductComponentType componentType, ComponentStatus status);

    /// <summary>
    /// Persists both the site-level status fields and a per-component status for one or more sites.
    /// Each tuple represents one site plus the component whose last-reported
    /// fields should be updated together with the site.
    /// </summary>
    /// <param name="updates">The collection of site-info / component-type pairs to persist.</param>
    Task<bool> UpdateSitesAndComponentStatusesAsync(IEnumerable<(SiteInfoDTO siteInfoDto, ProductComponentType componentType, ComponentStatus status)> updates);

    /// <summary>
    /// Updates the <c>LastReportedTime</c> of multiple sites.
    /// Each tuple represents a site id and its new <c>LastReportedTime</c>.
    /// </summary>
    /// <param name="sites">Collection of (siteId, lastReportedTime) pairs.</param>
    Task<bool> UpdateSitesLastReportedState(IEnumerable<(Guid id, DateTime lastReportedTime)> sites);
}
