/*
 * Holds an optional RegexFile setting, null when not given.
 */
namespace VideoOS.Installation.Manager.Core.ProductDetails;

public class VersionMetadata
{
    public RegexFileMetadata? RegexFile { get; set; }
}
