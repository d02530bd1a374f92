/*
 * Holds the agent's installer options as strings and checks each value before it is set.
 * CertificateMode must parse as a CertificateModeEnum member, and every other property is accepted
 * unchecked.
 */
using System.Reflection;

using VideoOS.Installer.Framework.Deployment;
using VideoOS.Installer.Framework.Utilities;

namespace XUM.Installer.InstallerTasks;

public class AgentOptions : BaseProductOptions
{
    public enum CertificateModeEnum : int
    {
        SelfSigned = 0,
        Current = 1,
        CertificateAuthority = 2,
    }

    public string ServerAddress { get; set; } = string.Empty;
    /// <summary>
    /// The allowed values are the members of CertificateModeEnum.
    /// </summary>
    [EnumAllowedValues(typeof(CertificateModeEnum))]
    public string CertificateMode { get; set; } = string.Empty;
    [OptionalPropertyAttribute(nameof(CertificateMode), nameof(CertificateModeEnum.SelfSigned))]
    public string TrustedKey { get; set; } = string.Empty;

    protected override bool ValidateSetValue(PropertyInfo property, string stringValue)
    {
        switch (property.Name)
        {
            case nameof(CertificateMode):
            {
                // Enum.TryParse is case-sensitive here and also accepts numeric text. So "Current"
                // and "1" pass, "current" fails, and an undefined number such as "7" still passes.
                if (!Enum.TryParse(stringValue, out CertificateModeEnum _))
                {
                    return false;
                }
            }
            break;
            default:
                break;
        }

        return true;
    }
}
