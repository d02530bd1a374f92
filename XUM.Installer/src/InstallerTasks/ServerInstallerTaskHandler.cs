/*
 * Declares server product options, whose CertificateMode string is checked against
 * CertificateModeEnum when set, together with the server's .NET 8 runtime requirements, which add
 * ASP.NET Core to the base runtime.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Resources;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using VideoOS.Installer.Framework;
using VideoOS.Installer.Framework.Deployment;
using VideoOS.Installer.Framework.Interop;
using VideoOS.Installer.Framework.Utilities;
using static VideoOS.Installer.Framework.Deployment.InstallState;

namespace XUM.Installer.InstallerTasks
{ 
    public class ServerOptions : BaseProductOptions
    { 
        /// <summary>
        /// The allowed values are the members of CertificateModeEnum, which ValidateSetValue
        /// checks against.
        /// </summary>
        [EnumAllowedValues(typeof(CertificateModeEnum))]
        public string CertificateMode { get; set; } = string.Empty;
        public enum CertificateModeEnum
        {
            SelfSigned,
            Current,
            CertificateAuthority
        }
        protected override bool ValidateSetValue(System.Reflection.PropertyInfo property, string stringValue)
        {
            switch(property.Name)
            {
                case nameof(CertificateMode):
                    // This overload is case-sensitive, so "SelfSigned" passes while "selfsigned"
                    // fails; as with any Enum.TryParse call, a numeric string such as "5" also
                    // passes.
                    return Enum.TryParse<CertificateModeEnum>(stringValue, out _);
                 default:
                    // Any other property accepts any string.
                    return true;
            }
        }
        [OptionalProperty(nameof(CertificateMode), nameof(CertificateModeEnum.CertificateAuthority))]
        public string SerialNumber { get; set; } = string.Empty;
    }

    public class ServiceRequirements : RequirementHandler
    {
        public ServiceRequirements()
        {
            // Adds the ASP.NET Core 8 runtime to the base .NET 8 requirements, unlike the client's
            // desktop runtime.
            Requirements  = new List<Requirement>
            {
                Requirement.Defaults.NET8,
                Requirement.Defaults.RuntimeNetCore8,
                Requirement.Defaults.RuntimeAspNetCore8,
            };
        }
    }

}
