using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Core.Common;
using VideoOS.Installation.Manager.Core.Common.BulkActions;
using VideoOS.Installation.Manager.Core.CommonUtils;
using VideoOS.Installation.Manager.Core.LocalServiceClient;
using VideoOS.Installation.Manager.Core.ProductDetails;

namespace VideoOS.Installation.Manager.Client
{
    /// <summary>
    /// Client of the local service's REST API for one login session. Every request goes through
    /// <see cref="SecurityTokenHandler"/> (bearer token from /login/token) and the server certificate
    /// is checked by <see cref="CustomHttpClient.CustomCertificateValidation"/>.
    /// Calls answering a tuple report success in Item2 and keep the service's error text in
    /// <see cref="LastError"/>; the list getters let a failed connection surface as
    /// <see cref="HttpRequestException"/>.
    /// </summary>
    public class LocalServiceClient
    {
        private static readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web)
        {
            Converters = { new JsonStringEnumConverter() }
        };

        private readonly ILogger _logger;
        private readonly SecurityTokenHandler _tokenHandler;
        private HttpClient? _httpClient;

        public LocalServiceClient(ConnectionDetails connectionDetails, ILogger logger, LoginType loginType, string user, SecureString password)
            : this(connectionDetails, logger, loginType, user, password, null)
        {
        }

        /// <summary>
        /// innerHandler replaces the certificate-checking HTTP handler under the token handler.
        /// </summary>
        internal LocalServiceClient(ConnectionDetails connectionDetails, ILogger logger, LoginType loginType, string user, SecureString password,
                                    HttpMessageHandler? innerHandler)
        {
            _logger = logger;
            Scheme = connectionDetails.Scheme;
            HostIpAddress = connectionDetails.Host;
            Port = connectionDetails.Port;

            var baseUri = new UriBuilder(Scheme, HostIpAddress, Port).Uri;
            _tokenHandler = new SecurityTokenHandler(new Uri(baseUri, "login/token"), logger, loginType, user, password)
            {
                InnerHandler = innerHandler ?? new HttpClientHandler
                {
                    ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) =>
                        CustomHttpClient.CustomCertificateValidation(message, certificate, chain, errors, _logger)
                }
            };
            _httpClient = new HttpClient(_tokenHandler) { BaseAddress = baseUri };
            IsConnected = connectionDetails.Connected;
        }

        public bool IsConnected { get; private set; }

        /// <summary>
        /// The error text of the last failed call (the service's answer or the exception message).
        /// </summary>
        public string LastError { get; private set; } = string.Empty;

        public bool IsLocalhost => NetworkHelper.IsLocalhost(HostIpAddress);

        public string Scheme { get; }

        public string HostIpAddress { get; }

        public int Port { get; }

        /// <summary>
        /// Ends the session: cached tokens are dropped and no further calls are sent.
        /// </summary>
        public void Disconnect()
        {
            _tokenHandler.ClearCache();
            _httpClient?.Dispose();
            _httpClient = null;
            IsConnected = false;
        }

        #region Sites

        public async Task<List<SiteInfoDTO>> GetSitesInfo() =>
            (await Send<List<SiteInfoDTO>>(HttpMethod.Get, "Sites").ConfigureAwait(false)).Item1 ?? new List<SiteInfoDTO>();

        public async Task<bool> RequestSiteInfoAll() =>
            (await Send<object>(HttpMethod.Get, "Sites/requestsiteinfoall").ConfigureAwait(false)).Item2;

        /// <summary>
        /// Item1 is the service's JSON list of per-site result texts.
        /// </summary>
        public Task<Tuple<string?, bool>> AuthorizeSites(Guid[] siteIds) =>
            TrySend<string>(HttpMethod.Post, "Sites/authorizesites", siteIds);

        public Task<Tuple<DeleteResult?, bool>> DeleteHosts(Guid[] siteIds) =>
            TrySend<DeleteResult>(HttpMethod.Delete, "Sites/delete", siteIds);

        public async Task<List<HostSystemRequirementsResult>> CheckSystemRequirementsAsync(string componentName, string version, List<string> hostNames)
        {
            var result = await Send<List<HostSystemRequirementsResult>>(HttpMethod.Post, "Sites/systemrequirements/validate",
                new { ComponentName = componentName, Version = version, HostNames = hostNames }).ConfigureAwait(false);
            return result.Item2 ? result.Item1 ?? new List<HostSystemRequirementsResult>() : throw new HttpRequestException(LastError);
        }

        #endregion

        #region Products and packages

        public async Task<List<ProductInfoDTO>> GetProductsInfo() =>
            (await Send<List<ProductInfoDTO>>(HttpMethod.Get, "Products").ConfigureAwait(false)).Item1 ?? new List<ProductInfoDTO>();

        public async Task<List<PackagePropertiesDTO>> GetLatestPackages() =>
            (await Send<List<PackagePropertiesDTO>>(HttpMethod.Get, "Packages/latest").ConfigureAwait(false)).Item1 ?? new List<PackagePropertiesDTO>();

        public async Task<bool> RefreshUpdates() =>
            (await Send<object>(HttpMethod.Get, "Packages/refreshupdates").ConfigureAwait(false)).Item2;

        /// <summary>
        /// The license text (RTF) of a component version, or null when the service has none.
        /// </summary>
        public async Task<string?> GetEulaContentAsync(string componentName, Version version) =>
            (await TrySend<string>(HttpMethod.Post, "Packages/eula",
                new Dictionary<string, string> { ["component"] = componentName, ["version"] = version.ToString() }).ConfigureAwait(false)).Item1;

        /// <summary>
        /// Downloads a wizard plugin file (assembly or integrity manifest); throws when the service
        /// does not serve it.
        /// </summary>
        public async Task<Stream> DownloadPluginFileAsync(string pluginId, string fileName, string? version = null, CancellationToken cancellationToken = default)
        {
            var path = $"Packages/plugin/{Uri.EscapeDataString(pluginId)}/{Uri.EscapeDataString(fileName)}";
            if (!string.IsNullOrWhiteSpace(version))
            {
                path += "?version=" + Uri.EscapeDataString(version);
            }

            using var response = await Client.GetAsync(path, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                LastError = await ReadError(response, cancellationToken).ConfigureAwait(false);
                throw new HttpRequestException($"Plugin file '{fileName}' of '{pluginId}' not available: {LastError}", null, response.StatusCode);
            }

            var stream = new MemoryStream();
            await response.Content.CopyToAsync(stream, cancellationToken).ConfigureAwait(false);
            stream.Position = 0;
            return stream;
        }

        #endregion

        #region Tasks

        public Task<Tuple<BulkInstallResponse?, bool>> CreateNewTaskInstallBulk(List<BulkInstallRequest> requests) =>
            TrySend<BulkInstallResponse>(HttpMethod.Post, "Tasks/newinstalltasks", requests);

        /// <summary>
        /// Each request holds the "hostname" and "component" keys.
        /// </summary>
        public Task<Tuple<BulkUninstallResponse?, bool>> CreateNewTaskUninstallBulk(List<Dictionary<string, string>> requests) =>
            TrySend<BulkUninstallResponse>(HttpMethod.Post, "Tasks/newuninstalltasks", requests);

        /// <summary>
        /// Downloads an online package on the server for the given hosts; Item1 is the download task id.
        /// </summary>
        public Task<Tuple<string?, bool>> CreateNewTaskDownloadWithStatusUpdates(string packageFileName, List<string> hostNames) =>
            TrySend<string>(HttpMethod.Post, "Tasks/newdownloadtaskstatusupdate",
                new Dictionary<string, List<string>> { ["packagename"] = [packageFileName], ["hostnames"] = hostNames });

        /// <summary>
        /// Item1 holds the ids of the reboot tasks created.
        /// </summary>
        public Task<Tuple<List<string>?, bool>> RestartHosts(Guid[] siteIds) =>
            TrySend<List<string>>(HttpMethod.Post, "Tasks/restarthosts", siteIds);

        #endregion

        #region Options

        public async Task<ServerOptions> GetServerOptions() =>
            (await Send<ServerOptions>(HttpMethod.Get, "Options").ConfigureAwait(false)).Item1 ?? new ServerOptions();

        /// <summary>
        /// Keys are ServerOptions property names; true when the service applied them.
        /// </summary>
        public async Task<bool> SetServerOptions(Dictionary<string, string> serverOptions) =>
            (await TrySend<object>(HttpMethod.Put, "Options", serverOptions).ConfigureAwait(false)).Item2;

        #endregion

        private HttpClient Client => _httpClient ?? throw new InvalidOperationException("The client is disconnected from the local service.");

        /// <summary>
        /// Like <see cref="Send{T}"/>, but a failed connection is also reported as a failure.
        /// </summary>
        private async Task<Tuple<T?, bool>> TrySend<T>(HttpMethod method, string path, object? body = null)
        {
            try
            {
                return await Send<T>(method, path, body).ConfigureAwait(false);
            }
            catch (HttpRequestException ex)
            {
                LastError = ex.Message;
                _logger.LogError("{method} {path} failed: {error}", method, path, ex.Message);
                return Tuple.Create(default(T), false);
            }
        }

        /// <summary>
        /// Sends the request with a JSON body and reads the answer: text for string, JSON otherwise.
        /// An error status gives false, with the body kept in LastError (and read as T when it is one).
        /// </summary>
        private async Task<Tuple<T?, bool>> Send<T>(HttpMethod method, string path, object? body = null)
        {
            using var request = new HttpRequestMessage(method, path);
            if (body != null)
            {
                request.Content = JsonContent.Create(body, body.GetType(), options: _jsonOptions);
            }

            using var response = await Client.SendAsync(request).ConfigureAwait(false);
            var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var success = response.IsSuccessStatusCode;
            if (!success)
            {
                LastError = string.IsNullOrWhiteSpace(content) ? $"{(int)response.StatusCode} {response.ReasonPhrase}" : content;
                _logger.LogError("{method} {path} answered {status}: {error}", method, path, (int)response.StatusCode, LastError);
            }

            if (typeof(T) == typeof(string))
            {
                return Tuple.Create(success ? (T)(object)content : default, success);
            }

            if (typeof(T) == typeof(object) || string.IsNullOrWhiteSpace(content))
            {
                return Tuple.Create(default(T), success);
            }

            try
            {
                return Tuple.Create(JsonSerializer.Deserialize<T>(content, _jsonOptions), success);
            }
            catch (JsonException) when (!success)
            {
                return Tuple.Create(default(T), false);
            }
        }

        private static async Task<string> ReadError(HttpResponseMessage response, CancellationToken cancellationToken)
        {
            var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            return string.IsNullOrWhiteSpace(content) ? $"{(int)response.StatusCode} {response.ReasonPhrase}" : content;
        }
    }
}
