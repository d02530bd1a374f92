/*
 * Lists the two login modes, each tagged with a resource description key.
 */
namespace VideoOS.Installation.Manager.Core.Common
{
    public enum LoginType
    {
        [ResourceDescription("CurrentUser")]
        CurrentUser,

        [ResourceDescription("WindowsAuthentication")]
        WindowsAuthentication
    }
}
