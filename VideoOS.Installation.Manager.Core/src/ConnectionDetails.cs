/*
 * Holds the host, port, scheme and outcome of one connection attempt; Connected is derived from
 * the stored status code, so it is true only when that code is 200 OK and false when it is null or
 * any other value.
 */
using System.Net;


namespace VideoOS.Installation.Manager.Core
{
    public record ConnectionDetails
    {
        public string Host { get; init; }
        public int Port { get; init; }
        public string Scheme { get; internal set; }
        public bool Connected => HttpStatusCode.GetValueOrDefault() == System.Net.HttpStatusCode.OK;
        public string? ConnectionError { get; set; }
        public HttpStatusCode? HttpStatusCode { get; set; }

        public ConnectionDetails(string host, int port, HttpStatusCode statusCode = System.Net.HttpStatusCode.OK, string? error = null, string scheme = "http")
        {
            Host = host;
            Port = port;
            Scheme = scheme;
            // A null error is stored as an empty string, so ConnectionError is never null after
            // construction.
            ConnectionError = string.IsNullOrEmpty(error) ? string.Empty : error;
            HttpStatusCode = statusCode;
        }
    }
}
