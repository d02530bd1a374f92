/*
 * Finds, filters, creates, saves, loads and checks X.509 certificates. Store lookups default to
 * the local machine's personal store; GetValidCertificates passes each certificate in a store to
 * caller-supplied predicates, and DefaultCertificateValidator is one such predicate that combines
 * a chain check with private-key and server-authentication checks. GenerateSelfSignedCertificate
 * builds a 4096-bit RSA certificate, exports it as PFX and reloads it, and ExportCertificateToFile
 * and LoadCertificateFromFile write and read that PFX form with the same optional password. A
 * self-signed certificate is trusted when the uppercase SHA-512 hex of its PKCS#1 RSA public key,
 * which GetCertificatePublicKeyBytes followed by ToHashHexString also produces, equals a stored
 * string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security;
using System.Text;

namespace VideoOS.Installer.Framework.Utilities
{
    public class CertificateHelper
    {
        /// <summary>
        /// Dotted OID strings compared with Oid.Value; the two authentication OIDs are also written
        /// into generated certificates.
        /// </summary>
        public static class WellKnownOidValues
        {
            public const string BasicConstraints = "2.5.29.19";
            public const string EnhancedKeyUsage = "2.5.29.37";
            public const string ServerAuthentication = "1.3.6.1.5.5.7.3.1";
            public const string ClientAuthentication = "1.3.6.1.5.5.7.3.2";
        }

        /// <summary>
        /// Searches the local machine personal store read-only by thumbprint with validOnly false,
        /// so expired or untrusted certificates still match; returns null when nothing matches.
        /// </summary>
        public static X509Certificate2 GetCertificate(string thumbprint)
        {
            using (var store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadOnly);

                var foundCertificates = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);

                return foundCertificates.FirstOrDefault();
            }
        }

        public static IEnumerable<X509Certificate2> GetValidCertificates(IEnumerable<Func<X509Certificate2, bool>> validatorFunctions = null)
        {
            return GetValidCertificates(StoreName.My, StoreLocation.LocalMachine, validatorFunctions);
        }

        /// <summary>
        /// A certificate is kept when any one validator accepts it, so the predicates combine as
        /// OR. A null list becomes a single accept-all predicate, while an empty list accepts
        /// nothing and yields an empty result.
        /// </summary>
        public static IEnumerable<X509Certificate2> GetValidCertificates(StoreName storeName, StoreLocation storeLocation, IEnumerable<Func<X509Certificate2, bool>> validatorFunctions = null)
        {
            if (validatorFunctions == null)
            {
                validatorFunctions = new List<Func<X509Certificate2, bool>>() { cert => true };
            }

            var certificatesResult = new List<X509Certificate2>();

            // The machine's personal store exists on Windows only; elsewhere it holds nothing.
            if (storeName == StoreName.My && storeLocation == StoreLocation.LocalMachine && !OperatingSystem.IsWindows())
            {
                return certificatesResult;
            }

            using (var store = new X509Store(storeName, storeLocation))
            {
                // OpenExistingOnly opens without write access and throws instead of creating the
                // store when it does not exist.
                store.Open(OpenFlags.OpenExistingOnly);

                foreach (var cert in store.Certificates)
                {
                    if (validatorFunctions is null)
                    {
                        certificatesResult.Add(cert);
                        continue;
                    }

                    foreach (var validatorFunction in validatorFunctions)
                    {
                        // The Contains test runs first, so once a certificate has been added the
                        // remaining validators are not called for it.
                        if (!certificatesResult.Contains(cert) && validatorFunction(cert))
                        {
                            certificatesResult.Add(cert);
                        }
                    }
                }
            }

            return certificatesResult;
        }

        /// <summary>
        /// Wraps the single predicate in a one-element array for the list overload.
        /// </summary>
        public static IEnumerable<X509Certificate2> GetValidCertificates(StoreName storeName, StoreLocation storeLocation, Func<X509Certificate2, bool> validatorFunction)
        {
            return GetValidCertificates(storeName, storeLocation, new[] { validatorFunction });
        }

        /// <summary>
        /// Checks run in order and stop at the first decision: chain status, then private key, then
        /// extensions. A certificate whose extensions include, for example, only key usage and no
        /// enhanced key usage reaches the final line and is rejected.
        /// </summary>
        public static bool DefaultCertificateValidator(X509Certificate2 certificate)
        {
            if (!VerifyChainStatus(certificate))
            {
                return false;
            }

            if (!certificate.HasPrivateKey)
            {
                System.Diagnostics.Trace.WriteLine(certificate.Subject + " has no private key - invalid.");
                return false;
            }

            // A certificate with no extensions at all is accepted as soon as it passes the chain
            // and private-key checks.
            if (certificate.Extensions.Count == 0)
            {
                System.Diagnostics.Trace.WriteLine(certificate.Subject + " has no extensions - valid.");
                return true;
            }

            foreach (var extension in certificate.Extensions)
            {
                if (extension is X509EnhancedKeyUsageExtension enhancedKeyUsageExtension
                    && enhancedKeyUsageExtension.EnhancedKeyUsages.OfType<Oid>().Any(eku => eku.Value == WellKnownOidValues.ServerAuthentication))
                {
                    System.Diagnostics.Trace.WriteLine(certificate.Subject + " has ServerAuthentication in EnhancedKeyUsages - valid.");
                    return true;
                }
            }

            System.Diagnostics.Trace.WriteLine(certificate.Subject + " has no ServerAuthentication in intended purposes - invalid.");
            return false;
        }

        /// <summary>
        /// Builds the chain as of now with revocation skipped and decides from the per-element
        /// statuses alone, without using the value Build returns.
        /// </summary>
        private static bool VerifyChainStatus(X509Certificate2 cert)
        {
            using (var chain = new X509Chain())
            {
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck; // Because otherwise some may fail due to revocation
                chain.ChainPolicy.VerificationTime = DateTime.Now;  // Ensure you check at the precise time

                chain.Build(cert);
                // Any status on any element fails the check, so a self-signed certificate whose
                // root is not trusted on this machine is rejected.
                for (int i = 0; i < chain.ChainElements.Count; i++)
                {
                    var element = chain.ChainElements[i];
                    if (element.ChainElementStatus.Length > 0)
                    {
                        foreach (var chainStatus in element.ChainElementStatus)
                        {
                            System.Diagnostics.Trace.WriteLine($"{cert.Subject} validation error with status {chainStatus.Status}: {chainStatus.StatusInformation}");
                            return false;
                        }

                    }
                }

                System.Diagnostics.Trace.WriteLine(cert.Subject + " chain status pass ignoring revocation check - valid.");
                return true;
            }
        }

        /// <summary>
        /// Reads a PKCS#12 file after turning the SecureString into the password form the loader
        /// takes. Any exception, such as a missing file or a wrong password, is traced and turned
        /// into null, so callers must check for null.
        /// </summary>
        public static X509Certificate2 LoadCertificateFromFile(string filePath, SecureString password = null, X509KeyStorageFlags x509KeyStorageFlags = X509KeyStorageFlags.DefaultKeySet)
        {
            try
            {
                return X509CertificateLoader.LoadPkcs12FromFile(filePath, EncryptionHelper.DecryptFromSecureString(password), x509KeyStorageFlags);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine($"{ex}, Failed to load certificate from file: {filePath}");
            }

            return null;
        }

        /// <summary>
        /// A subject without the prefix gets it added, case-insensitively, so "server01" becomes
        /// "CN=server01" while "cn=server01" is left alone.
        /// </summary>
        public static X509Certificate2 GenerateSelfSignedCertificate(string subjectName, int validityPeriodInYears = 1, SecureString password = null, string friendlyName = null, string customOid = null)
        {
            var rsa = RSA.Create(4096);

            if (!subjectName.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
            {
                subjectName = "CN=" + subjectName;
            }

            var req = new CertificateRequest(subjectName, rsa, HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1);

            // The subject key identifier is added whenever friendlyName is non-null, even when it
            // is empty.
            if (friendlyName != null)
            {
                // The subject key identifier is derived from the request's public key.
                req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
            }

            // Marks the certificate as a critical CA with no path length limit.
            req.CertificateExtensions.Add(
                new X509BasicConstraintsExtension(true, false, 0, true));

            req.CertificateExtensions.Add(
                new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment,
                    false));

            req.CertificateExtensions.Add(
                new X509EnhancedKeyUsageExtension(new OidCollection
                {
                    new Oid(WellKnownOidValues.ServerAuthentication),
                    new Oid(WellKnownOidValues.ClientAuthentication)
                }, false));

            // The custom extension is added only when friendlyName is non-empty and customOid is
            // not blank; its value is the raw UTF-8 bytes of friendlyName, and CheckIfSelfSigned
            // and CheckIfHasCustomExtension later find it by that OID.
            if (!string.IsNullOrEmpty(friendlyName) && !string.IsNullOrWhiteSpace(customOid))
            {
                AsnEncodedData asnData = new AsnEncodedData(customOid, Encoding.UTF8.GetBytes(friendlyName));
                req.CertificateExtensions.Add(new X509Extension(asnData, false));
            }

            // Everything after the first three characters of the subject becomes the DNS name, so
            // "CN=server01" yields server01.
            if (!string.IsNullOrEmpty(friendlyName))
            {
                var sanBuilder = new SubjectAlternativeNameBuilder();
                // The host name of the subject goes in as the DNS SAN, which is what clients match
                // the server's name against.
                sanBuilder.AddDnsName(subjectName.Substring("CN=".Length));
                req.CertificateExtensions.Add(sanBuilder.Build(false));
            }

            // Validity runs from the current local time to the same moment validityPeriodInYears
            // later, one year by default.
            var certificate = req.CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddYears(validityPeriodInYears));

            if (!string.IsNullOrEmpty(friendlyName) && OperatingSystem.IsWindows()) // friendly names are Windows-only
            {
                certificate.FriendlyName = friendlyName;
            }

            //Reimport the certificate into .NET as persistent
            var bytes = certificate.Export(X509ContentType.Pfx, password);

            // We need to reload certificate as generating does not create a certificate object in windows certificate store.
            var certificate2 = X509CertificateLoader.LoadPkcs12(bytes, EncryptionHelper.DecryptFromSecureString(password), X509KeyStorageFlags.Exportable);

            // The returned object comes from the PFX round trip above, loaded with an exportable
            // key, so the friendly name has to be set on it as well.
            if (!string.IsNullOrEmpty(friendlyName) && OperatingSystem.IsWindows())
            {
                certificate2.FriendlyName = friendlyName;
            }
            return certificate2;
        }

        /// <summary>
        /// An existing file that loads with the same thumbprint counts as success and is not
        /// rewritten. A file that differs, or that cannot be loaded with this password, is
        /// overwritten. Missing directories are created, and any exception is traced and returns
        /// false.
        /// </summary>
        public static bool ExportCertificateToFile(X509Certificate2 certificate, string path, SecureString password = null)
        {
            try
            {
                if (File.Exists(path))
                {
                    var loadedCert = LoadCertificateFromFile(path, password);
                    if (loadedCert != null && loadedCert.Thumbprint == certificate.Thumbprint)
                    {
                        return true;
                    }
                }
                
                var directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                File.WriteAllBytes(path, certificate.Export(X509ContentType.Pfx, password));

                return true;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.ToString());
            }

            return false;
        }

        /// <summary>
        /// Returns the PKCS#1 RSAPublicKey encoding and throws when the key is not RSA; hashing
        /// this with ToHashHexString gives the string ValidateSelfSignedCertificate compares
        /// against.
        /// </summary>
        public static byte[] GetCertificatePublicKeyBytes(X509Certificate2 certificate)
        {
            ArgumentNullException.ThrowIfNull(certificate);

            using (var publicKey = certificate.GetRSAPublicKey())
            {
                if (publicKey == null)
                {
                    throw new InvalidOperationException("The certificate does not have a public key!");
                }

                return publicKey.ExportRSAPublicKey();
            }
        }

        /// <summary>
        /// Hex is uppercase with no separators, so hash bytes 0x0A and 0xFF give "0AFF", and the
        /// default SHA-512 yields 128 characters.
        /// </summary>
        public static string ToHashHexString(byte[] bytes, HashAlgorithm hashAlgorithm = null)
        {
            hashAlgorithm ??= SHA512.Create();

            var hashValue = hashAlgorithm.ComputeHash(bytes);

            return BitConverter.ToString(hashValue).Replace("-", string.Empty);
        }

        /// <summary>
        /// A present custom OID returns true at once, before the optional verification and the
        /// issuer test. Otherwise, with verify set, an exception during verification makes the
        /// result false, and the final answer is an exact string comparison of issuer and subject.
        /// </summary>
        public static bool CheckIfSelfSigned(X509Certificate2 certificate, string customOidValue = null, bool verify = false)
        {
            ArgumentNullException.ThrowIfNull(certificate);

            if (!string.IsNullOrEmpty(customOidValue) && certificate.Extensions.Any(ex => ex.Oid?.Value == customOidValue))
            {
                return true;
            }

            try
            {
                //check that x509 is verifiable locally
                if (verify)
                {
                    certificate.Verify(); 
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.ToString());
                return false;
            }

            //if root then issuer equals subject
            return certificate.Issuer == certificate.Subject;
        }

        /// <summary>
        /// True when any extension carries exactly the given OID string.
        /// </summary>
        public static bool CheckIfHasCustomExtension(X509Certificate2 certificate, string customOidValue)
        {
            ArgumentNullException.ThrowIfNull(certificate);

            return certificate.Extensions.Any(ex => ex.Oid?.Value == customOidValue);
        }

        /// <summary>
        /// The certificate must be inside its validity window at the current local time, then its
        /// public key hash is compared ordinally with trustedKey. That means trustedKey must be 128
        /// uppercase hex characters with no separators, since "0aff…" would not equal "0AFF…".
        /// </summary>
        public static bool ValidateSelfSignedCertificate(X509Certificate2 certificate, string trustedKey)
        {
            ArgumentNullException.ThrowIfNull(certificate);
            ArgumentNullException.ThrowIfNull(trustedKey);

            if (certificate.NotBefore > DateTime.Now || certificate.NotAfter < DateTime.Now)
            {
                System.Diagnostics.Trace.TraceError($"The certificate [{certificate.Subject}, {certificate.Thumbprint}] is not valid for the current date!");
                return false;
            }

            using (var rsa = certificate.GetRSAPublicKey())
            {
                if (rsa == null)
                {
                    System.Diagnostics.Trace.TraceError($"The certificate [{certificate.Subject}, {certificate.Thumbprint}] is not valid for the current date!");
                    return false;
                }

                var certPublicKeyBytes = rsa.ExportRSAPublicKey();

                if (certPublicKeyBytes == null)
                {
                    return false;
                }

                // Replacing "-" with null removes the separators just as string.Empty does in
                // ToHashHexString, so both produce the same format.
                var publicKeyHash = BitConverter.ToString(SHA512.HashData(certPublicKeyBytes)).Replace("-", null);

                if (publicKeyHash == trustedKey)
                {
                    System.Diagnostics.Trace.TraceInformation($"Self-signed certificate [{certificate.Subject}, {certificate.Thumbprint}] is trusted");
                    return true;
                }
                else
                {
                    System.Diagnostics.Trace.TraceError($"Self-signed certificate [{certificate.Subject}, {certificate.Thumbprint}] is not trusted");
                    return false;
                }
            }
        }
    }
}
