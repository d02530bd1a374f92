/*
 * Lists outcomes of a server connection check, separating certificate, transport, login and
 * authorization results.
 */
namespace VideoOS.Installation.Manager.Core.CommonUtils
{
    public enum ConnectionStatus
    {
        Connected,
        NotConnected,
        CertificateNotTrusted,
        ServerRunningSecure,
        ServerRunningUnsecure,
        LoginFailed,
        AuthorizationFailed
    }
}
