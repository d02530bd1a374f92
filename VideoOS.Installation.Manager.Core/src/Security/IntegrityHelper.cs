using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Microsoft.Extensions.Logging;

namespace VideoOS.Installation.Manager.Core.Security;

/// <summary>
/// Simple helper class to generate/check file integrity using an XML integrity file.
/// </summary>
public static class IntegrityHelper
{
    /// <summary>
    /// The public keys for verifying integrity metadata, keyed by metadata version.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> _publicKeys = new Dictionary<string, string> {
        { "1.0", "MIICCgKCAgEAwdntha3pkf6wZhHceg93WspMD4gUQ6xVSFU81vt2T1c4FbvGS71CNsyLcuX+lmdVkf/P8DFPUmJZOKG4Mu61tNPJcZLC/Xl4A7hcYQ/UpUiBfkzMleYIYNAVK78m3Gt49M/wRyj1qMRjQc4M30eARjDmQ8DrSBb/bcXpUBfqF3JCvQdVd59z43Ji+dtHIXzH0OufPhVuYDx0uVjRsrQ2Sbr5rqHA72oBGFKBrqadEx5aOxK+r+dDGOpNxvNzczXG3U9VdWuFgIeDngHWm+7whEDK7idK5Quz2S4Kg5MkxLIP4J144Apa0OYkyen37Er2DIjLj3X3enYI/grgls3CJ7WrewZ4LPO5YAGKafe3dJJIkLjeXIdp4jjBzUCUZVbblt/044iyYXUPIiwjyqNBaKmcQdF4BaKHe+yj98R9FdFSzMG0QoL7Qbx2zjIQdq+iYOHBzsWl3qqnLLvhgkcli52mDl3Gwon+El6VT/rh/HjpOUlkl+u19kdVnGwsRCBaAOdpieOP5pbFyXkFd/X8apmQqvWxgWQy0Nhv5gd1O9ZcvIUICVqr5xKNciqeEDW0iiRUTVLP55zVzK/aKGwF/CxO03sBLqyYdMZ3GkD2IyvhTlqdlOrZK/w0KEn3T91hkewZjfVE/vv+p81vRmKbQMIhWWNAXHalyGaFEfNxwhkCAwEAAQ==" }
    };

    /// <summary>
    /// Return the default integrity file path for a given file.
    /// </summary>
    /// <param name="filePath">The path to the main file.</param>
    /// <returns>The integrity file path.</returns>
    static public string GetIntegrityFilePath(string filePath)
    {
        return filePath + Package.INTEGRITY_DATA_FILE_EXTENSION;
    }


    /// <summary>
    /// Simple test that a file exists with the integrity file and validates the file with the integrity data.
    /// </summary>
    /// <param name="filePath">The main file path to check.</param>
    /// <param name="integrityFilePath">The integrity file path. Typically this is the same file path with ".integrity.xml" appended.</param>
    /// <returns>True if the file and integrity file are present and the file can be validated; otherwise false.</returns>
    static public bool ValidateIntegrityFromFiles(string filePath, string integrityFilePath, ILogger logger = null)
    {
        try
        {
            string integrityData = File.ReadAllText(integrityFilePath);
            return CheckFileIntegrity(filePath, integrityData, logger);
        }
        catch (Exception ex)
        {
            logger?.LogError(ex, "File integrity validation failed for file: {filePath} with integrity file: {integrityFilePath}", filePath, integrityFilePath);
            return false;
        }
    }

    /// <summary>
    /// Validate an already-loaded file plus its separate integrity metadata.
    /// Intended for processed packages such as authenticode-unwrapped zip bytes,
    /// where the payload bytes differ from the outer uploaded file bytes.
    /// </summary>
    public static bool ValidateIntegrityBytesFromSidecar(byte[] fileBytes, string fileName, string integrityFilePath, ILogger logger = null)
    {
        try
        {
            string integrityData = File.ReadAllText(integrityFilePath);
            return CheckBytesIntegrity(fileBytes, fileName, integrityData, logger);
        }
        catch (Exception ex)
        {
            logger?.LogError(ex, "File integrity validation failed for '{fileName}' with integrity file: {integrityFilePath}", fileName, integrityFilePath);
            return false;
        }
    }

    /// <summary>
    /// Checks the integrity of a file based on the integrity data.
    /// </summary>
    /// <param name="filePath">The path of the file to check.</param>
    /// <param name="integrityData">The integrity data associated with the file.</param>
    /// <param name="logger">The logger</param>
    /// <returns>True if the file integrity check passes, false otherwise.</returns>
    static public bool CheckFileIntegrity(string filePath, string integrityData, ILogger logger = null)
    {
        try
        {
            // Whitespace is dropped on load so the re-indented output depends only on the nodes,
            // not on how the file was laid out.
            XmlDocument xmlDoc = new XmlDocument { PreserveWhitespace = false };

            // Load XML from string instead of file
            using (var stringReader = new MemoryStream(Encoding.UTF8.GetBytes(integrityData)))
            {
                xmlDoc.Load(stringReader);
            }

            // This runs before the signature check, so an unsupported extension or a version that
            // cannot be parsed throws and ends in false.
            if (!ValidateFileVersionCompatibility(filePath, xmlDoc, logger))
                return false;

            // Validate metadata integrity with digital signature
            if (!ValidateMetadataSignature(xmlDoc, logger))
                return false;

            // Validate file name
            if (!ValidateFileNameWithMetadata(filePath, xmlDoc, logger))
                return false;

            // Validate file hash
            if (!ValidateFileHashWithMetadata(filePath, xmlDoc, logger))
                return false;

            logger?.LogInformation("File integrity check passed: [{filePath}] All validations successful.", filePath);
            return true;
        }
        catch (Exception ex)
        {
            logger?.LogError(ex, "File integrity check failed.");
            return false;
        }
    }

    /// <summary>
    /// Same checks as CheckFileIntegrity, but on bytes already in memory, and with no
    /// version-compatibility step, so any extension is accepted.
    /// </summary>
    public static bool CheckBytesIntegrity(byte[] fileBytes, string fileName, string integrityData, ILogger logger = null)
    {
        try
        {
            XmlDocument xmlDoc = new XmlDocument { PreserveWhitespace = false };

            using (var stringReader = new MemoryStream(Encoding.UTF8.GetBytes(integrityData)))
            {
                xmlDoc.Load(stringReader);

                if (!ValidateMetadataSignature(xmlDoc, logger))
                    return false;

                if (!ValidateFileNameWithMetadata(fileName, xmlDoc, logger))
                    return false;

                if (!ValidateBytesHashWithMetadata(fileBytes, fileName, xmlDoc, logger))
                    return false;

                logger?.LogInformation("File integrity check passed: [{fileName}] All validations successful.", fileName);
                return true;
            }
        }
        catch (Exception ex)
        {
            logger?.LogError(ex, "File integrity check failed.");
            return false;
        }
    }

    /// <summary>
    /// Verifies the metadata file signature with the public key matching the metadata version.
    /// </summary>
    /// <param name="xmlDoc"></param>
    /// <param name="logger"></param>
    /// <returns>True if the signature is valid.</returns>
    /// <exception cref="ArgumentException"></exception>
    /// <exception cref="CryptographicException"></exception>
    static private bool ValidateMetadataSignature(XmlDocument xmlDoc, ILogger logger = null)
    {
        XmlElement root = xmlDoc.DocumentElement;
        if (root == null)
            throw new ArgumentException("Invalid file metadata: Root node not found.");

        var version = root.GetAttribute("version");

        // The key is chosen by the document's version attribute. An unknown version fails the
        // check instead of falling back to some other key.
        RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(4096); // Set Key size to 4096
        // Pick a trusted public key based on the metadata version.
        if (!_publicKeys.TryGetValue(version, out var publicKey))
        {
            logger?.LogError("File integrity check failed: No trusted public key for metadata version '{version}'.", version);
            return false;
        }
        rsa.ImportRSAPublicKey(Convert.FromBase64String(publicKey), out int bytesRead);

        var integrity = xmlDoc.SelectSingleNode("//integrity");
        if (integrity == null)
            throw new CryptographicException("Verification failed: No Integrity node was found in the document.");

        // The signature node is removed before hashing, because it cannot cover its own text. This
        // changes the caller's XmlDocument.
        var signature = Convert.FromBase64String(integrity.InnerText);
        if (root != null)
            root.RemoveChild(integrity);

        // The hash of the re-serialized XML is passed to VerifyData as the data to sign, so it is
        // hashed once more with SHA-512 inside the check.
        byte[] hash = ComputeSHA512HashForStream(GetFormattedXmlDocumentStream(xmlDoc));

        if(!rsa.VerifyData(hash, signature, HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1))
        {
            logger?.LogError("File integrity check failed: Signature verification failed.");
            return false;
        }

        logger?.LogDebug("File integrity check passed: Signature verification successful.");

        return true;
    }

    /// <summary>
    /// Validates the file version compatibility between the file and the metadata.
    /// </summary>
    /// <param name="filePath">The file path.</param>
    /// <param name="xmlDoc">The xml document containing the metadata.</param>
    /// <param name="logger">The logger.</param>
    /// <returns>True if the file version is compatible; othrweise false.</returns>
    /// <exception cref="ArgumentException"></exception>
    static private bool ValidateFileVersionCompatibility(string filePath, XmlDocument xmlDoc, ILogger logger = null)
    {
        XmlElement root = xmlDoc.DocumentElement;
        if (root == null)
            throw new ArgumentException("Invalid file metadata: Root node not found.");

        string version = root.GetAttribute("version");
        if (string.IsNullOrEmpty(version))
            throw new ArgumentException("Invalid file metadata: Version attribute not found.");
        
        // Ensure metadata version can be parsed as semantic version
        var metadataVersion = new Version(version);

        var extension = Path.GetExtension(filePath).ToLowerInvariant();

        switch (extension)
        {
            case ".json":
                logger?.LogDebug("JSON files does not have specific version compatibility requirements. Skipping file version compatibility check.");
                break;
            case ".dll":
            case ".exe":
                // For executables only the presence of a file version is required; its value is
                // not compared with the metadata.
                FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(filePath);
                if (fileVersionInfo == null || fileVersionInfo.FileVersion == null)
                    throw new ArgumentException("Invalid file metadata: File version info not found.");
                break;
            default:
                throw new ArgumentException($"Unsupported file type for integrity validation: {extension}");
        }

        return true;
    }

    /// <summary>
    /// Validates the hash of a file against the metadata.
    /// </summary>
    /// <param name="filePath">The path to the file.</param>
    /// <param name="xmlDoc">The xml document containing the metadata.</param>
    /// <param name="logger">The logger.</param>
    /// <returns>True if the hash of the file matches the hash in the metadata; false otherwise.</returns>
    static private bool ValidateFileHashWithMetadata(string filePath, XmlDocument xmlDoc, ILogger logger = null)
    {
        XmlNode? fileHashNode = xmlDoc.SelectSingleNode("//fileHash");
        if (fileHashNode == null)
        {
            logger?.LogError("File integrity check failed: File hash not found in the metadata.");
            return false;
        }

        var metadataFileHash = fileHashNode.InnerText;

        using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
        {
            var actualFileHash = ComputeSHA512HashForStream(stream);

            string actualFileHashString = Convert.ToHexString(actualFileHash);

            // The stored hash is hex, compared without regard to case.
            if (string.Equals(actualFileHashString, metadataFileHash, StringComparison.OrdinalIgnoreCase))
            {
                logger?.LogDebug("File integrity check passed: File hash validation successful.");
                return true;
            }
        }
        // Only .json files get a second attempt, with their line endings rewritten both to CRLF
        // and to LF.
        if (CanNormalizeLineEndings(filePath) && TryValidateHashIgnoringLineEndings(filePath, metadataFileHash, logger))
        {
            logger?.LogDebug("File integrity check passed: File hash validation successful after normalizing line endings.");
            return true;
        }
        logger?.LogError("File integrity check failed: File hash does not match the hash in the metadata.");
        return false;

    }

    static private bool ValidateBytesHashWithMetadata(byte[] fileBytes, string fileName, XmlDocument xmlDoc, ILogger logger = null)
    {
        XmlNode? fileHashNode = xmlDoc.SelectSingleNode("//fileHash");
        if (fileHashNode == null)
        {
            logger?.LogError("File integrity check failed: File hash not found in the metadata.");
            return false;
        }

        var metadataFileHash = fileHashNode.InnerText;

        if (HashMatches(fileBytes, metadataFileHash))
        {
            logger?.LogDebug("File integrity check passed: File hash validation successful.");
            return true;
        }

        // Only .json files may match after their line endings are rewritten.
        if (CanNormalizeLineEndings(fileName) &&
            (HashMatches(NormalizeLineEndingBytes(fileBytes, useCrlf: true), metadataFileHash) ||
             HashMatches(NormalizeLineEndingBytes(fileBytes, useCrlf: false), metadataFileHash)))
        {
            logger?.LogDebug("File integrity check passed: File hash validation successful after normalizing line endings.");
            return true;
        }

        logger?.LogError("File integrity check failed: File hash does not match the hash in the metadata.");
        return false;
    }

    private static bool CanNormalizeLineEndings(string filePath)
    {
        return string.Equals(Path.GetExtension(filePath), ".json", StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryValidateHashIgnoringLineEndings(string filePath, string metadataFileHash, ILogger logger)
    {
        try
        {
            var originalBytes = File.ReadAllBytes(filePath);
            if (HashMatches(NormalizeLineEndingBytes(originalBytes, useCrlf: true), metadataFileHash))
            {
                logger?.LogDebug("File integrity check: Hash matches after normalizing line endings to CRLF.");
                return true;
            }
            else if (HashMatches(NormalizeLineEndingBytes(originalBytes, useCrlf: false), metadataFileHash))
            {
                logger?.LogDebug("File integrity check: Hash matches after normalizing line endings to LF.");
                return true;
            }
        }
        catch (Exception ex)
        {
            logger?.LogError(ex, "File integrity check failed: Unable to read file for line-ending-normalized hash comparison: {filePath}", filePath);
        }
        return false;
    }

    private static bool HashMatches(byte[] content, string metadataFileHash)
    {
        var actualFileHash = SHA512.HashData(content);
        return string.Equals(Convert.ToHexString(actualFileHash), metadataFileHash, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Every CRLF, lone CR and lone LF becomes a single line break, written as CRLF when useCrlf
    /// is true and LF otherwise. Example: "a\r\nb\rc\n" becomes "a\nb\nc\n" with LF.
    /// </summary>
    private static byte[] NormalizeLineEndingBytes(byte[] content, bool useCrlf)
    {
        using var normalizedContent = new MemoryStream(content.Length);
        for (var i = 0; i < content.Length; i++)
        {
            var currentByte = content[i];
            if (currentByte == (byte)'\r')
            {
                // The LF of a CRLF pair is skipped so the pair yields one line break, not two.
                if (i + 1 < content.Length && content[i + 1] == (byte)'\n')
                    i++;
            }
            else if (currentByte != (byte)'\n')
            {
                normalizedContent.WriteByte(currentByte);
                continue;
            }

            if (useCrlf)
                normalizedContent.WriteByte((byte)'\r');
            normalizedContent.WriteByte((byte)'\n');
        }

        return normalizedContent.ToArray();
    }

    /// <summary>
    /// Validates the file name of a file against the metadata.
    /// </summary>
    /// <param name="filePath">The path to the file.</param>
    /// <param name="xmlDoc">The xml document containing the metadata.</param>
    /// <param name="logger">The logger.</param>
    /// <returns>True if the file name matches the file name in the metadata; false otherwise.</returns>
    static private bool ValidateFileNameWithMetadata(string filePath, XmlDocument xmlDoc, ILogger logger = null)
    {
        XmlNode? fileNameNode = xmlDoc.SelectSingleNode("//fileName");
        if (fileNameNode == null)
        {
            logger?.LogError("File integrity check failed: File name not found in the metadata.");
            return false;
        }

        // Only the last path segment is compared, without regard to case.
        if (!string.Equals(fileNameNode.InnerText, Path.GetFileName(filePath), StringComparison.OrdinalIgnoreCase))
        {
            logger?.LogError("File integrity check failed: File name does not match the file name in the metadata.");
            return false;
        }

        logger?.LogDebug("File integrity check passed: File name validation successful.");

        return true;
    }

    /// <summary>
    /// Gets the formatted XML document stream.
    /// </summary>
    /// <param name="xmlDoc">The XML document.</param>
    /// <returns>XML document in stream format.</returns>
    static private Stream GetFormattedXmlDocumentStream(XmlDocument xmlDoc)
    {
        XmlWriterSettings settings = new XmlWriterSettings
        {
            Indent = true,
            IndentChars = "\t",
            NewLineChars = Environment.NewLine,
            NewLineHandling = NewLineHandling.Replace,
            OmitXmlDeclaration = true,
            Encoding = Encoding.UTF8
        };
        MemoryStream stream = new MemoryStream();
        using (XmlWriter writer = XmlWriter.Create(stream, settings))
        {
            xmlDoc.Save(writer);
        }
        // The stream is rewound so the hash reads from the start.
        stream.Position = 0;
        return stream;
    }

    static byte[] ComputeSHA512HashForStream(Stream stream)
    {
        using (var sha512 = SHA512.Create())
        {
            // The stream is rewound before hashing, so a caller's read position is ignored.
            stream.Position = 0;
            return sha512.ComputeHash(stream);
        }
    }

    public static string ExtractAndValidateMetadata(Stream zipStream, ILogger logger)
    {
        string metadataFileName = "ProductsMetadata.json";
        string metadataIntegrityFileName = GetIntegrityFilePath(metadataFileName);
        var archive = new System.IO.Compression.ZipArchive(zipStream, System.IO.Compression.ZipArchiveMode.Read);
        string metadataFile = string.Empty;
        foreach (var entry in archive.Entries)
        {
            // Matching is by name ending, so an entry in any folder counts, and a later matching
            // entry replaces an earlier one.
            if (entry.FullName.EndsWith(metadataFileName, StringComparison.OrdinalIgnoreCase))
            {
                var tempDir = Path.GetTempPath();
                // Only entries whose full path stays under the temp folder are written to disk.
                var candidateFile = Path.GetFullPath(Path.Combine(tempDir, entry.FullName));
                //path traversal attack
                if(candidateFile.StartsWith(tempDir, StringComparison.Ordinal))
                {
                    metadataFile = candidateFile;
                    entry.ExtractToFile(metadataFile, true);
                }
            }
            else if (entry.FullName.EndsWith(metadataIntegrityFileName, StringComparison.OrdinalIgnoreCase))
            {
                var tempDir = Path.GetTempPath();
                var candidateIntegrityFile = Path.GetFullPath(Path.Combine(tempDir, entry.FullName));
                //path traversal attack
                if(candidateIntegrityFile.StartsWith(tempDir, StringComparison.Ordinal))
                {
                    metadataIntegrityFileName = candidateIntegrityFile;
                    entry.ExtractToFile(metadataIntegrityFileName, true);
                }
            }
        }

        // When no entry matched, metadataFile stays empty; the read fails inside the call and the
        // result is false.
        if(ValidateIntegrityFromFiles(metadataFile, metadataIntegrityFileName, logger))
        {
            var metadataString = File.ReadAllText(metadataFile);
            try
            {
                File.Delete(metadataFile);
                File.Delete(metadataIntegrityFileName);
            }
            catch (Exception ex)
            {
                logger?.LogWarning(ex, "Failed to delete temporary files after validating metadata JSON.");
            }
            logger?.LogInformation("Successfully retrieved and validated latest metadata JSON from server.");
            return metadataString;
        }

        logger?.LogError("Failed to validate integrity of the latest metadata JSON from server.");
        // An empty string means validation failed, not that the metadata was empty.
        return string.Empty;
    }
}
