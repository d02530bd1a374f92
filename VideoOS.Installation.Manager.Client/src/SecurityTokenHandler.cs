/*
 * Adds a bearer token to outgoing HTTP requests and caches one token per request host in the
 * process-wide memory cache. SendAsync asks FetchToken for the host's token. FetchToken returns a
 * cached string or calls GetNewToken, which logs in with a Windows-authenticated POST, and caches
 * the result. If the server answers 401, the host's entry is dropped and the request is sent once
 * more with a fresh token. Logins use either the current Windows user or the given name and
 * password. ClearCache empties the whole default cache, including entries not written by this
 * handler.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using VideoOS.Installation.Manager.Core.Common;
using VideoOS.Installation.Manager.Core.CommonUtils;
using System.Runtime.Caching;
using System.Net.Http.Headers;
using System.Security;
using System.Linq;

namespace VideoOS.Installation.Manager.Client
{
    internal class SecurityTokenHandler : DelegatingHandler
    {
        /// <summary>
        /// Assumed token lifetime. Entries are cached for this minus 300 seconds.
        /// </summary>
        private const int SECURITY_TOKEN_EXPIRATION_TIME = 3600;  // in seconds
        /// <summary>
        /// Keyed by host name. Because this is MemoryCache.Default, every handler in the process
        /// that asks for the same host shares one token.
        /// </summary>
        private readonly ObjectCache _cache;
        private readonly Uri _loginUri;
        public SecurityTokenHandler(Uri loginUrl, 
                                    ILogger logger,
                                    LoginType loginType, 
                                    string username, 
                                    SecureString password)
        {
            _cache = MemoryCache.Default;
            _loginUri = loginUrl;
            _username = username;
            _password = password;
            _loginType = loginType;
            _logger = logger;
        }

        protected async override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Uri requestUri = request.RequestUri ?? throw new ArgumentException("No request URI to get token for!");
            // Uses the host only, so requests to different ports or paths on that host use the
            // same cached token.
            string hostTokenKey = requestUri.Host;

            //get a token for the host, cached or new
            var token = await FetchToken(hostTokenKey);
            // If no token can be obtained, the request is still sent, without an Authorization
            // header.
            if (token != null)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }

            //send request
            var response = await base.SendAsync(request, cancellationToken);

            //check if not authorized, clear cache for that server and retry request
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // Retries at most once. If no new token comes back, the original 401 response is
                // returned unchanged.
                _cache.Remove(hostTokenKey);
                token = await FetchToken(hostTokenKey);
                if(token != null)
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    response.Dispose();
                    response = await base.SendAsync(request, cancellationToken);
                }
            }
            return response;
        }

        /// <summary>
        /// POSTs an empty body to the login address through a new handler and client, and treats
        /// the whole response body as the token. A non-success status or an exception yields null,
        /// and exceptions are logged with their message only.
        /// </summary>
        private async Task<string?> GetNewToken()
        {
            using var handler = new HttpClientHandler();
            if (_loginType == LoginType.CurrentUser)
            {
                handler.UseDefaultCredentials = true;
            }
            else
            {
                // Credentials are offered only for Negotiate and NTLM on the login address.
                var credential = new NetworkCredential(_username, _password);
                // Credentials are offered only for Negotiate and NTLM, and only on the login
                // address.
                handler.Credentials = new CredentialCache { { _loginUri, "Negotiate", credential }, { _loginUri, "NTLM", credential } };
            }

            handler.ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) =>
            {
                return CustomHttpClient.CustomCertificateValidation(message, certificate, chain, errors, _logger);
            };
            using var client = new HttpClient(handler);
            try
            {
                using var response = await client.PostAsync(_loginUri, null);

                if (response != null && response.IsSuccessStatusCode)
                {
           
                    return await response.Content.ReadAsStringAsync();
                }

            }catch(Exception e)
            {
                _logger.LogError("Failed to get security token from server. {exception}", e.Message);
                return null;
            }

            return null;
        }

        /// <summary>
        /// A cache entry that exists but is not a string falls through to a new login, which
        /// overwrites it.
        /// </summary>
        private async Task<string?> FetchToken(string tokenKey)
        {
            if (_cache.Contains(tokenKey))
            {
                var token = _cache.Get(tokenKey) as string;
                if (token != null)
                {
                    return token;
                }
                
            }

            //try to get new token
            var newToken = await GetNewToken();
            if (newToken != null)
            {
                // Absolute expiry 3600 - 300 = 3300 seconds from now. Failed logins cache nothing,
                // so the next request tries again.
                _cache.Set(tokenKey, newToken, DateTimeOffset.UtcNow.AddSeconds(SECURITY_TOKEN_EXPIRATION_TIME - 300)); //ask for new token a bit before it expires
            }
            return newToken;
        }

        public void ClearCache()
        {
            // Copies the entries into a list first, so removal runs over a fixed set of keys.
            var oldValues = _cache.ToList();
            oldValues.ForEach((a) =>
            {
                _cache.Remove(a.Key);
            });
        }

        private readonly string _username;
        private readonly SecureString _password;
        private readonly LoginType _loginType;
        private readonly ILogger _logger;
    }
}
