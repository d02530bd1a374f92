using Microsoft.Extensions.Logging;
using VideoOS.Installation.Manager.Core.Oem;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using VideoOS.Installation.Manager.Core.CommonUtils;

namespace VideoOS.Installation.Manager.Core
{
    /// <summary>
    /// Helpers for trusting self-signed server certificates and caching the user's answer per
    /// thumbprint. The cache is a plain Dictionary with no locking here.
    /// </summary>
    public static class CertificateHelper
    {
        // Used to honour stability problems where ssl connection between server and resolver will lock, and not give time for user to select action 
        // thus approveCertificate will return false, and system will lock for the 100 connections that failed on this action.
        private static Dictionary<string, bool> _certificateApprovalCache = new Dictionary<string, bool>();

        /// <summary>
        /// Built once at type load from the OEM values, so later changes to them are not seen.
        /// </summary>
        private static readonly string _selfSignedSubjectName = $"{OemManager.CompanyName} {OemManager.BrandName} {OemManager.ProductName} Self-Signed Certificate";
        private static readonly string _customOid = "17171";
        
        /// <summary>
        /// Private-enterprise OID that marks certificates produced by this product;
        /// CheckIfSelfSigned treats a certificate carrying it as self-signed.
        /// </summary>
        public static string MyCertificateCustomOid => $"1.3.6.1.4.1.{_customOid}.1.1";
        public static string SelfSignedSubjectName => _selfSignedSubjectName;
        /// <summary>
        /// Shared lock object offered to callers; nothing in this class takes it.
        /// </summary>
        public static object CertificateSyncLock { get; } = new object();



        /// <summary>
        /// The callback's answer is cached before waiting, so other lookups of the same thumbprint
        /// can see it while the UI is still open. The call blocks until the callback's side sets
        /// the event, with no timeout.
        /// </summary>
        public static bool ApproveCertificate(
            X509Certificate2 certificate,
            Func<ManualResetEvent, bool> uiCertificateApprovalAction)
        {
            var myResetEvent = new ManualResetEvent(false);

            var result = uiCertificateApprovalAction.Invoke(myResetEvent);
            // Overwrites any earlier answer for the same thumbprint.
            _certificateApprovalCache[certificate.Thumbprint] = result;

            myResetEvent.WaitOne();

            return result;
        }

        /// <summary>
        /// Forgets every cached answer, so the next connection prompts the user again.
        /// </summary>
        public static void CleanCachedCertificateApproval()
        {
            _certificateApprovalCache.Clear();
        }

        /// <summary>
        /// Trust is decided by pinning: the SHA-512 of the PKCS#1 RSA public key, as uppercase hex
        /// without separators (128 characters), must equal trustedKey exactly. Issuer and chain are
        /// not checked.
        /// </summary>
        public static bool ValidateSelfSignedCertificate(X509Certificate2 certificate, string trustedKey,
            ILogger logger = null)
        {
            ArgumentNullException.ThrowIfNull(certificate);
            ArgumentNullException.ThrowIfNull(trustedKey);

            // Validity is compared in local time, matching how X509Certificate2 reports NotBefore
            // and NotAfter.
            if (certificate.NotBefore > DateTime.Now || certificate.NotAfter < DateTime.Now)
            {
                if (logger != null)
                {
                    logger.LogError("The certificate [{subject}, {thumbprint}] is not valid for the current date!", certificate.Subject, certificate.Thumbprint);
                }
                return false;
            }

            // Only RSA keys are supported; an ECDSA certificate yields null here and is rejected.
            using var rsa = certificate.GetRSAPublicKey();
            if (rsa == null)
            {
                if (logger != null)
                {
                    logger.LogError("The certificate [{subject}, {thumbprint}] does not have a public key!", certificate.Subject, certificate.Thumbprint);
                }
                return false;
            }
            var exportRsaPublicKey = rsa.ExportRSAPublicKey(); // This can return null, but not in practice
            if (exportRsaPublicKey == null)
            {
                return false;
            }
            // BitConverter gives "AB-CD-..." in uppercase; removing the dashes makes it comparable
            // to a key stored as plain hex. The comparison is case-sensitive, so a lowercase
            // trustedKey never matches.
            var pkHashString = BitConverter.ToString(SHA512.HashData(exportRsaPublicKey)).Replace("-", null);

            if (pkHashString == trustedKey)
            {
                if (logger != null)
                {
                    logger.LogDebug("Self-signed certificate [{subject}, {thumbprint}] is trusted", certificate?.Subject, certificate?.Thumbprint);
                }
                return true;
            }

            if (logger != null)
            {
                logger.LogError("Self-signed certificate [{subject}, {thumbprint}] is not trusted", certificate?.Subject, certificate?.Thumbprint);
            }
            return false;
        }

        /// <summary>
        /// True when the product OID extension is present, or when Issuer equals Subject as text.
        /// </summary>
        public static bool CheckIfSelfSigned(X509Certificate2 certificate)
        {
            ArgumentNullException.ThrowIfNull(certificate);

            if (certificate.Extensions.Any(ex => ex.Oid?.Value == MyCertificateCustomOid))
                return true;

            return certificate.Issuer == certificate.Subject;
        }

        /// <summary>
        /// Check if a given certificate has been approved.
        /// </summary>
        public static bool TryGetCertificateApproval(X509Certificate2 certificate)
        {
            // Only a cached true counts; an unknown thumbprint and a cached refusal both give
            // false.
            var thumbprint = certificate.Thumbprint;
            var result = _certificateApprovalCache.TryGetValue(thumbprint, out var approval);

            return result && approval;
        }

        /// <summary>
        /// Synchronise external application with ui using certificateApprovalCallback
        /// </summary>
        public static bool TryGetCertificateApprovalWithTimeout(X509Certificate2 certificate,
            Func<ManualResetEvent, X509Certificate2, bool> certificateApprovalCallback = null)
        {
            // A cached refusal is returned too, so a rejected certificate is not offered to the
            // user again until the cache is cleared.
            var thumbprint = certificate.Thumbprint;
            var result = _certificateApprovalCache.TryGetValue(thumbprint, out var approval);
            if (result)
            {
                return approval;    // Do not call callback action if hostname and certificate are already approved
            }

            // With no callback the certificate is refused, and that refusal is cached.
            var approved = certificateApprovalCallback != null && certificateApprovalCallback(new ManualResetEvent(false), certificate);
            _certificateApprovalCache[thumbprint] = approved;
            
            return approved;
        }

        /// <summary>
        /// Reads certificates specified in the location pointed to by storeName and storeLocation.
        /// Careful!!! Uses .NET StoreLocation/StoreName/X509Store, if used from PowerShell/commandLine, then you need to provide values
        /// like "LocalMachine" and not how PowerShell displays the cert store used. Ie. "Cert:\LocalMachine\CA"
        /// </summary>
        /// <param name="storeName">X509 group of certificates. Multiple groups such as "CA" will not give any usefull result</param>
        /// <param name="storeLocation">X509 physical store to get the certificates from since certificates can only be realized if on file system</param>
        /// <param name="allowInvalid">X509 valid (date, .Verify) certificates, or any whatever you find here.</param>
        /// <param name="logger"></param>
        /// <returns></returns>
        public static IEnumerable<X509Certificate2> GetCertificates(StoreName storeName, StoreLocation storeLocation, bool allowInvalid,
            ILogger logger = null)
        {
            // With allowInvalid false, a certificate is added only when it is inside its validity
            // window and passes Verify.
            var list = new List<X509Certificate2>();
            using var store = new X509Store(storeName, storeLocation);
            // OpenExistingOnly throws if the store does not exist rather than creating it.
            store.Open(OpenFlags.OpenExistingOnly);

            // Check if certificate is still OK
            DateTime now = DateTime.Now;
            foreach (var certificate in store.Certificates)
            {
                if (!allowInvalid)
                {
                    var validAndVerifiable = false;
                    try
                    {
                        validAndVerifiable = now > certificate.NotBefore && now < certificate.NotAfter && certificate.Verify();
                    }
                    catch(Exception e)
                    {
                        if (logger != null)
                        {
                            logger.LogError(e, "Certificate verification failed: Subject: [{subject}], Thumbprint: [{thumbprint}], Error: {error}",
                                                        certificate.Subject, certificate.Thumbprint, e.Message);
                        }

                        validAndVerifiable = false;
                    }
                    
                    if (!validAndVerifiable)
                    {
                        continue;           // One does not take it as valid from it's not a key-chained certificate.

                    }
                }

                // Contains uses reference equality for X509Certificate2, so this only removes the
                // same instance appearing twice.
                if (!list.Contains(certificate))
                {
                    list.Add(certificate);
                }

            }

            return list;
        }
    }
}
