/*
 * Shared test helpers: a logger that keeps formatted messages in memory, and factories for fresh
 * temporary folders and short-lived RSA certificates that tests use as servers, authorities or
 * leaves.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;

// The certificate approval cache and the file logger are process-wide statics.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VideoOS.Installation.Manager.Core.Tests;

/// <summary>
/// Every level is enabled and each entry is stored as its formatted text, so Saw matches any
/// substring of any message.
/// </summary>
internal sealed class ListLogger : ILogger
{
    public List<string> Messages { get; } = new();
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    public bool IsEnabled(LogLevel logLevel) => true;
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        => Messages.Add(formatter(state, exception));
    public bool Saw(string text) => Messages.Any(m => m.Contains(text));
}

internal static class Fixtures
{
    public static string TempDir()
    {
        // A GUID in the name gives each call its own new folder.
        var dir = Path.Combine(Path.GetTempPath(), "core-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Days are relative to now: the defaults give a window from yesterday to tomorrow, and two
    /// negative values give an expired certificate.
    /// </summary>
    public static X509Certificate2 SelfSigned(string cn, int fromDays = -1, int toDays = 1)
    {
        var request = new CertificateRequest($"CN={cn}", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(fromDays), DateTimeOffset.Now.AddDays(toDays));
    }

    public static X509Certificate2 IssuedBy(X509Certificate2 issuer, string cn, params X509Extension[] extensions)
    {
        var request = new CertificateRequest($"CN={cn}", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        foreach (var extension in extensions) request.CertificateExtensions.Add(extension);
        // The issuer must hold its private key, and the leaf's one-day window sits inside the
        // authority's two-day window, as Create requires; the serial is random GUID bytes.
        return request.Create(issuer, DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1), Guid.NewGuid().ToByteArray());
    }

    public static X509Certificate2 CertificateAuthority()
    {
        var request = new CertificateRequest("CN=Test CA", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Marks the certificate as a certification authority, so it can issue the leaves made by
        // IssuedBy.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-2), DateTimeOffset.Now.AddDays(2));
    }
}
