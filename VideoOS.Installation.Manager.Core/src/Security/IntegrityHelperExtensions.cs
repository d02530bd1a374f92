/*
 * Checks a file on disk against the signed integrity XML carried in a package's IntegrityData.
 */
using Microsoft.Extensions.Logging;

namespace VideoOS.Installation.Manager.Core.Security;

public static class IntegrityHelperExtensions
{
    public static bool CheckFileIntegrity(this PackagePropertiesDTO package, string filePath, ILogger logger = null)
    {
        // Failures inside the check return false, but a null package throws here when
        // IntegrityData is read.
        return IntegrityHelper.CheckFileIntegrity(filePath, package.IntegrityData, logger);
    }
}
