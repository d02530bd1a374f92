using System.Diagnostics;
using System.IO;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using VideoOS.Installation.Manager.Core.CommonUtils;
using VideoOS.Installation.Manager.Core.Oem;

namespace VideoOS.Installation.Manager.Core;

/// <summary>
/// Helper class for signed wrapper packages
/// </summary>
public class Package
{
    #region Constants

    public const string INTEGRITY_DATA_FILE_EXTENSION = ".integrity.xml";

    #endregion

    /// <summary>
    /// Get package properties directly from a package file
    /// </summary>
    /// <param name="filePath">Path to package file</param>
    /// <param name="logger"></param>
    /// <param name="componentType"></param>
    /// <param name="version"></param>
    /// <returns></returns>
    public static async Task<PackagePropertiesDTO?> GetProperties(string filePath, ILogger logger, ProductComponentType? componentType = null, Version? version = null)
    {
        try
        {
            // Packages whose embedded signature fails verification are rejected outright, before
            // any hashing or version parsing, and the failing status is only logged.
            if (!FileSignatureHelper.VerifyEmbeddedSignature(filePath, out var status))
            {
                logger.LogError("Signature verification status: {status}", status);

                return null;
            }

            // Certificate verification on the .NET certificate does not appear to be fully usable at the moment
            var signerCertificate = new X509Certificate2(filePath);
            var signer = GetDistinguishedNameComponent(signerCertificate.Subject, "CN");
            var expires = signerCertificate.NotAfter;

            // A failed chain check on the signer certificate is logged as a warning but does not
            // reject the package; only the embedded signature check above is a hard gate.
            if (!signerCertificate.Verify())
            {
                logger.LogWarning("Package certificate verification failed. File: '{file}', Subject: '{subject}', Signer: '{signer}', Expires: '{expires}'", filePath, signerCertificate.Subject, signer, expires);
            }

            // Caller-supplied type and version take priority; the file's version resource is read
            // only to fill whichever of the two is missing.
            if (componentType is null || version is null)
            {
                GetVersionAndType(FileVersionInfo.GetVersionInfo(filePath), out var outputType, out var outputVersion, logger);

                componentType ??= outputType;
                version ??= outputVersion;
            }

            // The integrity file must sit beside the package with ".integrity.xml" appended to the
            // full file name; if it is missing, ReadAllText throws and the method returns null.
            var integrityFileName = filePath + INTEGRITY_DATA_FILE_EXTENSION;

            using var sha256Hash = SHA256.Create();

            await using var stream = File.OpenRead(filePath);

            // The hash covers the whole package file and is stored as uppercase hex with no
            // separators, 64 characters for SHA-256.
            var bytes = await sha256Hash.ComputeHashAsync(stream);
            
            return new PackagePropertiesDTO
            {
                FileName = Path.GetFileName(filePath),
                HasDigitalSignature = true,
                Hash = BitConverter.ToString(bytes).Replace("-", ""),
                IntegrityData = File.ReadAllText(integrityFileName),
                IsPackageSignatureValid = true,
                Signer = signer,
                SignatureExpires = expires,
                Location = PackageLocation.Local,
                ComponentType = componentType.Value,
                Version = version
            };
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to get package properties for file with path: {file}", filePath);

            return  null;
        }
    }

    /// <summary>
    /// Gets version and type of product which component belongs to.
    /// Should only be used with wrapper packages
    /// </summary>
    /// <param name="info"></param>
    /// <param name="componentType"></param>
    /// <param name="version"></param>
    /// <param name="logger"></param>
    /// <exception cref="ArgumentNullException">If info is null</exception>
    /// <exception cref="ArgumentException">If FileDescription is null or empty</exception>
    private static void GetVersionAndType(FileVersionInfo info, out ProductComponentType componentType, out Version? version, ILogger logger)
    {
        // validate input
        ArgumentNullException.ThrowIfNull(info);
        // Hotfix and installer detection both key off FileDescription, so an empty description
        // throws, and GetProperties turns that into a null result.
        ArgumentException.ThrowIfNullOrEmpty(info.FileDescription);

        version = null;
        componentType = ProductComponentType.NotSpecified;

        // check for hotfix
        #region Hotfix
        if (info.FileDescription.Contains("Hotfix"))
        {
            var regex = new Regex(@"\b\d+\.\d+\.\d+\.\d+\b(?=\.\w*|$)");
            // Cuts the description at the version and keeps the last dotted segment before it, for
            // example "Org.Hotfix.RS.1.2.3.4" gives "RS". If no version matches, the search string
            // is just "." and the cut happens at the first dot instead.
            var fileDescription = info.FileDescription.Remove(info.FileDescription.IndexOf("." + regex.Match(info.FileDescription).Value, StringComparison.Ordinal)).Split(".").Last();

            // get version number
            var productVersion = info.ProductVersion;

            // parse into System.Version
            if (!string.IsNullOrEmpty(productVersion) && !string.IsNullOrEmpty(fileDescription))
            {
                // The version comes from ProductVersion rather than from the description; new
                // Version throws on a malformed string.
                version = new Version(productVersion);

                // install components based on package provider filename
                componentType = fileDescription switch
                {
                    "MS" => ProductComponentType.ManagementServer,
                    "ES" => ProductComponentType.EventServer,
                    "MC" => ProductComponentType.ManagementClient,
                    "RS" => ProductComponentType.RecordingServer,
                    "MoS" => ProductComponentType.MobileServer,
                    "SC" or "SCX64" => ProductComponentType.SmartClientX64,
                    _ => ProductComponentType.NotSpecified // includes X86 smartclient
                };

                return;
            }
        }
        #endregion

        // check for pack and wrapper packages
        else if (info.FileDescription.StartsWith("VideoOS Installer"))
        {
            // get version from driver pack
            if (info.FileName.Contains("VMSDriverInstaller"))
            {
                // Expects two major digits, one minor digit, one build letter and up to six
                // revision digits, for example "VMSDriverInstaller231a100".
                var pattern = @"^.*VMSDriverInstaller(?<major>[0-9]{2})(?<minor>[0-9]{1})(?<build>[a-z]{1})(?<revision>[0-9]{1,6})"; // major version has two characters (version 22+)
                var regex = new Regex(pattern);
                var match = regex.Match(Path.GetFileName(info.FileName));

                // all groups have to succeed
                if (match.Success)
                {
                    // A lowercase letter modulo 32 gives its alphabet position, so 'a' becomes 1
                    // and 'c' becomes 3.
                    var buildStr = (match.Groups["build"].ToString()[0] % 32).ToString(); // driver compile time is playing catch up to VMS and uses a letter instead of a number

                    // combine groups to a version (".", then number)
                    Version.TryParse($"{match.Groups["major"]}.{match.Groups["minor"]}.{match.Groups["revision"]}.{buildStr}", out version);
                }

                // Any file named as a driver installer is a DevicePack even when its version could
                // not be parsed.
                componentType = ProductComponentType.DevicePack;

                return;
            }

            if (!string.IsNullOrEmpty(info.ProductVersion) && !string.IsNullOrEmpty(info.FileDescription))
            {
                version = new Version(info.ProductVersion);
                componentType = ProductComponentType.VideoOSInstaller;

                return;
            }
        }
        else
        {
            // Only descriptions that are neither hotfix nor installer are logged; a hotfix or
            // installer that falls through returns NotSpecified without logging.
            logger.LogWarning("Unable to determine component type and version for file: '{file}'.", info.FileName);
        }
    }

    /// <summary>
    /// Gets the embedded component version for server upgrade packages by parsing the package filename.
    /// </summary>
    /// <param name="packageName">The filename string to parse</param>
    /// <returns>true if filename matches known formats and a version was found, false otherwise</returns>
    public static bool ParseVersionFromName(string packageName, out Version? version)
    {
        version = null;

        // new 4-int version numbers from runsetup ( orgname.component.version).exe
        var regex = new Regex($@"^{OemManager.CompanyName}\.Hotfix\.\d{{12}}\.\w{{2,6}}\.(?<version>\d{{1,3}}\.\d{{1,6}}\.\d{{1,6}}\.\d{{1,6}}(?:\.\d{{1,6}})?).exe", RegexOptions.IgnoreCase);
        var match = regex.Match(packageName);

        if (match is not null && match.Success && match.Groups.ContainsKey("version"))
        {
            var hotfixVersion = match.Groups["version"].ToString();
            var components = hotfixVersion.Split(".");

            // standardized version format 
            if (components.Length <= 4)
            {
                Version.TryParse(hotfixVersion, out version);
            }
            // duplicate syntax format
            else if (components.Length == 5)
            {
                // A five-part version is folded into four by joining parts 1 and 3 into the minor
                // number, for example 1.2.3.4.5 becomes 1.24.3.5.
                version = new Version(int.Parse(components[0]), int.Parse($"{components[1]}{components[3]}"), int.Parse(components[2]), int.Parse(components[4]));
            }
        }

        //version number from device pack
        var pattern = @"^.*VMSDriverInstaller(?<major>[0-9]{2,3})(?<minor>[0-9]{1})(?<build>[a-z]{1})(?<revision>[0-9]{1,6})";
        var devicePackRegex = new Regex(pattern);
        var devicePackMatch = devicePackRegex.Match(packageName);

        if (devicePackMatch.Success)
        {
            // get build number from letter
            var build = (1 + (devicePackMatch.Groups["build"].ToString()[0] - 'a')).ToString();

            Version.TryParse($"{devicePackMatch.Groups["major"]}.{devicePackMatch.Groups["minor"]}.{devicePackMatch.Groups["revision"]}.{build}", out version);
        }

        // axis optimizer
        if (packageName.Contains("AxisOptimizer"))
        {
            var versionString = Path.GetFileNameWithoutExtension(packageName).Replace("AxisOptimizer_", string.Empty);
            
            // Any name containing "AxisOptimizer" overrides earlier results. The rest of the file
            // name must be a valid version, or no version is returned.
            Version.TryParse(versionString, out version);
        }

        return version != null;
    }
    

    private static string GetDistinguishedNameComponent(string distinguishedName, string component)
    {
        if (string.IsNullOrEmpty(distinguishedName))
        {
            return string.Empty;
        }

        // Only the first matching component is used. A comma inside a quoted value would split the
        // DN wrongly, and a space after a comma means "CN=" is not matched.
        var value = distinguishedName.Split(',').Where(s => s.StartsWith(component + "=")).FirstOrDefault();
        if (value != null)
        {
            var start = component.Length + 1;
            var len = value.Length - start;

            return value.Substring(start, len);
        }

        return string.Empty;
    }
}
