using System.Security.Cryptography.X509Certificates;

namespace VideoOS.Installation.Manager.Agent.ServerServiceClient;

/// <summary>
/// Provides client certificates for mTLS authentication.
/// </summary>
public interface IClientCertificateProvider
{
    /// <summary>
    /// Gets the client certificate to use for mTLS authentication.
    /// Returns null if no certificate is available or certificate authentication is disabled.
    /// </summary>
    X509Certificate? GetClientCertificate();
}
