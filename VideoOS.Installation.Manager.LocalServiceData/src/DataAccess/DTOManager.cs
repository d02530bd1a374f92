/*
 * Maps between the stored site, component, package and patch models and their DTO counterparts,
 * one field at a time. Site mapping drives the chain: SiteInfoToDTO and SiteInfoListToDTO call
 * ProductComponentsToDTO, which maps each component's patch with PatchInstallPropertiesToDTO and
 * its newer packages with PackagePropertiesListToDTO; the FromDTO methods walk the same chain
 * back. Outgoing site data is gated on IsAuthorized, so unauthorized sites expose only identity,
 * timestamps, registration and certificate data, plus placeholders in the list form. The ToDTO
 * list mappers sort their output, while the FromDTO list mappers keep input order. The class holds
 * no state, so its methods can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.LocalServiceData.Models;

namespace VideoOS.Installation.Manager.LocalServiceData.DataAccess
{
    internal static class DTOManager
    {
        #region SiteInfo
        /// <summary>
        /// A null siteInfo throws NullReferenceException on the first property read. The identity,
        /// reporting time, registration time and certificate are copied for every site; the
        /// remaining fields are filled in below only for authorized sites.
        /// </summary>
        internal static SiteInfoDTO SiteInfoToDTO(SiteInfo siteInfo)
        {
            // SecurityInfo is created for every site, authorized or not, so it is never null on
            // the result and the authorized branch can assign into it.
            var dto = new SiteInfoDTO
            {
                Id = siteInfo.Id,
                Hostname = siteInfo.Hostname,
                DisplayName = siteInfo.DisplayName,
                LastReportedTime = siteInfo.LastReportedTime,
                SecurityInfo = new SecurityInfo()
                {
                    RegistrationTime = siteInfo.RegistrationTime,
                    SiteCertificate = siteInfo.SiteCertificate,
                }
            };

            // For an unauthorized site this block is skipped, so IpAddresses, Status,
            // HasInstalledComponents, ProductComponents, LastModified, AuthorizationTime and
            // SecurityInfo.IsAuthorized keep whatever values a new DTO and SecurityInfo start
            // with; no placeholders are substituted here, unlike in SiteInfoListToDTO.
            if (siteInfo.IsAuthorized) // Include properties if authorized
            {
                dto.IpAddresses = siteInfo.IpAddresses;
                dto.Status = siteInfo.Status;
                dto.HasInstalledComponents = siteInfo.HasInstalledComponents;
                // Throws if an authorized site's ProductComponents is null, because
                // ProductComponentsToDTO calls Select on it; the components come back sorted by
                // DisplayName.
                dto.ProductComponents = ProductComponentsToDTO(siteInfo.ProductComponents);
                dto.SecurityInfo.AuthorizationTime = siteInfo.AuthorizationTime;
                // Assigned only inside this branch, so the value written here is always true.
                dto.SecurityInfo.IsAuthorized = siteInfo.IsAuthorized;
                dto.LastModified = siteInfo.LastModified;
            }

            return dto;
        }

        /// <summary>
        /// RegistrationTime, SiteCertificate, AuthorizationTime and IsAuthorized are not set on the
        /// result here; only the fields listed below are read from the DTO. A null DTO, or a DTO
        /// whose ProductComponents is null, throws.
        /// </summary>
        internal static SiteInfo SiteInfoFromDTO(SiteInfoDTO siteInfo)
        {
            return new SiteInfo
            {
                Id = siteInfo.Id,
                Hostname = siteInfo.Hostname,
                DisplayName = siteInfo.DisplayName,
                IpAddresses = siteInfo.IpAddresses,
                Status = siteInfo.Status,
                HasInstalledComponents = siteInfo.HasInstalledComponents,
                ProductComponents = ProductComponentsFromDTO(siteInfo.ProductComponents),
                LastReportedTime = siteInfo.LastReportedTime,
                LastModified = siteInfo.LastModified
            };
        }

        // Convert a list of SiteInfo objects to a list of SiteInfoDTOs, masking unauthorized fields
        internal static List<SiteInfoDTO> SiteInfoListToDTO(List<SiteInfo> siteInfos)
        {
            // Unlike SiteInfoToDTO, every masked field gets a placeholder here rather than its
            // default. An unauthorized site yields an empty IpAddresses string,
            // HostStatus.Unauthorized, an empty component list and a default AuthorizationTime, so
            // callers never see null for these fields. LastModified is copied regardless of
            // authorization, which the single-site path does not do. A null list throws rather
            // than returning an empty one.
            return siteInfos
                .Select(siteInfo => new SiteInfoDTO
                {
                    Id = siteInfo.Id,
                    Hostname = siteInfo.Hostname,
                    DisplayName = siteInfo.DisplayName,
                    IpAddresses = siteInfo.IsAuthorized ? siteInfo.IpAddresses : string.Empty,
                    Status = siteInfo.IsAuthorized ? siteInfo.Status : HostStatus.Unauthorized,
                    HasInstalledComponents = siteInfo is { IsAuthorized: true, HasInstalledComponents: true },
                    ProductComponents = siteInfo.IsAuthorized ? ProductComponentsToDTO(siteInfo.ProductComponents) : new List<ProductComponentDTO>(),
                    LastReportedTime = siteInfo.LastReportedTime,
                    LastModified = siteInfo.LastModified,
                    SecurityInfo = new SecurityInfo
                    {
                        AuthorizationTime = siteInfo.IsAuthorized ? siteInfo.AuthorizationTime : default,
                        IsAuthorized = siteInfo.IsAuthorized,
                        RegistrationTime = siteInfo.RegistrationTime,
                        SiteCertificate = siteInfo.SiteCertificate,
                    }
                })
                .OrderBy(s => s.Hostname)
                .ToList();
        }

        #endregion

        #region PatchInstallProperties
        /// <summary>
        /// Returns null for null, so components without a patch map without error.
        /// PatchInstallPropertiesFromDTO copies the same eight fields back in the other direction.
        /// </summary>
        internal static PatchInstallPropertiesDTO PatchInstallPropertiesToDTO(PatchInstallProperties patchInstallProperties)
        {
            if (patchInstallProperties is null)
            {
                return null;
            }

            return new PatchInstallPropertiesDTO
            {
                Id = patchInstallProperties.Id,
                ComponentType = patchInstallProperties.ComponentType,
                DisplayName = patchInstallProperties.DisplayName,
                FilePath = patchInstallProperties.FilePath,
                Version = patchInstallProperties.Version,
                ParentDisplayName = patchInstallProperties.ParentDisplayName,
                ProductComponentId = patchInstallProperties.ProductComponentId,
                IsUsed = patchInstallProperties.IsUsed,
            };
        }

        /// <summary>
        /// Same null pass-through as the ToDTO direction, relied on by ProductComponentsFromDTO for
        /// component DTOs that carry no patch.
        /// </summary>
        internal static PatchInstallProperties PatchInstallPropertiesFromDTO(PatchInstallPropertiesDTO patchInstallProperties)
        {
            if (patchInstallProperties is null)
            {
                return null;
            }

            return new PatchInstallProperties
            {
                Id = patchInstallProperties.Id,
                ComponentType = patchInstallProperties.ComponentType,
                DisplayName = patchInstallProperties.DisplayName,
                FilePath = patchInstallProperties.FilePath,
                Version = patchInstallProperties.Version,
                ParentDisplayName = patchInstallProperties.ParentDisplayName,
                ProductComponentId = patchInstallProperties.ProductComponentId,
                IsUsed = patchInstallProperties.IsUsed,
            };
        }
        #endregion



        #region PackageProperties

        /// <summary>
        /// Null in, null out. The seventeen fields copied here match PackagePropertiesFromDTO and
        /// both list mappers, so a field added to the model must be added in all four places to be
        /// carried across.
        /// </summary>
        internal static PackagePropertiesDTO PackagePropertiesToDTO(PackageProperties packageProperties)
        {
            if (packageProperties is null)
            {
                return null;
            }

            return new PackagePropertiesDTO
            {
                Id = packageProperties.Id,
                Uploaded = packageProperties.Uploaded,
                FileName = packageProperties.FileName,
                Version = packageProperties.Version,
                Location = packageProperties.Location,
                Url = packageProperties.Url,
                Hash = packageProperties.Hash,
                HasDigitalSignature = packageProperties.HasDigitalSignature,
                IntegrityData = packageProperties.IntegrityData,
                IsPackageSignatureValid = packageProperties.IsPackageSignatureValid,
                Signer = packageProperties.Signer,
                SignatureExpires = packageProperties.SignatureExpires,
                ReleaseNotes = packageProperties.ReleaseNotes,
                ComponentType = packageProperties.ComponentType,
                InstallParameters = packageProperties.InstallParameters,
                UninstallParameters = packageProperties.UninstallParameters,
                LastModified = packageProperties.LastModified
            };
        }

        /// <summary>
        /// Unlike the ToDTO direction, this method has no null guard, so a null argument throws
        /// NullReferenceException. It copies InstallParameters and UninstallParameters, as
        /// PackagePropertiesToDTO and the list DTO mapping do.
        /// </summary>
        internal static PackageProperties PackagePropertiesFromDTO(PackagePropertiesDTO packageProperties)
        {
            return new PackageProperties
            {
                Id = packageProperties.Id,
                Uploaded = packageProperties.Uploaded,
                FileName = packageProperties.FileName,
                Version = packageProperties.Version,
                Location = packageProperties.Location,
                Url = packageProperties.Url,
                Hash = packageProperties.Hash,
                HasDigitalSignature = packageProperties.HasDigitalSignature,
                IntegrityData = packageProperties.IntegrityData,
                IsPackageSignatureValid = packageProperties.IsPackageSignatureValid,
                Signer = packageProperties.Signer,
                SignatureExpires = packageProperties.SignatureExpires,
                ReleaseNotes = packageProperties.ReleaseNotes,
                ComponentType = packageProperties.ComponentType,
                InstallParameters = packageProperties.InstallParameters,
                UninstallParameters = packageProperties.UninstallParameters,
                LastModified = packageProperties.LastModified
            };
        }

        /// <summary>
        /// The result is ordered by the enum's name text, not its numeric value, and then by
        /// Location. Renaming an enum member can therefore change the order. The list mapping also
        /// copies the install and uninstall parameters, as PackagePropertiesToDTO does.
        /// </summary>
        internal static List<PackagePropertiesDTO> PackagePropertiesListToDTO(List<PackageProperties> packageProperties)
        {
            // A null list throws ArgumentNullException from Select, and a null element throws when
            // its properties are read. Because OrderBy is stable, packages with equal type name
            // and equal Location keep their input order. ProductComponentsToDTO calls this for
            // each component's AvailableNewerPackages.
            return packageProperties.Select
                (property => new PackagePropertiesDTO
                    {
                        Id = property.Id,
                        Uploaded = property.Uploaded,
                        FileName = property.FileName,
                        Version = property.Version,
                        Location = property.Location,
                        Url = property.Url,
                        Hash = property.Hash,
                        HasDigitalSignature = property.HasDigitalSignature,
                        IntegrityData = property.IntegrityData,
                        IsPackageSignatureValid = property.IsPackageSignatureValid,
                        Signer = property.Signer,
                        SignatureExpires = property.SignatureExpires,
                        ReleaseNotes = property.ReleaseNotes,
                        ComponentType = property.ComponentType,
                        InstallParameters = property.InstallParameters,
                        UninstallParameters = property.UninstallParameters,
                        LastModified = property.LastModified
                    }
                )
                .OrderBy(pp => pp.ComponentType.ToString()).ThenBy(p => p.Location)
                .ToList();
        }

        /// <summary>
        /// No sorting is applied in this direction, so packages keep the DTO list's order. A null
        /// list throws from Select, which ProductComponentsFromDTO reaches when a component DTO has
        /// a null AvailableNewerPackages.
        /// </summary>
        internal static List<PackageProperties> PackagePropertiesListFromDTO(List<PackagePropertiesDTO> packageProperties)
        {
            return packageProperties.Select
                (property => new PackageProperties
                    {
                        Id = property.Id,
                        Uploaded = property.Uploaded,
                        FileName = property.FileName,
                        Version = property.Version,
                        Location = property.Location,
                        Url = property.Url,
                        Hash = property.Hash,
                        HasDigitalSignature = property.HasDigitalSignature,
                        IntegrityData = property.IntegrityData,
                        IsPackageSignatureValid = property.IsPackageSignatureValid,
                        Signer = property.Signer,
                        SignatureExpires = property.SignatureExpires,
                        ReleaseNotes = property.ReleaseNotes,
                        ComponentType = property.ComponentType,
                        InstallParameters = property.InstallParameters,
                        UninstallParameters = property.UninstallParameters,
                        LastModified = property.LastModified
                    }
                )
                .ToList();
        }
        #endregion

        #region ProductComponent

        /// <summary>
        /// Sorted by DisplayName with the default string comparer, so components named "Beta" and
        /// "Alpha" come out Alpha first; a null list throws from Select. Each component's patch
        /// goes through the null-tolerant PatchInstallPropertiesToDTO, but AvailableNewerPackages
        /// must not be null, because PackagePropertiesListToDTO throws on a null list.
        /// </summary>
        internal static List<ProductComponentDTO> ProductComponentsToDTO(List<ProductComponent> productComponents)
        {
            return productComponents.Select
                (component => new ProductComponentDTO
                    {
                        Id = component.Id,
                        ComponentType = component.ComponentType,
                        DisplayName = component.DisplayName,
                        Version = component.Version,
                        Patched = component.Patched,
                        PatchInstallProperties = PatchInstallPropertiesToDTO(component.PatchInstallProperties),
                        Status = component.Status,
                        AvailableNewerPackages = PackagePropertiesListToDTO(component.AvailableNewerPackages),
                        SiteInfoId = component.SiteInfoId,
                        PatchInstallPropertiesId = component.PatchInstallPropertiesId,
                        InstallDate = component.InstallDate,
                    }
                )
                .OrderBy(p => p.DisplayName)
                .ToList();
        }

        /// <summary>
        /// Returns components in DTO order, unlike the sorted ToDTO direction. The
        /// PatchInstallProperties object and PatchInstallPropertiesId are copied independently, so
        /// nothing here checks that the id matches the mapped patch.
        /// </summary>
        internal static List<ProductComponent> ProductComponentsFromDTO(List<ProductComponentDTO> productComponents)
        {
            return productComponents.Select
                (component => new ProductComponent
                    {
                        Id = component.Id,
                        ComponentType = component.ComponentType,
                        DisplayName = component.DisplayName,
                        Version = component.Version,
                        Patched = component.Patched,
                        PatchInstallProperties = PatchInstallPropertiesFromDTO(component.PatchInstallProperties),
                        Status = component.Status,
                        AvailableNewerPackages = PackagePropertiesListFromDTO(component.AvailableNewerPackages),
                        SiteInfoId = component.SiteInfoId,
                        PatchInstallPropertiesId = component.PatchInstallPropertiesId,
                        InstallDate = component.InstallDate
                    }
                )
                .ToList();
        }

        #endregion
    }
}
