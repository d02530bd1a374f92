/*
 * Constant names of the client certificate, Windows authentication and JWT bearer authentication
 * policies.
 */
namespace VideoOS.Installation.Manager.LocalService.InfrastructureSetup;

internal static class AuthenticationPolicies
{
    public const string CLIENT_CERTIFICATE = "ClientCertificate";
    public const string WINDOWS_AUTHENTICATION = "WindowsAuthentication";
    public const string JWT_BEARER = "JwtBearer";
}
