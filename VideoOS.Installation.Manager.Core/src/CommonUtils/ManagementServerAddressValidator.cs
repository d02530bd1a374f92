namespace VideoOS.Installation.Manager.Core.CommonUtils
{
    public static class ManagementServerAddressValidator
    {
        /// <summary>
        /// Accepts a management server address given as a host name ("server01",
        /// "server.example.com", optionally with a port) or as an absolute http/https URL.
        /// A bare host gets the http scheme. On failure <paramref name="validatedAddress"/> is null.
        /// </summary>
        public static bool ValidateAddress(string address, out Uri? validatedAddress)
        {
            validatedAddress = null;
            var text = address?.Trim();
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            if (!text.Contains("://", StringComparison.Ordinal))
            {
                text = Uri.UriSchemeHttp + "://" + text;
            }

            if (!Uri.TryCreate(text, UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                || uri.HostNameType == UriHostNameType.Unknown
                || string.IsNullOrEmpty(uri.Host))
            {
                return false;
            }

            validatedAddress = uri;
            return true;
        }
    }
}
