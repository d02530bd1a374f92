/*
 * Record of a file name, destination path and publication order, defaulting to zero.
 */
namespace VideoOS.Installation.Manager.Core.CommonUtils
{
    public sealed record ArtifactAcquisitionItem(string FileName, string DestinationPath, int PublicationOrder = 0);
}
