/*
 * Runs the connection helper against a real TLS endpoint on the loopback interface and checks the
 * host-name helpers. LoopbackTlsServer accepts connections in the background using a self-signed
 * certificate. The test asks NetworkHelper to connect twice, once refusing and once approving the
 * certificate through the callback. The process-wide approval cache is cleared around each attempt
 * so that one answer cannot carry over to the next.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using VideoOS.Installation.Manager.Core.Common;

namespace VideoOS.Installation.Manager.Core.Tests;

/// <summary>
/// A loopback HTTPS endpoint with a self-signed certificate that answers every request with 200.
/// </summary>
internal sealed class LoopbackTlsServer : IDisposable
{
    /// <summary>
    /// Port 0 lets the operating system pick a free port, which Port reads back once Start has run.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

    public LoopbackTlsServer(X509Certificate2 certificate)
    {
        _listener.Start();
        // The accept loop is not awaited; it ends when Dispose stops the listener and the pending
        // accept throws.
        _ = AcceptAsync(certificate);
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    private async Task AcceptAsync(X509Certificate2 certificate)
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); } catch { return; }
            // Each connection is served on its own task, so a slow or refused handshake does not
            // hold up the accept loop.
            _ = Task.Run(async () =>
            {
                using (client)
                using (var ssl = new SslStream(client.GetStream()))
                {
                    try
                    {
                        await ssl.AuthenticateAsServerAsync(certificate);
                        var buffer = new byte[4096];
                        var request = string.Empty;
                        // Reads until the blank line that ends the request headers; a read of 0
                        // means the client closed first, and the handler gives up.
                        while (!request.Contains("\r\n\r\n"))
                        {
                            int read = await ssl.ReadAsync(buffer);
                            if (read == 0) return;
                            request += Encoding.ASCII.GetString(buffer, 0, read);
                        }
                        // A zero Content-Length and Connection: close let the client finish
                        // without waiting for a body or reusing the connection.
                        await ssl.WriteAsync("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray());
                    }
                    catch (Exception) { /* refused handshakes end here */ }
                }
            });
        }
    }

    public void Dispose() => _listener.Stop();
}

public class NetworkTests
{
    [Fact]
    public async Task Service_is_reached_over_https_only_after_the_user_approves_its_certificate()
    {
        var certificate = Fixtures.SelfSigned("localhost");
        using var server = new LoopbackTlsServer(certificate);
        var logger = new ListLogger();
        CertificateHelper.CleanCachedCertificateApproval();
        int asked = 0;

        var refused = await NetworkHelper.GetConnectionDetailsRecord("127.0.0.1", "", null, server.Port, LoginType.CurrentUser, logger,
            (_, shown) => { asked++; return false; });
        Assert.False(refused!.Connected);
        Assert.Equal(1, asked);

        // Clearing here matters: the refusal above is cached per thumbprint, so without this the
        // second attempt would be refused without the callback being asked.
        CertificateHelper.CleanCachedCertificateApproval();
        var approved = await NetworkHelper.GetConnectionDetailsRecord("127.0.0.1", "", null, server.Port, LoginType.CurrentUser, logger,
            (_, shown) => shown.Thumbprint == certificate.Thumbprint);
        Assert.True(approved!.Connected);
        Assert.Equal("https", approved.Scheme);
        Assert.Equal("127.0.0.1", approved.Host);
        Assert.True(logger.Saw("Connected with address '127.0.0.1'"));
        CertificateHelper.CleanCachedCertificateApproval();
    }

    [Fact]
    public void Host_names_and_loopback_are_recognised()
    {
        Assert.Equal("srv01", NetworkHelper.GetHostName("srv01"));
        Assert.True(NetworkHelper.IsLocalhost("127.0.0.1"));
        Assert.True(NetworkHelper.IsLocalhost("localhost"));
        Assert.False(NetworkHelper.IsLocalhost(null));
        Assert.Contains("127.0.0.1", NetworkHelper.ResolveHostnameToIP("localhost"));
        Assert.False(string.IsNullOrEmpty(NetworkHelper.MachineName));
    }
}
