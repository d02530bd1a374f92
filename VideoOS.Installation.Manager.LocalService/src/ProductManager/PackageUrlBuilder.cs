/*
 * Builds download URLs for product packages and their release notes. Each URL joins the configured
 * online packages base URL, a fixed "files" segment, the product's blob folder and a file name.
 * The base URL is read from the options monitor on each call, so a configuration change applies to
 * the next URL built.
 */
using Microsoft.Extensions.Options;

using VideoOS.Installation.Manager.Core;
using VideoOS.Installation.Manager.Core.ProductDetails;

namespace VideoOS.Installation.Manager.LocalService.ProductManager
{
    public sealed class PackageUrlBuilder : IPackageUrlBuilder
    {
        private readonly IOptionsMonitor<ServerOptions> _serverOptions;

        public PackageUrlBuilder(IOptionsMonitor<ServerOptions> serverOptions)
        {
            _serverOptions = serverOptions;
        }

        public string BuildOnlinePackageUrl(ProductMetadata product)
        {
            return BuildBlobItemUrl(_serverOptions.CurrentValue.PackagesOnlineUrl, product.BlobFolderPath, product.FileName);
        }

        public string BuildReleaseNotesUrl(ProductMetadata product)
        {
            return BuildBlobItemUrl(_serverOptions.CurrentValue.PackagesOnlineUrl, product.BlobFolderPath, product.ReleaseNotesFileName);
        }

        /// <summary>
        /// Returns null when the folder, file name or base is null or empty. Trailing slashes on
        /// the base and the folder are trimmed so the join adds exactly one. For example, base
        /// "host/root/", folder "pkgs/a/" and file "x.msi" give "host/root/files/pkgs/a/x.msi".
        /// Leading slashes on the folder are not trimmed.
        /// </summary>
        internal static string BuildBlobItemUrl(string urlBase, string blobFolderPath, string fileName)
        {
            if (string.IsNullOrEmpty(blobFolderPath) || string.IsNullOrEmpty(fileName))
            {
                return null;
            }

            if (string.IsNullOrEmpty(urlBase))
            {
                return null;
            }

            string trimmedBase = urlBase.TrimEnd('/');
            string normalizedFolder = blobFolderPath.TrimEnd('/');

            return $"{trimmedBase}/files/{normalizedFolder}/{fileName}";
        }
    }
}
