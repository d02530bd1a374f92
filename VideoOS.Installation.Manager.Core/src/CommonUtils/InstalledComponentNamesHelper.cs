using System.Text.RegularExpressions;

namespace VideoOS.Installation.Manager.Core.CommonUtils
{
    /// <summary>
    /// Default display names and silent install/uninstall parameters per component type, used when a
    /// package or component carries none of its own.
    /// </summary>
    public static class InstalledComponentNamesHelper
    {
        private const string QuietParameter = "--quiet";
        private const string UninstallParameter = "--uninstall";

        /// <summary>
        /// The display name of a component type ("ManagementServer" gives "Management Server");
        /// empty for <see cref="ProductComponentType.NotSpecified"/>.
        /// </summary>
        public static string GetComponentFromInstalled(ProductComponentType componentType)
        {
            if (componentType == ProductComponentType.NotSpecified || !Enum.IsDefined(componentType))
            {
                return string.Empty;
            }

            return Regex.Replace(componentType.ToString(), "(?<=[a-z0-9])(?=[A-Z])", " ");
        }

        public static string GetInstallParameters(ProductComponentType componentType)
        {
            return componentType == ProductComponentType.NotSpecified ? string.Empty : QuietParameter;
        }

        public static string GetUninstallParameters(ProductComponentType componentType)
        {
            return componentType == ProductComponentType.NotSpecified ? string.Empty : $"{UninstallParameter} {QuietParameter}";
        }
    }
}
