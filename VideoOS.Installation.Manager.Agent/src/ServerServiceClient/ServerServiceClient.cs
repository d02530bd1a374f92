/*
 * Runs an agent's HTTPS traffic to one management server. It fetches tasks, package details,
 * package files and metadata, and it sends back task updates, site info, system requirement
 * results and a shutdown notice. Every call goes through one HttpClient that is built on first
 * use, with a client certificate and a custom check of the server certificate. Most public methods
 * catch their exceptions and return an empty list, null, false or an empty string, but
 * ReportSiteInfoAsync rethrows errors other than timeouts. GetRequest alone records when the
 * server last answered and when it last refused a connection, and the two getters expose those
 * times.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Core.Identity;
using VideoOS.Installation.Manager.Core.ProductDetails;
using VideoOS.Installation.Manager.Core.Security;

namespace VideoOS.Installation.Manager.Agent.ServerServiceClient;

class ServerServiceClient : IServerServiceClient
{
    private ILogger<ServerServiceClient> Logger { get; }
    private ServerSettings ServerOptions { get; }
    private IClientCertificateProvider CertificateProvider { get; }

    /// <summary>
    /// Lazy defers reading the client certificate and building the handler until the first request.
    /// Lazy's default thread-safe mode means concurrent first calls still build only one client. If
    /// InitHttpClient throws, Lazy caches that exception, and every later access rethrows it for
    /// the life of this instance.
    /// </summary>
    private Lazy<HttpClient> LazyHttpClient { get; }
    private HttpClient HttpClient => LazyHttpClient.Value;

    /// <summary>
    /// Constructor
    /// </summary>
    public ServerServiceClient(
        ILogger<ServerServiceClient> logger,
        IOptions<ServerSettings> serverOptions,
        IClientCertificateProvider certificateProvider)
    {
        Logger = logger;
        ServerOptions = serverOptions.Value;
        CertificateProvider = certificateProvider;
        LazyHttpClient = new Lazy<HttpClient>(InitHttpClient);
    }

    /// <summary>
    /// Holds local time and stays DateTime.MinValue until GetRequest first gets any response. The
    /// other request methods never update it.
    /// </summary>
    private DateTime _lastConnectedTime;
    public DateTime GetLastConnectedTime() => _lastConnectedTime;

    /// <summary>
    /// Set only in GetRequest's catch, when the inner exception is a refused socket connection, and
    /// it is never cleared afterwards.
    /// </summary>
    private DateTime _lastConnectionRefusedTime;
    public DateTime GetLastConnectionRefusedTime() => _lastConnectionRefusedTime;

    private HttpClient InitHttpClient()
    {
        Logger.LogInformation("Initializing HttpClient for server {hostname}:{port}", ServerOptions.Hostname, ServerOptions.Port);
        var certificate = CertificateProvider.GetClientCertificate();
        // Turns off proxies and default credentials, allows only TLS 1.2 and 1.3, and supplies the
        // client certificate manually. Trust in the server is decided entirely by the callback
        // below.
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = true,
            AutomaticDecompression = DecompressionMethods.None,
            ClientCertificateOptions = ClientCertificateOption.Manual,
            Credentials = null,
            MaxConnectionsPerServer = 100,
            MaxRequestContentBufferSize = int.MaxValue,
            PreAuthenticate = false,
            Proxy = null,
            ServerCertificateCustomValidationCallback = ServerCertificateCustomValidationCallback,
            SslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13,
            UseCookies = true,
            UseDefaultCredentials = false,
            UseProxy = false,
        };
        handler.ClientCertificates.Add(certificate);

        // The base address has no path, so relative paths such as "agent/v1/tasks" resolve under
        // the configured host and port over https.
        var uriBuilder = new UriBuilder
        {
            Scheme = "https",
            Host = ServerOptions.Hostname,
            Port = ServerOptions.Port
        };

        var client = new HttpClient(handler)
        {
            BaseAddress = uriBuilder.Uri
        };
        // Clears and then sets Accept, so every request asks for JSON and carries a fixed
        // User-Agent.
        client.DefaultRequestHeaders.Accept.Clear();
        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        client.DefaultRequestHeaders.Add("User-Agent", "InstallationManagerAgent");
        return client;
    }

    /// <summary>
    /// Certificates carrying the custom extension OID are judged only by
    /// ValidateSelfSignedCertificate against the decrypted trusted key, and policyErrors is ignored
    /// for them. Any other certificate passes only when the platform reports no policy errors at
    /// all.
    /// </summary>
    private bool ServerCertificateCustomValidationCallback(HttpRequestMessage httpRequestMessage, X509Certificate2 cert, X509Chain chain, System.Net.Security.SslPolicyErrors policyErrors)
    {
        // Custom validation for self-signed server certificates issued by ManagementServer
        if (cert is not null && cert.Extensions.Any(e => e.Oid?.Value == CertificateHelper.MyCertificateCustomOid))
        {
            var certSubject = cert.Subject;
            // Decrypts the trusted key again on every handshake that reaches this branch.
            var validationResult = CertificateHelper.ValidateSelfSignedCertificate(cert, ServerOptions.TrustedKeySecure.DecryptSecureString(), Logger);
            if (validationResult)
            {
                Logger.LogDebug("Validated self-signed certificate: Subject={subject}, Thumbprint={thumbprint}, Host={Host}", certSubject, cert.Thumbprint, httpRequestMessage.RequestUri?.Host);
            }
            else
            {
                Logger.LogDebug("Failed to validate self-signed certificate: Subject={subject}, Thumbprint={thumbprint}, Host={Host}", certSubject, cert.Thumbprint, httpRequestMessage.RequestUri?.Host);
            }
            return validationResult;
        }

        var hasPolicyErrors = policyErrors != 0;
        if (!hasPolicyErrors)
            return true;

        // Example: NameMismatch alone makes both tests hold. NameMismatch combined with
        // ChainErrors fails the second test, so the error branch below logs it instead.
        var nameMismatchOnly = (policyErrors & System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch) > 0
            && (policyErrors & ~System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch) == 0;
        if (nameMismatchOnly)
        {
            Logger.LogInformation("Server certificate validation detected name mismatch. Host: {Host}, ExpectedName: {ExpectedName}, ActualName: {ActualName}, Thumbprint: {thumbprint}, PolicyErrors: {PolicyErrors}",
                httpRequestMessage.RequestUri?.Host,
                ServerOptions.Hostname,
                cert?.Subject,
                cert?.Thumbprint,
                policyErrors);
            // A name mismatch is still rejected; it differs from other failures only in being
            // logged at Information rather than Error.
            return false;
        }

        Logger.LogError("Server certificate validation failed. Host: {Host}, Subject: {Subject}, Thumbprint:{Thumbprint}, PolicyErrors: {PolicyErrors}",
            httpRequestMessage.RequestUri?.Host,
            cert?.Subject,
            cert?.Thumbprint,
            policyErrors);
        return false;
    }

    /// <summary>
    /// Get the list containing the tasks from the server
    /// </summary>
    public async Task<List<TaskProperties>> GetTasksAsync(CancellationToken cancellationToken)
    {
        // GetRequest returns null for 401/403, and the catch leaves taskList null, so
        // unauthorised, unreachable and empty all reach the caller as an empty list.
        List<TaskProperties>? taskList = null;
        try
        {
            taskList = await GetRequest<List<TaskProperties>>("agent/v1/tasks", cancellationToken);
        }
        catch (Exception ex)
        {
            // The full exception goes only to Debug, and Error gets just the message. GetRequest
            // has already logged the same failure once.
            Logger.LogDebug(ex, "Exception occurred while getting tasks from server.");
            Logger.LogError("Failed to get tasks from server. Error: {error}", ex.Message);
        }
        // always make sure to return something
        return taskList ?? new List<TaskProperties>();
    }

    /// <summary>
    /// Download a specific package from the server
    /// </summary>
    public async Task<PackagePropertiesDTO?> GetPackageForInstallationAsync(Guid packageId, CancellationToken cancellationToken)
    {
        // Besides those cases, a 401 or 403 also yields null, because GetRequest returns default
        // for them.
        try
        {
            // GetRequest throws on failure, which is caught below and yields null. Null also
            // appears for a JSON null body.
            return await GetRequest<PackagePropertiesDTO>($"agent/v1/packages/{packageId}", cancellationToken);
        }
        catch (Exception ex)
        {
            Logger.LogDebug(ex, "Exception occurred while getting package properties from server. PackageId: {packageId}", packageId);
            Logger.LogError("Failed to get package properties from server. PackageId: {packageId}. Error: {error}", packageId, ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Streams the package straight to disk without going through GetRequest, so the connection
    /// timestamps are not touched. GetStreamAsync throws on a non-success status, and the catch
    /// turns that into false.
    /// </summary>
    public async Task<bool> DownloadPackageAsync(Guid packageId, string localFilePath, CancellationToken stoppingToken)
    {
        try
        {
            var relativePath = $"agent/v1/packages/download/{packageId}";
            using Stream? contentStream = await HttpClient.GetStreamAsync(relativePath, stoppingToken);
            if (contentStream != null)
            {
                // GetDirectoryName returns null for a root path. A bare file name gives an empty
                // string instead, and CreateDirectory then throws, which the catch turns into
                // false.
                var directory = Path.GetDirectoryName(localFilePath);
                if (directory == null)
                {
                    Logger.LogError("Failed to get directory name for local path: {localFilePath}.", localFilePath);
                    return false;
                }
                Directory.CreateDirectory(directory);
                // File.Create overwrites any existing file. await using closes the file before
                // true is returned, so the caller sees the complete file.
                await using var fileStream = File.Create(localFilePath);
                await contentStream.CopyToAsync(fileStream, stoppingToken);
                return true;
            }
            else
            {
                Logger.LogError("Failed to download package from server. PackageId: {packageId}", packageId);
                return false;
            }
        }
        catch (Exception ex)
        {
            Logger.LogDebug(ex, "Exception occurred while downloading package from server. PackageId: {packageId}", packageId);
            Logger.LogError("Failed to download package from server. PackageId: {packageId}. Error: {error}", packageId, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Update the task status
    /// </summary>
    public async Task<bool> UpdateTaskAsync(TaskProperties task, CancellationToken cancellationToken)
    {
        // PutRequest catches its own errors, so this catch mainly covers reading task.Id, for
        // example when task is null.
        try
        {
            var relativePath = $"agent/v1/tasks/{task.Id}";
            return await PutRequest(relativePath, task, cancellationToken);
        }
        catch (Exception ex)
        {
            Logger.LogDebug(ex, "Exception occurred while updating task on server. TaskId: {taskId}", task.Id);
            Logger.LogError("Failed to update task on server. TaskId: {taskId}. Error: {error}", task.Id, ex.Message);
            return false;
        }
    }

    public async Task<bool> ReportSiteInfoAsync(SiteInfoDTO siteInfo, CancellationToken cancellationToken)
    {
        try
        {
            // PostAsJsonAsync uses web defaults and writes camelCase names, unlike PutRequest's
            // default serializer options.
            var response = await HttpClient.PostAsJsonAsync("agent/v1/site-info", siteInfo, cancellationToken);
            // Only 200 and 204 count as success. A 401 is treated as the agent still awaiting
            // authorization on the server, and every other status yields false.
            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    Logger.LogInformation("Site info report confirmed by server.");
                    return true;
                case HttpStatusCode.NoContent:
                    Logger.LogDebug("No change returned from server.");
                    return true;
                case HttpStatusCode.Unauthorized:
                    Logger.LogWarning("Pending agent authorization on server");
                    return false;
                case HttpStatusCode.Forbidden:
                    Logger.LogWarning("Server returned forbidden");
                    return false;
                default:
                    Logger.LogError("Unexpected server response to site-info registration attempt: {statusCode}", response.StatusCode);
                    return false;
            }
        }
        catch (TaskCanceledException)
        {
            // Log a warning but allow the process to re-try the registration
            Logger.LogWarning("Timeout trying to report site-info to the server.");
            // TaskCanceledException comes both from the HttpClient timeout and from
            // cancellationToken being cancelled, so both cases return false instead of throwing.
            return false;
        }
        catch (Exception ex)
        {
            Logger.LogDebug(ex, "Exception occurred while reporting site info to server.");
            Logger.LogError("Failed to report site info to server. Error: {message}", ex.Message);
            // allow the exception to be caught outside, and the site info will be re-reported on the next cycle
            throw;
        }
    }

    /// <summary>
    /// Tell the server we are shutting down
    /// </summary>
    public async Task ReportShutDown()
    {
        // Takes no cancellation token, so the call can block for the full HttpClient timeout. The
        // response status is not checked, so any answer is logged as a successful report. The
        // machine name is sent as a JSON string body.
        try
        {
            await HttpClient.PostAsJsonAsync("agent/v1/shut-down", NetworkHelper.MachineName);
            Logger.LogInformation("Reported shutdown to server.");
        }
        catch (Exception ex)
        {
            Logger.LogDebug(ex, "Exception occurred while reporting shutdown to server.");
            Logger.LogError("Failed to report shutdown to server. Error: {message}", ex.Message);
            // Just log the error. There is nothing more we can do.
        }
    }

    /// <summary>
    /// Returns null when the body deserializes to JSON null, and quietly for an agent that is not
    /// (yet) authorised, as GetLatestMetadataJsonAsync does. Another non-success status, an
    /// exception or a cancellation is logged and then thrown to the caller, so callers can tell
    /// "server unreachable" apart from "empty result".
    /// </summary>
    private async Task<T> GetRequest<T>(string relativeUri, CancellationToken cancellationToken) where T : new()
    {
        // The new() constraint only limits T; for the reference types used here, default! is null.
        try
        {
            var response = await HttpClient.GetAsync(relativeUri, cancellationToken);
            // The timestamp is set as soon as any response arrives, before the status check, so a
            // 401, 403 or 500 still counts as connected.
            _lastConnectedTime = DateTime.Now;
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                return default!;
            }
            // Throws HttpRequestException for every other non-2xx status; the catch below logs it
            // and rethrows.
            response.EnsureSuccessStatusCode();
            var contentAsString = await response.Content.ReadAsStringAsync(cancellationToken);
            // The camelCase policy with case-sensitive matching means JSON property names must be
            // camelCase to bind. An empty body throws JsonException, while a literal "null"
            // returns null.
            return JsonSerializer.Deserialize<T>(contentAsString, new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            })!;
        }
        catch (Exception ex)
        {
            Logger.LogDebug(ex, "Exception occurred while getting request from server. RelativeUri: {relativeUri}", relativeUri);
            Logger.LogError("Failed to get request from server. RelativeUri: {relativeUri}. Error: {error}", relativeUri, ex.Message);
            // check too see if we have a refused connection - meaning the server is offline
            if (ex.InnerException is SocketException { SocketErrorCode: SocketError.ConnectionRefused })
            {
                // Other socket errors, such as a timeout or an unknown host, do not update this
                // time.
                _lastConnectionRefusedTime = DateTime.Now;
            }
            // A bare throw keeps the original stack trace for the public caller's catch.
            throw;
        }
    }

    private async Task<bool> PutRequest(string relativePath, object body, CancellationToken cancellationToken)
    {
        try
        {
            // Serializes with default options, so property names keep their declared casing, and
            // the object-typed body is written using its runtime type.
            var json = JsonSerializer.Serialize(body);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            var response = await HttpClient.PutAsync(relativePath, content, cancellationToken);
            // Any 2xx status counts as success, and the response body is never read. Other
            // statuses return false without logging here.
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            Logger.LogDebug(ex, "Exception occurred while putting request on server. RelativePath: {relativePath}", relativePath);
            Logger.LogError("Failed to put request on server. RelativePath: {relativePath}. Error: {error}", relativePath, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Returns an empty string both for 401/403 and for every failure, so callers cannot tell "not
    /// authorized" from "unreachable". Any exception from IntegrityHelper is also caught here.
    /// </summary>
    public async Task<string> GetLatestMetadataJsonAsync(CancellationToken cancellationToken)
    {
        try
        {
            var response = await HttpClient.GetAsync("agent/v1/metadata/latest", cancellationToken);

            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                Logger.LogInformation("Agent is not yet authorized. Skipping metadata update.");
                return string.Empty;
            }

            response.EnsureSuccessStatusCode();

            // ReadAsStream is synchronous. The using disposes the stream once the helper returns,
            // so the helper must finish reading before it returns.
            using var responseStream = response.Content.ReadAsStream(cancellationToken);
            return IntegrityHelper.ExtractAndValidateMetadata(responseStream, Logger);
        }
        catch (Exception ex)
        {
            Logger.LogDebug(ex, "Exception occurred while getting latest metadata JSON from server.");
            Logger.LogError("Failed to get latest metadata JSON from server. Error: {error}", ex.Message);
            return string.Empty; 
        }
    }

    /// <summary>
    /// correlationId is placed into the path as given. The body is sent with PostAsJsonAsync's
    /// camelCase web defaults, and any 2xx status returns true.
    /// </summary>
    public async Task<bool> ReportSystemRequirementsResultAsync(string correlationId, HostSystemRequirementsResult result, CancellationToken cancellationToken)
    {
        try
        {
            var response = await HttpClient.PostAsJsonAsync($"agent/v1/systemrequirements/{correlationId}", result, cancellationToken);
            if (response.IsSuccessStatusCode)
            {
                Logger.LogInformation("System requirements result reported for correlation {correlationId}.", correlationId);
                return true;
            }
            Logger.LogError("Failed to report system requirements result. CorrelationId: {correlationId}, StatusCode: {statusCode}", correlationId, response.StatusCode);
            return false;
        }
        catch (Exception ex)
        {
            Logger.LogDebug(ex, "Exception occurred while reporting system requirements result.");
            Logger.LogError("Failed to report system requirements result. CorrelationId: {correlationId}. Error: {error}", correlationId, ex.Message);
            return false;
        }
    }
}
