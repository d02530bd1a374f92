/*
 * Covers the trust checks: pinned self-signed certificates, the self-signed test, the
 * per-thumbprint approval cache, signed access tokens, and signed integrity sidecars for metadata
 * and packages. The certificate tests compare throwaway certificates against a SHA-512 pin of the
 * RSA public key. The integrity tests sign sidecars with a key the product does not trust, so each
 * check is expected to fail, and the logged text shows which step refused.
 */
using System.IO.Compression;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using VideoOS.Installation.Manager.Core.CommonUtils;
using VideoOS.Installation.Manager.Core.Identity;
using VideoOS.Installation.Manager.Core.Security;

namespace VideoOS.Installation.Manager.Core.Tests;

public class CertificateTests
{
    /// <summary>
    /// The pin is the uppercase hex SHA-512 of the certificate's RSA public key in PKCS#1 form, the
    /// value ValidateSelfSignedCertificate compares against.
    /// </summary>
    private static string PinOf(X509Certificate2 certificate) =>
        Convert.ToHexString(SHA512.HashData(certificate.GetRSAPublicKey()!.ExportRSAPublicKey()));

    [Fact]
    public void Self_signed_certificate_is_trusted_only_by_its_exact_key_pin_while_valid()
    {
        var certificate = Fixtures.SelfSigned("server");
        var logger = new ListLogger();

        Assert.True(CertificateHelper.ValidateSelfSignedCertificate(certificate, PinOf(certificate), logger));
        // The comparison is case-sensitive: the same pin in lower case is refused.
        Assert.False(CertificateHelper.ValidateSelfSignedCertificate(certificate, PinOf(certificate).ToLowerInvariant()));
        Assert.False(CertificateHelper.ValidateSelfSignedCertificate(certificate, PinOf(Fixtures.SelfSigned("other")), logger));
        Assert.True(logger.Saw("is not trusted"));

        // Valid from ten days ago until five days ago, so the pin matches but the date check
        // fails.
        var expired = Fixtures.SelfSigned("old", -10, -5);
        Assert.False(CertificateHelper.ValidateSelfSignedCertificate(expired, PinOf(expired), logger));
        Assert.True(logger.Saw("not valid for the current date"));

        // An ECDSA certificate has no RSA key to pin, so it is refused even with a well-formed pin
        // taken from the RSA certificate.
        var ecdsa = new CertificateRequest("CN=ec", ECDsa.Create(), HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        Assert.False(CertificateHelper.ValidateSelfSignedCertificate(ecdsa, PinOf(certificate)));
    }

    [Fact]
    public void Self_signed_means_issuer_equals_subject_or_the_product_oid()
    {
        var authority = Fixtures.CertificateAuthority();
        // A leaf that carries this product OID extension counts as self-signed, even though its
        // issuer is the test authority and not itself.
        var productOid = new X509Extension(new Oid(CertificateHelper.MyCertificateCustomOid), new byte[] { 5, 0 }, false);

        Assert.True(CertificateHelper.CheckIfSelfSigned(authority));
        Assert.False(CertificateHelper.CheckIfSelfSigned(Fixtures.IssuedBy(authority, "leaf")));
        Assert.True(CertificateHelper.CheckIfSelfSigned(Fixtures.IssuedBy(authority, "leaf", productOid)));
    }

    [Fact]
    public void User_answers_are_cached_per_thumbprint_until_cleared()
    {
        CertificateHelper.CleanCachedCertificateApproval();
        var approved = Fixtures.SelfSigned("approved");
        var refused = Fixtures.SelfSigned("refused");
        int asked = 0;

        // ApproveCertificate hands the callback a wait handle that it sets; returning true records
        // approval for this thumbprint.
        Assert.True(CertificateHelper.ApproveCertificate(approved, e => { e.Set(); return true; }));
        // The first answer for a thumbprint is cached: the second call does not ask (asked stays
        // 1) and returns the cached refusal despite the approving callback.
        Assert.False(CertificateHelper.TryGetCertificateApprovalWithTimeout(refused, (_, _) => { asked++; return false; }));
        Assert.False(CertificateHelper.TryGetCertificateApprovalWithTimeout(refused, (_, _) => { asked++; return true; }));
        Assert.Equal(1, asked);

        // TryGetCertificateApproval only reads the cache, and the HTTP validation callback follows
        // the cached answer even when the chain has errors.
        Assert.True(CertificateHelper.TryGetCertificateApproval(approved));
        Assert.False(CertificateHelper.TryGetCertificateApproval(refused));
        Assert.True(CustomHttpClient.CustomCertificateValidation(new HttpRequestMessage(), approved, null, System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors, null));
        Assert.False(CustomHttpClient.CustomCertificateValidation(new HttpRequestMessage(), refused, null, System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors, null));

        CertificateHelper.CleanCachedCertificateApproval();
        Assert.False(CertificateHelper.TryGetCertificateApproval(approved));
    }
}

public class TokenTests
{
    [Fact]
    public async Task Access_token_validates_only_with_the_issuing_service_key()
    {
        var service = new TokenService();
        var options = new JwtOptions { Issuer = "installation-manager", Audience = "clients" };
        var token = service.GenerateAccessToken([new Claim(ClaimTypes.Name, "alice"), new Claim(ClaimTypes.Role, "Admin")], options);

        // Issuer and audience come from the same options used to sign; only the key source changes
        // between the two validations.
        TokenValidationParameters ValidationFor(ITokenService keySource) => new()
        {
            ValidIssuer = options.Issuer,
            ValidAudience = options.Audience,
            IssuerSigningKey = new SymmetricSecurityKey(keySource.GetKeyBytes())
        };
        var handler = new JsonWebTokenHandler();
        var result = await handler.ValidateTokenAsync(token, ValidationFor(service));

        Assert.True(result.IsValid);
        Assert.Equal("alice", result.ClaimsIdentity.FindFirst(ClaimTypes.Name)?.Value);
        Assert.True(result.ClaimsIdentity.HasClaim(ClaimTypes.Role, "Admin"));
        // A fresh TokenService holds a different key, so the same token fails against it.
        Assert.False((await handler.ValidateTokenAsync(token, ValidationFor(new TokenService()))).IsValid);
        // EncryptString and DecryptSecureString must round-trip the text unchanged.
        Assert.Equal("s3cret", "s3cret".EncryptString().DecryptSecureString());
    }
}

public class IntegrityTests
{
    /// <summary>
    /// One 4096-bit key is shared by every test in the class, and nothing in the product trusts it.
    /// </summary>
    private static readonly RSA TestKey = RSA.Create(4096);

    /// <summary>
    /// Writes a sidecar in the integrity format, signed the way the metadata is signed, but with a
    /// key the test makes (not one the product trusts).
    /// </summary>
    private static string SignedByTestKey(string fileName, byte[] content, string version = "1.0")
    {
        var doc = new XmlDocument();
        // The sidecar records the file name and the uppercase hex SHA-512 of the content.
        doc.LoadXml($"<integrityData version=\"{version}\"><fileName>{fileName}</fileName><fileHash>{Convert.ToHexString(SHA512.HashData(content))}</fileHash></integrityData>");
        using var formatted = new MemoryStream();
        // The signed bytes are exactly this serialisation, with tab indent, platform newline, no
        // XML declaration and UTF-8; any change to it changes the hash.
        using (var writer = XmlWriter.Create(formatted, new XmlWriterSettings { Indent = true, IndentChars = "\t", NewLineChars = Environment.NewLine, NewLineHandling = NewLineHandling.Replace, OmitXmlDeclaration = true, Encoding = Encoding.UTF8 }))
            doc.Save(writer);
        // SignData hashes its input with SHA-512 again, so the signature covers the hash of the
        // SHA-512 of the formatted document.
        var signature = TestKey.SignData(SHA512.HashData(formatted.ToArray()), HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1);
        // The integrity element is added after signing, so the signature does not cover it.
        var integrity = doc.CreateElement("integrity");
        integrity.InnerText = Convert.ToBase64String(signature);
        doc.DocumentElement!.AppendChild(integrity);
        return doc.OuterXml;
    }

    [Fact]
    public void File_signed_with_an_untrusted_key_is_refused_at_the_signature()
    {
        var dir = Fixtures.TempDir();
        var path = Path.Combine(dir, "ProductsMetadata.json");
        var content = "{\"products\":[]}"u8.ToArray();
        File.WriteAllBytes(path, content);
        File.WriteAllText(IntegrityHelper.GetIntegrityFilePath(path), SignedByTestKey("ProductsMetadata.json", content));
        var logger = new ListLogger();

        // The hash in the sidecar matches the file, so the refusal comes from the signature step,
        // as the logged line shows.
        Assert.False(IntegrityHelper.ValidateIntegrityFromFiles(path, IntegrityHelper.GetIntegrityFilePath(path), logger));
        Assert.True(logger.Saw("Signature verification failed"));
        Assert.False(IntegrityHelper.CheckBytesIntegrity(content, "ProductsMetadata.json", SignedByTestKey("ProductsMetadata.json", content)));
    }

    /// <summary>
    /// Version 9.9 has no trusted key at all, and a .txt name is refused with the general integrity
    /// message.
    /// </summary>
    [Theory]
    [InlineData("ProductsMetadata.json", "9.9", "No trusted public key")]
    [InlineData("notes.txt", "1.0", "integrity check failed")]
    public void Unknown_metadata_version_or_file_type_is_refused(string fileName, string version, string reason)
    {
        var path = Path.Combine(Fixtures.TempDir(), fileName);
        File.WriteAllText(path, "x");
        var logger = new ListLogger();

        Assert.False(IntegrityHelper.CheckFileIntegrity(path, SignedByTestKey(fileName, "x"u8.ToArray(), version), logger));
        Assert.True(logger.Saw(reason));
        // A sidecar path that does not exist also yields false.
        Assert.False(IntegrityHelper.ValidateIntegrityFromFiles(path, path + ".missing.xml"));
    }

    [Fact]
    public void Downloaded_metadata_archive_with_untrusted_signature_yields_nothing()
    {
        var content = "{\"products\":[]}"u8.ToArray();
        using var zip = new MemoryStream();
        // leaveOpen keeps the memory stream usable after the archive is written, and Position is
        // reset so extraction reads from the start.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            using (var s = archive.CreateEntry("ProductsMetadata.json").Open()) s.Write(content);
            using (var s = archive.CreateEntry("ProductsMetadata.json.integrity.xml").Open()) s.Write(Encoding.UTF8.GetBytes(SignedByTestKey("ProductsMetadata.json", content)));
        }
        zip.Position = 0;
        // TMPDIR points the temporary folder at a fresh directory (with a trailing separator)
        // during extraction, and the old value is restored in finally.
        var tmp = Environment.GetEnvironmentVariable("TMPDIR");
        Environment.SetEnvironmentVariable("TMPDIR", Fixtures.TempDir() + "/");
        try
        {
            var logger = new ListLogger();
            // An untrusted signature makes extraction return an empty string instead of the
            // metadata.
            Assert.Equal(string.Empty, IntegrityHelper.ExtractAndValidateMetadata(zip, logger));
            Assert.True(logger.Saw("Signature verification failed"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("TMPDIR", tmp);
        }
    }
}

public class PackageTests
{
    [Fact]
    public async Task Unsigned_package_is_refused_before_inspection()
    {
        var path = Path.Combine(Fixtures.TempDir(), "Examplesoft.Hotfix.202401011200.RS.23.1.2.3.exe");
        // Only an MZ header, paired with a sidecar that has no hash and no signature.
        File.WriteAllBytes(path, new byte[] { (byte)'M', (byte)'Z', 0, 0 });
        File.WriteAllText(path + Package.INTEGRITY_DATA_FILE_EXTENSION, "<integrityData version=\"1.0\" />");
        var logger = new ListLogger();

        // GetProperties returns null and logs the signature status instead of reading the package.
        Assert.Null(await Package.GetProperties(path, logger, ProductComponentType.RecordingServer, new Version(23, 1)));
        Assert.True(logger.Saw("Signature verification status"));
    }

    /// <summary>
    /// Each known naming pattern maps to the version string shown; a name outside them yields false
    /// and a null version.
    /// </summary>
    [Theory]
    [InlineData("Examplesoft.Hotfix.202401011200.RS.23.1.2.3.exe", "23.1.2.3")]
    [InlineData("examplesoft.hotfix.202401011200.MoS.1.2.3.4.5.exe", "1.24.3.5")]
    [InlineData("VMSDriverInstaller231c100.exe", "23.1.100.3")]
    [InlineData("AxisOptimizer_5.1.0.7.exe", "5.1.0.7")]
    [InlineData("Other.Hotfix.202401011200.RS.23.1.2.3.exe", null)]
    public void Package_version_is_parsed_from_known_file_names(string name, string? expected)
    {
        Assert.Equal(expected != null, Package.ParseVersionFromName(name, out var version));
        Assert.Equal(expected, version?.ToString());
    }
}
