/*
 * Chooses the HTTPS server certificate from the Kestrel configuration section and applies it
 * through Kestrel's HTTPS defaults. A PKCS#12 file whose password is stored encrypted takes
 * precedence. Otherwise a Windows certificate store is searched by subject, comparing normalized
 * subjects with and without a leading RDN type. Sensitive values are blanked in configuration once
 * they have been read. The defaults also let clients present certificates, accepting either fully
 * valid chains or a lone agent certificate whose subject carries a fixed prefix.
 */
using System.Globalization;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Core.CommonUtils;

namespace VideoOS.Installation.Manager.LocalService;

internal static class KestrelServerOptionsExtensions
{
    private const string HTTPS_LOGGER_CATEGORY = "HttpsConfiguration";

    /// <summary>
    /// Values are read once here and captured by the ConfigureHttpsDefaults callback, so
    /// configuration changes made after this call are not picked up.
    /// </summary>
    public static void SetupHttpsOptions(
        this KestrelServerOptions options,
        WebHostBuilderContext context,
        ILoggerFactory loggerFactory)
    {
        var logger = loggerFactory.CreateLogger(HTTPS_LOGGER_CATEGORY);
        var kestrelSection = context.Configuration.GetSection("Kestrel");
        if (kestrelSection == null)
        {
            throw new ArgumentNullException(nameof(kestrelSection));
        }

        // Self-Signed Certificate Settings
        string kestrelHttpsSelfSignedCertPath = "Endpoints:HttpsInlineCertFile:Certificate";
        // An empty or missing Path skips the file certificate. A Path without a Password also
        // leaves foundCertificateInSection false, so the file is not used.
        var httpsInlineCertFile = kestrelSection.GetSection(kestrelHttpsSelfSignedCertPath)["Path"];
        var decryptedPassword = string.Empty;
        var foundCertificateInSection = false;
        if (!string.IsNullOrEmpty(httpsInlineCertFile))
        {
            var encryptedPassword = kestrelSection.GetSection(kestrelHttpsSelfSignedCertPath)["Password"];
            if (!string.IsNullOrEmpty(encryptedPassword))
            {
                // Decrypts with machine scope and the self-signed subject name as the second
                // argument. The plain password is kept only in this local and the closure below.
                decryptedPassword = WindowsSecurityHelper.DecryptByWindowsApi(encryptedPassword,
                    CertificateHelper.SelfSignedSubjectName, DataProtectionScope.LocalMachine);
                foundCertificateInSection = true;

                // Delete confidential settings
                kestrelSection.GetSection(kestrelHttpsSelfSignedCertPath).GetSection("Password").Value = string.Empty;
                // Blanks Path and Password in the in-memory configuration; the local copies still
                // carry them into the callback.
                kestrelSection.GetSection(kestrelHttpsSelfSignedCertPath).GetSection("Path").Value = string.Empty;
            }
        }

        // CA-Signed Certificate Settings
        string kestrelHttpsInlineCertStorePath = "Endpoints:HttpsInlineCertStore:Certificate";
        var storeCertificateSubject = kestrelSection.GetSection(kestrelHttpsInlineCertStorePath)["Subject"];

        X509Certificate2 storeCertificate = null;
        if (!string.IsNullOrEmpty(storeCertificateSubject))
        {
            var storeName = kestrelSection.GetSection(kestrelHttpsInlineCertStorePath)["Store"];
            // Location is parsed ignoring case, so "localmachine" is accepted. The store is
            // searched only when Store is non-empty and Location parses.
            var parseLocation = Enum.TryParse(kestrelSection.GetSection(kestrelHttpsInlineCertStorePath)["Location"], true, out StoreLocation storeLocation);
            // A missing or unparseable AllowInvalid leaves allowInvalid false.
            bool.TryParse(kestrelSection.GetSection(kestrelHttpsInlineCertStorePath)["AllowInvalid"],
                out bool allowInvalid);
            Enum.TryParse(storeName, true, out StoreName parsedStoreName);
            if (!string.IsNullOrEmpty(storeName) && parseLocation)
            {
                var certificates = CertificateHelper.GetCertificates(parsedStoreName, storeLocation, allowInvalid, logger);
                var normalizedStoreSubject = NormalizeSubject(storeCertificateSubject);
                // Either form of configured subject matches, because both sides are normalized and
                // compared ignoring case. "server.example" matches "CN=server.example" after the
                // RDN type is stripped, and "CN=server.example" matches the full subject directly.
                // The first certificate that matches wins.
                var certificate = certificates.FirstOrDefault(c =>
                    string.Equals(NormalizeSubject(RemoveLeadingRdnType(c.Subject)), normalizedStoreSubject, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(NormalizeSubject(c.Subject), normalizedStoreSubject, StringComparison.OrdinalIgnoreCase));
                if (certificate != null)
                {
                    storeCertificate = certificate;
                    logger.LogInformation("Using certificate (Certificate-Authority): Subject: [{certificateSubject}], Friendly Name: [{certificateFriendlyName}], Thumbprint: {certificateThumbprint}", certificate.Subject, certificate.FriendlyName, certificate.Thumbprint);

                    var serviceAccount = GetCurrentAccountName();
                    // The result only drives the error log; the certificate is still used when its
                    // key is not accessible.
                    if (!HasAccessiblePrivateKey(certificate, logger))
                    {
                        logger.LogError(
                            "Certificate [Subject: {certificateSubject}, Thumbprint: {certificateThumbprint}] has no accessible private key for service account [{serviceAccount}]. The TLS handshake will fail (clients receive 'unexpected EOF'). Grant [{serviceAccount}] read access to the private key.",
                            certificate.Subject, certificate.Thumbprint, serviceAccount, serviceAccount);
                    }

                    //Delete confidential settings
                    kestrelSection.GetSection(kestrelHttpsInlineCertStorePath).GetSection("Subject").Value =
                        string.Empty;
                }
                else
                {
                    logger.LogWarning("No matching certificate found in store {storeName} at location {storeLocation} with subject {subject}.", parsedStoreName, storeLocation, storeCertificateSubject);
                }
            }
        }

        // The callback runs later, when Kestrel applies the HTTPS defaults, and uses the locals
        // captured above. If neither certificate was found, ServerCertificate is left untouched.
        options.ConfigureHttpsDefaults(httpsOptions =>
        {
            // Prefer self-signed certificate configured in ProgramData\VideoOS\Kestrel appsettings.json for backwards compatibility, otherwise use the certificate from the store
            if (foundCertificateInSection)
            {
                // The file is loaded only here, inside the callback, so a missing file or a wrong
                // password throws when the defaults are applied rather than while configuration is
                // being read.
                var selfSignedCert =
                    X509CertificateLoader.LoadPkcs12FromFile(httpsInlineCertFile, decryptedPassword, X509KeyStorageFlags.DefaultKeySet);
                selfSignedCert.FriendlyName = CertificateHelper.SelfSignedSubjectName;
                httpsOptions.ServerCertificate = selfSignedCert;
                logger.LogInformation("Using certificate (Self-Signed): Friendly Name: [{certificateFriendlyName}], Thumbprint: {certificateThumbprint}", selfSignedCert.FriendlyName, selfSignedCert.Thumbprint);
            }
            else if (storeCertificate != null)
            {
                httpsOptions.ServerCertificate = storeCertificate;
            }

            httpsOptions.CheckCertificateRevocation = false;
            httpsOptions.ClientCertificateMode = ClientCertificateMode.AllowCertificate;

            // && binds tighter than ||. A client certificate is accepted when the chain has
            // exactly one element, no errors other than chain errors occur and the subject starts
            // with "CN=xum-agent:", or when there are no policy errors at all. Example: a
            // self-signed agent certificate reporting only RemoteCertificateChainErrors passes,
            // while the same error with another subject fails. A null chain makes the first branch
            // false.
            httpsOptions.ClientCertificateValidation = (certificate, chain, sslPolicyErrors) =>
            {
                // Accept connections from the clients with certificate that has only one chain element which is the certificate itself and is not trusted.
                return chain?.ChainElements.Count == 1 && (sslPolicyErrors & ~SslPolicyErrors.RemoteCertificateChainErrors) == 0 && certificate.SubjectName.Name.StartsWith("CN=xum-agent:") || sslPolicyErrors == SslPolicyErrors.None;
            };
        });
    }

    /// <summary>
    /// Returns the certificate subject name with any leading RDN type
    /// (e.g. "CN=", "O=", "C=", "E=", "L=", "ST=") removed,
    /// so it can be compared against the configured subject (for example a CN-only value).
    /// </summary>
    /// <param name="subject">The full X.509 subject string, e.g. "CN=server.example".</param>
    internal static string RemoveLeadingRdnType(string subject)
    {
        // Only the first '=' counts: "CN=host" gives "host", "CN=host, O=Org" gives "host, O=Org",
        // and a string without '=' comes back unchanged. A null subject throws.
        var equalsIndex = subject.IndexOf('=');
        return equalsIndex >= 0 ? subject[(equalsIndex + 1)..].TrimStart() : subject;
    }

    /// <summary>
    /// Removes invisible Unicode control and formatting characters from a subject string.
    /// Filters out all characters in Unicode category Cc (Control characters) and Cf (Format characters),
    /// such as RIGHT-TO-LEFT MARK (U+200F) and BOM, that may have been injected when the
    /// configured subject is loaded from appsettings.json or a CI appsettings.*.json override.
    /// </summary>
    /// <param name="subject">The subject string to normalize.</param>
    internal static string NormalizeSubject(string subject)
    {
        // A null or empty input is returned as it is.
        if (string.IsNullOrEmpty(subject))
        {
            return subject;
        }

        var sb = new StringBuilder(subject.Length);
        foreach (var ch in subject)
        {
            var category = CharUnicodeInfo.GetUnicodeCategory(ch);
            if (category != UnicodeCategory.Control && category != UnicodeCategory.Format)
            {
                sb.Append(ch);
            }
        }
        // Ordinary whitespace is trimmed after the filtering, so a leading space and a trailing
        // right-to-left mark around "CN=a" both disappear, leaving "CN=a".
        return sb.ToString().Trim();
    }

    private static bool HasAccessiblePrivateKey(X509Certificate2 certificate, ILogger logger)
    {
        // Without a private key there is nothing to open, so the result is false.
        if (!certificate.HasPrivateKey)
        {
            logger.LogWarning(
                "The certificate [Thumbprint: {certificateThumbprint}] does not contain a private key.",
                certificate.Thumbprint);
            return false;
        }

        try
        {
            // Opening the key as RSA, then as ECDSA, shows whether this account can use it, and
            // each handle is disposed at the end of its scope. Any other key algorithm returns
            // false, and an exception while opening is caught below and also counts as not
            // accessible.
            using var rsa = certificate.GetRSAPrivateKey();
            if (rsa != null)
            {
                return true;
            }

            using var ecdsa = certificate.GetECDsaPrivateKey();
            if (ecdsa != null)
            {
                return true;
            }

            logger.LogWarning(
                "The certificate [Thumbprint: {certificateThumbprint}] has a private key that could not be opened with a supported algorithm (RSA/ECDSA) by the account [{serviceAccount}].",
                certificate.Thumbprint, GetCurrentAccountName());
            return false;
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception,
                "The private key of the certificate [Thumbprint: {certificateThumbprint}] could not be accessed by the account [{serviceAccount}]: {message}",
                certificate.Thumbprint, GetCurrentAccountName(), exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Used only for log text. Returns "unknown" when the current Windows identity cannot be read.
    /// </summary>
    private static string GetCurrentAccountName()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return identity.Name;
        }
        catch (Exception)
        {
            return "unknown";
        }
    }
}
