using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace VideoOS.Installation.Manager.Core.Common
{
    /// <summary>
    /// Shared equality helpers for the listing DTOs. The comparer instances are static and
    /// stateless.
    /// </summary>
    public static class DTOExtensions
    {
        #region Comparers
        public readonly static ProductComponentDTOComparer ProductComponentComparer = new();
        public readonly static PatchInstallPropertiesDTOComparer PatchInstallPropertiesComparer = new();
        public readonly static PackagePropertiesDTOComparer PackagePropertiesComparer = new();
        #endregion

        #region Equality Methods
        /// <summary>
        /// Both null gives true; exactly one null gives false.
        /// </summary>
        public static bool IsEqual(this ProductComponentDTO x, ProductComponentDTO y)
        {
            return ProductComponentComparer.Equals(x, y);
        }

        public static bool IsEqual(this PatchInstallPropertiesDTO x, PatchInstallPropertiesDTO y)
        {
            return PatchInstallPropertiesComparer.Equals(x, y);
        }
        #endregion Equality Methods

        #region Helper Methods

        /// <summary>
        /// Indicates whether the given <see cref="ProductComponentType"/> represents a
        /// patchable/hotfix component (e.g. Recording Server, Management Server,
        /// SmartClient, SystemHealth, ManagementClient) rather than a standalone product
        /// component (e.g. VideoOSInstaller, DevicePack, etc.).
        /// </summary>
        public static bool IsHotfixComponentType(this ProductComponentType type) =>
               type != ProductComponentType.VideoOSInstaller
            && type != ProductComponentType.DevicePack
            && type != ProductComponentType.DlnaServer
            && type != ProductComponentType.DataCollector
            && type != ProductComponentType.LogServer
            && type != ProductComponentType.ServerConfigurator
            && type != ProductComponentType.NotSpecified
            && type != ProductComponentType.AxisOptimizer;

        #endregion Helper Methods

        public class ProductComponentDTOComparer : IEqualityComparer<ProductComponentDTO>
        {
            /// <summary>
            /// Compares the newer packages as a multiset ordered by Location, so list order does
            /// not matter. SiteInfoId is not compared, although GetHashCode uses it.
            /// </summary>
            public bool Equals(ProductComponentDTO x, ProductComponentDTO y)
            {
                if (x is null || y is null)
                    return x is null && y is null;

                // When both lists are null, only the scalar fields decide equality. A null list
                // and an empty list are treated as different.
                if (x.AvailableNewerPackages is null && y.AvailableNewerPackages is null)
                    return x.ComponentType == y.ComponentType &&
                            x.Patched == y.Patched &&
                            x.Version == y.Version &&
                            PatchInstallPropertiesComparer.Equals(x.PatchInstallProperties, y.PatchInstallProperties) &&
                            x.DisplayName == y.DisplayName &&
                            x.InstallDate == y.InstallDate &&
                            x.Status == y.Status;

                if (x.AvailableNewerPackages is null || y.AvailableNewerPackages is null)
                    return false;

                if (x.AvailableNewerPackages.Count != y.AvailableNewerPackages.Count)
                    return false;

                // Sorting by Location lines up the packages; entries with equal Location keep
                // their list order, which can make the pairing differ between the two sides.
                var xListOrdered = x.AvailableNewerPackages.OrderBy(xl => xl.Location).ToArray();
                var yListOrdered = y.AvailableNewerPackages.OrderBy(xl => xl.Location).ToArray();
                for (int fileIndex = 0; fileIndex < x.AvailableNewerPackages.Count; fileIndex++)
                {
                    if (!PackagePropertiesComparer.Equals(xListOrdered[fileIndex], yListOrdered[fileIndex]))
                    {
                        return false;
                    }
                }

                return x.ComponentType == y.ComponentType &&
                            x.Patched == y.Patched &&
                            x.Version == y.Version &&
                            PatchInstallPropertiesComparer.Equals(x.PatchInstallProperties, y.PatchInstallProperties) &&
                            x.DisplayName == y.DisplayName &&
                            x.InstallDate == y.InstallDate &&
                            x.Status == y.Status;
            }

            public int GetHashCode(ProductComponentDTO obj)
            {
                // Includes SiteInfoId, so two objects that Equals treats as equal but differ in
                // SiteInfoId hash differently. Hashed collections then treat them as distinct.
                return HashCode.Combine(obj.ComponentType, obj.SiteInfoId, obj.Version);
            }
        }

        public class PatchInstallPropertiesDTOComparer : IEqualityComparer<PatchInstallPropertiesDTO>
        {
            public bool Equals(PatchInstallPropertiesDTO x, PatchInstallPropertiesDTO y)
            {
                if (x is null || y is null)
                    return x is null && y is null;

                // All six fields must match, using ordinal string equality throughout.
                return x.ComponentType == y.ComponentType &&
                    x.Version == y.Version &&
                    x.IsUsed == y.IsUsed &&
                    x.ParentDisplayName == y.ParentDisplayName &&
                    x.DisplayName == y.DisplayName &&
                    x.FilePath == y.FilePath;
            }

            public int GetHashCode(PatchInstallPropertiesDTO obj)
            {
                // Uses a subset of the compared fields, so equal objects always produce equal
                // hashes.
                return HashCode.Combine(obj.DisplayName, obj.ParentDisplayName, obj.Version, obj.FilePath);
            }
        }

        public class PackagePropertiesDTOComparer : IEqualityComparer<PackagePropertiesDTO>
        {
            public bool Equals(PackagePropertiesDTO x, PackagePropertiesDTO y)
            {
                if (x is null || y is null)
                    return x is null && y is null;

                return x.ComponentType == y.ComponentType &&
                    x.FileName == y.FileName &&
                    x.Version == y.Version &&
                    x.Location == y.Location &&
                    x.Hash == y.Hash;
            }

            public int GetHashCode([DisallowNull] PackagePropertiesDTO obj)
            {
                // Throws NullReferenceException when FileName is null, even though Equals accepts
                // null fields.
                return obj.FileName.GetHashCode();
            }
        }
    }

    /// <summary>
    /// Flat representation of host information for product display.
    /// </summary>
    public class HostInfoDTO
    {
        /// <summary>
        /// Defaults to UpToDate when not set; Status is serialized as the enum name.
        /// </summary>
        public Guid Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string IpAddress { get; set; } = string.Empty;
        [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
        public HostStatus Status { get; set; } = HostStatus.UpToDate;
        public List<string> InstalledComponents { get; set; } = new();
    }

    /// <summary>
    /// Flattened representation of a product for API responses.
    /// </summary>
    public class ProductInfoDTO
    {
        public Guid Id { get; set; } = Guid.Empty;
        public string Name { get; set; } = string.Empty;
        public Version InstalledVersion { get; set; } = new Version(0, 0, 0, 0);
        public Version LatestVersion { get; set; } = new Version(0, 0, 0, 0);
        [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
        public Common.Enums.ComponentStatus Status { get; set; } = Common.Enums.ComponentStatus.NA;
        public bool IsPatch { get; set; } = false;

        /// <summary>
        /// List of hosts where this product is installed. Empty for category container rows
        /// and products that don't have host-level installations (e.g. hotfix packages).
        /// </summary>
        public List<HostInfoDTO> Hosts { get; set; } = new();

        /// <summary>
        /// Whether this product can be uninstalled. For hardware/device categories this may be false.
        /// </summary>
        public bool CanUninstall { get; set; } = true;
        /// <summary>
        /// System requirements list for this product when available.
        /// </summary>
        public List<SystemRequirementItemDTO> SystemRequirements { get; set; } = new();

        /// <summary>
        /// Product classification state (upgradable, installable, upToDate). Drives the column
        /// layout and badge color in the UI.
        /// </summary>
        [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
        public Common.Enums.ProductState State { get; set; } = Common.Enums.ProductState.UpToDate;

        /// <summary>
        /// Indicates whether the latest version is available online (e.g., on a global install feed server).
        /// </summary>
        public bool IsLatestVersionOnline { get; set; } = false;

        /// <summary>
        /// Display grouping (DataCollection, Vaults, DeviceDriver, etc.).
        /// </summary>
        public string Category { get; set; } = string.Empty;

        /// <summary>
        /// How this component is installed. Determines which UI entry point shows the
        /// component's Install button. For example, AxisOptimizer is MipPlugin
        /// (Management Client wizard only); RecordingServer is InstallationManager
        /// (this Installation Manager wizard only); Interconnect is Both.
        /// Hotfix / patch packages are InstallationManager.
        /// </summary>
        [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
        public ProductInstallExperience InstallExperience { get; set; } = ProductInstallExperience.Standard;

        /// <summary>
        /// Wizard plugin contributed by the package. Null when the package does not include
        /// a wizard plugin. Consumed by ComponentInstallationOrchestrator when
        /// <see cref="InstallExperience"/> is InstallationManager or Both — either inline (no Host)
      /// or per-row (Host populated).
        /// </summary>
        public WizardPluginDescriptor WizardPlugin { get; set; }

        /// <summary>
        /// True when this component cannot be installed without a Management Server already
        /// registered in this CMS's Configuration API. The portal hides the per-row Install button
        /// on such rows when no ManagementServer row is in the inventory; for ProtocolGateway on a
        /// machine that already has a ManagementServer installed the flag stays false.
        /// </summary>
        public bool RequiresManagementServer { get; set; } = false;
    }

    /// <summary>
    /// Installation Manager wizard plugin co-located with a package. The dispatcher resolves the file
    /// at the standard location
    /// <c>{patch2}/{ComponentType}/{Version}/wizardPlugin/{AssemblyFileName}.dll</c>
    /// and loads it with AssemblyLoadContext isolation when installing that component.
    /// Only meaningful when the component's <c>InstallExperience</c> is InstallationManager or Both.
    /// </summary>
    public class WizardPluginDescriptor
    {
        /// <summary>
        /// Stable plugin id used as the wizard plugin subkey. Null when the package's
        /// PackageSpecification does not declare one — the dispatcher falls back to
        /// <c>AssemblyFileName</c> in that case.
        /// </summary>
        public string PluginId { get; set; }

        /// <summary>
        /// Assembly filename without <c>.dll</c> (e.g. <c>"VideoOS.Interconnect.WizardPlugin"</c>).
        /// The dispatcher composes the on-disk path as
        /// <c>{patch2}/{ComponentType}/{Version}/wizardPlugin/{AssemblyFileName}.dll</c>.
        /// </summary>
        public string AssemblyFileName { get; set; } = string.Empty;

        /// <summary>
        /// Fully-qualified entry-point type, e.g.
        /// <c>"VideoOS.Interconnect.WizardPlugin.Plugin"</c>. Null falls back to
        /// the standard <c>"VideoOS.AxisOptimizer.WizardPlugin.Plugin"</c>.
        /// </summary>
        public string EntryPointType { get; set; }

        /// <summary>
        /// Optional minimum SDK version (e.g. <c>"5.2.9.0"</c>) the dispatcher must reject below.
        /// Null = dispatcher installs the plugin without a version check.
        /// </summary>
        public string MinSdkVersion { get; set; }

        /// <summary>
        /// Optional icon data (base64-encoded). Dispatched alongside the plugin to MC
        /// RemoteInstallationHost for client UI contribution. Null = use the host's placeholder.
        /// </summary>
        public string IconData { get; set; }

        /// <summary>
        /// Optional path where companion blob files extracted from the package live, so
        /// the hosted plugin (more enterprise/host assemblies that aren't registered for
        /// AppDomain-level resolution) can resolve them at run-time.
        /// </summary>
        public string BlobFolderPath { get; set; }

        /// <summary>
        /// The file version of the Package Format 2 component, identified by <c>ComponentType</c>
        /// and <c>Version</c> in the package specification.
        /// </summary>
        public string Version { get; set; }
    }

    /// <summary>
    /// Represents a flattened system requirement item for product display.
    /// </summary>
    public class SystemRequirementItemDTO
    {
        public string Name { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
    }
}
