using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;

namespace VideoOS.Installation.Manager.Core.CommonUtils
{
    /// <summary>
    /// An HttpClient whose server certificate check accepts a certificate that the platform trusts,
    /// or one the user has approved (<see cref="CertificateHelper"/>'s approval cache, asking through
    /// the UI callback when the certificate is not yet known).
    /// </summary>
    public class CustomHttpClient : HttpClient
    {
        public CustomHttpClient(Func<ManualResetEvent, X509Certificate2, bool>? uiValidationCallback, HttpClientHandler handler, bool disposeHandler)
            : base(WithValidation(handler, uiValidationCallback), disposeHandler)
        {
        }

        private static HttpClientHandler WithValidation(HttpClientHandler handler, Func<ManualResetEvent, X509Certificate2, bool>? uiValidationCallback)
        {
            handler.ServerCertificateCustomValidationCallback = (_, certificate, _, errors) =>
                errors == SslPolicyErrors.None
                || (certificate != null && CertificateHelper.TryGetCertificateApprovalWithTimeout(certificate, uiValidationCallback));
            return handler;
        }

        /// <summary>
        /// Certificate check for handlers built elsewhere: a platform-trusted certificate passes; an
        /// untrusted or self-signed one passes only when the user approved it earlier.
        /// </summary>
        public static bool CustomCertificateValidation(HttpRequestMessage message, X509Certificate2? certificate, X509Chain? chain, SslPolicyErrors errors, ILogger? logger)
        {
            if (errors == SslPolicyErrors.None)
            {
                return true;
            }

            if (certificate == null)
            {
                logger?.LogError("No server certificate for {uri}", message?.RequestUri);
                return false;
            }

            bool approved = CertificateHelper.TryGetCertificateApproval(certificate);
            if (!approved)
            {
                logger?.LogError("Server certificate [{subject}, {thumbprint}] (self-signed: {selfSigned}) is not approved: {errors}",
                    certificate.Subject, certificate.Thumbprint, CertificateHelper.CheckIfSelfSigned(certificate), errors);
            }
            return approved;
        }
    }
}
