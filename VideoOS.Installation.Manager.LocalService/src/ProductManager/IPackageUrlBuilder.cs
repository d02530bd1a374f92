/*
 * Contract for building the online package URL and release notes URL from product metadata.
 */
using VideoOS.Installation.Manager.Core.ProductDetails;

namespace VideoOS.Installation.Manager.LocalService.ProductManager;

public interface IPackageUrlBuilder
{
    string BuildOnlinePackageUrl(ProductMetadata product);

    string BuildReleaseNotesUrl(ProductMetadata product);
}
