/*
 * Supplies the agent's TLS client certificate. It first searches the personal certificate store
 * for a currently valid certificate that has a private key and whose subject matches the agent
 * pattern. Only when none is found does it create a self-signed ECDSA P-256 certificate and save
 * it to that same store. Both paths use LocalMachine when running on Windows as SYSTEM and
 * CurrentUser otherwise, so a certificate generated under one identity is found on later runs only
 * under that identity.
 */
using System;
using System.Linq;
using System.Reflection.Metadata;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.RegularExpressions;

using Microsoft.Extensions.Logging;

using VideoOS.Installation.Manager.Core;

namespace VideoOS.Installation.Manager.Agent.ServerServiceClient;

internal partial class ClientCertificateProvider : IClientCertificateProvider
{
    private ILogger<ClientCertificateProvider> Logger { get; }

    public ClientCertificateProvider(
        ILoggerFactory loggerFactory)
    {
        Logger = loggerFactory.CreateLogger<ClientCertificateProvider>();
    }

    /// <summary>
    /// Generation runs only when loading returns null, so after the first generated certificate is
    /// saved, later calls find and reuse it.
    /// </summary>
    public X509Certificate GetClientCertificate()
    {
        var providedClientCertificate = LoadCertificate();

        return providedClientCertificate ?? GenerateCertificate();
    }

    private X509Certificate GenerateCertificate()
    {
        // The "N" format gives 32 lowercase hex digits with no hyphens, which is exactly what the
        // subject regex requires; any other format would make the saved certificate invisible to
        // LoadCertificate on the next run.
        var agentId = Guid.NewGuid().ToString("N");

        var subjectName = "CN=xum-agent:" + agentId;

        Logger.LogInformation("Generating a new certificate : {subjectName}", subjectName);

        var keyStorageProvider = CngProvider.MicrosoftSoftwareKeyStorageProvider;

        var keyName = "xum-agent:" + agentId;

        // Off Windows this is always false, so the CurrentUser store is used there.
        var isSystem = OperatingSystem.IsWindows() && WindowsIdentity.GetCurrent().IsSystem;

        if (isSystem)
        {
            Logger.LogInformation("Running as SYSTEM, will use LocalMachine key storage provider");
        }
        else
        {
            Logger.LogWarning("Running as user, will use CurrentUser key storage provider");
        }

        // This check only logs; the OverwriteExistingKey option below is what actually replaces a
        // key with the same name.
        if (OperatingSystem.IsWindows() && CngKey.Exists(keyName, keyStorageProvider, isSystem ? CngKeyOpenOptions.MachineKey | CngKeyOpenOptions.Silent : CngKeyOpenOptions.None))
        {
            Logger.LogWarning("Key with name {keyName} already exists, will be overwritten", keyName);
        }

        // ExportPolicy None keeps the private key from being exported, and MachineKey puts it in
        // machine-wide key storage when running as SYSTEM, matching the LocalMachine store used
        // below.
        var keyParameters = new CngKeyCreationParameters
        {
            ExportPolicy = CngExportPolicies.None,
            KeyUsage = CngKeyUsages.AllUsages,
            Provider = keyStorageProvider,
            KeyCreationOptions = CngKeyCreationOptions.OverwriteExistingKey | (isSystem ? CngKeyCreationOptions.MachineKey : CngKeyCreationOptions.None)
        };

        // Off Windows there is no CNG: the same P-256 key comes from the platform's ECDsa and is
        // kept with the certificate in the store.
        using var cngKey = OperatingSystem.IsWindows() ? CngKey.Create(CngAlgorithm.ECDsaP256, keyName, keyParameters) : null;

        // Both branches yield a P-256 key, which pairs with the SHA-256 hash chosen for the
        // request.
        using var key = OperatingSystem.IsWindows() ? new ECDsaCng(cngKey) : ECDsa.Create(ECCurve.NamedCurves.nistP256);

        var request = new CertificateRequest(subjectName, key, HashAlgorithmName.SHA256);

        // Add as per recommendation in https://learn.microsoft.com/en-us/dotnet/api/system.security.cryptography.x509certificates.certificaterequest.createself?view=net-8.0#system-security-cryptography-x509certificates-certificaterequest-createself(system-security-cryptography-ecdsa-system-datetimeoffset-system-datetimeoffset)
        request.CertificateExtensions.Add(
            new X509SubjectKeyIdentifierExtension(request.PublicKey, false));

        var oidCollection = new OidCollection
        {
            // TLS client auth: 1.3.6.1.5.5.7.3.2
            new Oid("1.3.6.1.5.5.7.3.2")
        };

        request.CertificateExtensions.Add(
            new X509EnhancedKeyUsageExtension(oidCollection, false)
       );

        // Basic constraints: Not a CA, critical.
        request.CertificateExtensions.Add(
            new X509BasicConstraintsExtension(
                certificateAuthority: false,
                hasPathLengthConstraint: true,
                pathLengthConstraint: 0,
                critical: true));

        request.CertificateExtensions.Add(
            new X509KeyUsageExtension(X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DigitalSignature, true));

        // Backdating the start by five minutes lets the NotBefore < now test in LoadCertificate
        // pass straight away and absorbs small clock differences; the end lies 100 years ahead.
        var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(100));

        if (OperatingSystem.IsWindows())
        {
            // FriendlyName can only be set on Windows, so it is skipped elsewhere.
            certificate.FriendlyName = "XUM Agent Certificate";
        }

        Logger.LogInformation("Certificate generated : {Thumbprint}", certificate.Thumbprint);

        // Same location rule as LoadCertificate, so the next load searches the store this
        // certificate is written to.
        using var certStore = new X509Store(StoreName.My, isSystem ? StoreLocation.LocalMachine : StoreLocation.CurrentUser);

        certStore.Open(OpenFlags.ReadWrite);

        certStore.Add(certificate);

        certStore.Close();

        Logger.LogInformation("Certificate saved to the store");

        return certificate;
    }

    /// <summary>
    /// Anchored at both ends and lowercase-only, so it accepts exactly the subjects
    /// GenerateCertificate produces.
    /// </summary>
    [GeneratedRegex("^CN=xum-agent:[0-9a-f]{32}$")]
    private static partial Regex GetSubjectNameRegex();

    private X509Certificate LoadCertificate()
    {
        var isSystem = OperatingSystem.IsWindows() && WindowsIdentity.GetCurrent().IsSystem;

        using X509Store certStore = new X509Store(StoreName.My, isSystem ? StoreLocation.LocalMachine : StoreLocation.CurrentUser);

        certStore.Open(OpenFlags.ReadOnly);

        var now = DateTime.Now;

        // Keeps certificates inside their validity window with the agent subject and a private
        // key. Ordering by subject makes the pick stable, e.g. a subject ending ":0a…" is chosen
        // before one ending ":1b…".
        X509Certificate2[]? certs = certStore.Certificates
                     .Where((X509Certificate2 c) => c.NotAfter > now &&
                               c.NotBefore < now &&
                               GetSubjectNameRegex().IsMatch(c.Subject) &&
                               c.HasPrivateKey)
                     .OrderBy(c => c.Subject) // Needed to be deterministic when selecting certificates
                     .ToArray();

        if (certs.Length == 0)
        {
            Logger.LogWarning("No valid certificate found");
            // Null is the signal for GetClientCertificate to generate a new certificate.
            return null;
        }

        // Extra matches are only logged and stay in the store; the first one after ordering is
        // used.
        if (certs.Length > 1)
        {
            Logger.LogWarning("Found {count} valid certificates found, will use the first one {subject} ({selectedThumbprint})", certs.Length, certs[0].Subject, certs[0].Thumbprint);
        }

        Logger.LogInformation("Found XUM client certificate : {subject} ({thumbprint})", certs[0].Subject, certs[0].Thumbprint);

        return certs[0];
    }
}

/// <summary>
/// Carries the agent host name given at construction; the public setter allows it to be replaced
/// afterwards.
/// </summary>
internal class ClientCertificateProviderOptions
{
    public ClientCertificateProviderOptions(string agentHostName)
    {
        AgentHostName = agentHostName;
    }

    public string AgentHostName { get; set; }
}
