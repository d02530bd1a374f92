/*
 * Encrypts and decrypts strings with RSA OAEP padding or with Windows DPAPI, and returns
 * ciphertext as Base64 text. The public RSA overloads take keys as XML text. The internal Encrypt
 * and Decrypt read PEM text from entry-assembly resources found through ResourceLoader.SaltName
 * and PepperName, so text from one overload pair must go back through the same pair. MakeKeys
 * fills the two static parameter fields that PrivateKeyString and PublicKeyString serialize, so it
 * has to run before them.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace VideoOS.Installer.Framework.Utilities;

/// <summary>
///   Helper class to encrypt and decrypt sensitive information using RSA asymmetric encryption.
/// </summary>
public static class EncryptionHelper
{
    /// <summary>
    /// Make key pair for asymmetric encryption using RSA.
    /// </summary>
    public static void MakeKeys()
    {
        // Makes a new key pair on every call and replaces both stored fields, so key strings taken
        // from PrivateKeyString or PublicKeyString earlier stop matching.
        var rsa = new RSACryptoServiceProvider(2048);

        // Save the key
        _privateKey = rsa.ExportParameters(true);
        _publicKey = rsa.ExportParameters(false);
    }

    /// <summary>
    /// Encrypt a plain text string using the public key.
    /// </summary>
    /// <param name="plainText"></param>
    /// <param name="publicKey"></param>
    /// <returns></returns>
    public static string Encrypt(string plainText, string publicKey)
    {
        var rsa = new RSACryptoServiceProvider(2048);
        // FromXmlString replaces the key the constructor generated, so the key size in use is the
        // size of the imported XML key.
        rsa.FromXmlString(publicKey);

        var data = Encoder.GetBytes(plainText);
        // Passing true selects OAEP with SHA-1, which limits a 2048-bit key to 256 - 2*20 - 2 =
        // 214 input bytes. With the two-byte Unicode Encoder that is 107 characters, and longer
        // text makes Encrypt throw a CryptographicException.
        var cipherTextBytes = rsa.Encrypt(data, true);

        return Convert.ToBase64String(cipherTextBytes);
    }

    /// <summary>
    /// Decrypt a encrypted string using the private key.
    /// </summary>
    /// <param name="encryptedText"></param>
    /// <param name="privateKey"></param>
    /// <returns></returns>
    public static string Decrypt(string encryptedText, string privateKey)
    {
        var rsa = new RSACryptoServiceProvider(2048);
        rsa.FromXmlString(privateKey);

        // Input must be Base64 from Encrypt: other text makes FromBase64String throw a
        // FormatException, and a key that doesn't match makes Decrypt throw.
        var dataBytes = Convert.FromBase64String(encryptedText);
        var plainTextBytes = rsa.Decrypt(dataBytes, true);

        return Encoder.GetString(plainTextBytes);
    }

    /// <summary>
    /// Decrypt the given <see cref="SecureString"/>.
    /// </summary>
    /// <param name="secureString">Secure string.</param>
    /// <returns>Decrypted string.</returns>
    public static string DecryptFromSecureString(SecureString? secureString)
    {
        var stringLiteralValue = string.Empty;

        if (secureString != null)
        {
            // The BSTR is an unmanaged copy, and ZeroFreeBSTR overwrites it before freeing it. A
            // null argument skips this step and returns an empty string.
            var valuePtr = Marshal.SecureStringToBSTR(secureString);
            stringLiteralValue = Marshal.PtrToStringBSTR(valuePtr);
            Marshal.ZeroFreeBSTR(valuePtr);
        }

        return stringLiteralValue;
    }

    /// <summary>
    /// Decrypt the given <see cref="SecureString"/> and return the result as a <see cref="SecureString"/>.
    /// </summary>
    /// <param name="encryptedText"></param>
    /// <returns></returns>
    public static SecureString? DecryptToSecureString(string encryptedText)
    {
        // Calls the resource-keyed internal Decrypt, not the XML-key overload, then copies the
        // plaintext into a new SecureString one character at a time.
        return Decrypt(encryptedText).AsSecureString();
    }

    /// <summary>
    /// Get the private key as a string.
    /// </summary>
    /// <returns></returns>
    public static string PrivateKeyString()
    {
        using var sw = new StringWriter();
        var xs = new XmlSerializer(typeof(RSAParameters));
        xs.Serialize(sw, _privateKey);
        return sw.ToString();
    }

    /// <summary>
    /// Get the public key as a string.
    /// </summary>
    /// <returns></returns>
    public static string PublicKeyString()
    {
        using var sw = new StringWriter();
        var xs = new XmlSerializer(typeof(RSAParameters));
        xs.Serialize(sw, _publicKey);
        return sw.ToString();
    }

    internal static string GetPrivatePem(string keyInXml)
    {
        var rsa = new RSACryptoServiceProvider(2048);
        rsa.FromXmlString(keyInXml);

        // Writes the PKCS#1 "RSA PRIVATE KEY" PEM form, which ImportFromPem in the internal
        // Decrypt accepts.
        return rsa.ExportRSAPrivateKeyPem();
    }

    internal static string GetPublicPem(string keyInXml)
    {
        var rsa = new RSACryptoServiceProvider(2048);
        rsa.FromXmlString(keyInXml);

        return rsa.ExportRSAPublicKeyPem();
    }

    internal static string Encrypt(string plainText)
    {
        // The resource is found by a case-insensitive name suffix. A missing resource throws
        // ApplicationException before any key work starts.
        var saltStream = ResourceLoader.GetStreamByName(ResourceLoader.SaltName) ?? throw new ApplicationException("No stream to decrypt with!")!;
        var saltReader = new StreamReader(saltStream);
        var salt = saltReader.ReadToEnd();

        var rsa = new RSACryptoServiceProvider(2048);
        // The whole resource text must hold exactly one PEM key; ImportFromPem throws when it
        // finds none or several.
        rsa.ImportFromPem(salt);

        var data = Encoder.GetBytes(plainText);
        var cipherTextBytes = rsa.Encrypt(data, true);

        return Convert.ToBase64String(cipherTextBytes);
    }

    internal static string Decrypt(string encryptedText)
    {
        // The key comes from a different resource than the one Encrypt reads, so a round trip
        // works only if the two resources hold the private and public halves of one RSA pair.
        var pepperStream = ResourceLoader.GetStreamByName(ResourceLoader.PepperName) ?? throw new ApplicationException("No stream to decrypt with!")!;
        var pepperReader = new StreamReader(pepperStream);
        var pepper = pepperReader.ReadToEnd();

        var rsa = new RSACryptoServiceProvider(2048);
        rsa.ImportFromPem(pepper);

        var dataBytes = Convert.FromBase64String(encryptedText);
        var plainTextBytes = rsa.Decrypt(dataBytes, true);

        return Encoder.GetString(plainTextBytes);
    }

    private static RSAParameters _privateKey;
    private static RSAParameters _publicKey;
    /// <summary>
    /// Unicode here means UTF-16 little-endian. Every RSA method encodes and decodes with this
    /// field, so changing it breaks decryption of strings that are already stored.
    /// </summary>
    private static Encoding Encoder = Encoding.Unicode;

    public static string EncryptByWindowsApi(
        string plainText,
        string? optionalEntropy = null,
        DataProtectionScope protectionScope = DataProtectionScope.LocalMachine,
        Encoding? encoding = null)
    {
        // A null encoding falls back to UTF-8. It also encodes the entropy, so DecryptByWindowsApi
        // must get the same encoding.
        if (encoding == null)
        {
            encoding = Encoding.UTF8;
        }

        var plainTextBytes = encoding.GetBytes(plainText);
        var optionalEntropyBytes = optionalEntropy == null ? null : encoding.GetBytes(optionalEntropy);

        // LocalMachine scope ties the ciphertext to this computer rather than to one user. The
        // entropy bytes must match exactly when the data is unprotected.
        var cipherTextBytes = ProtectedData.Protect(plainTextBytes, optionalEntropyBytes, protectionScope);
        return Convert.ToBase64String(cipherTextBytes);
    }

    public static string DecryptByWindowsApi(
        string encryptedText,
        string? optionalEntropy = null,
        DataProtectionScope protectionScope = DataProtectionScope.LocalMachine,
        Encoding? encoding = null)
    {
        if (encoding == null)
        {
            encoding = Encoding.UTF8;
        }

        var cipherTextBytes = Convert.FromBase64String(encryptedText);
        var optionalEntropyBytes = optionalEntropy == null ? null : encoding.GetBytes(optionalEntropy);

        // Unprotect throws a CryptographicException when the scope, entropy or machine differ from
        // those used by Protect.
        var plainTextBytes = ProtectedData.Unprotect(cipherTextBytes, optionalEntropyBytes, protectionScope);
        return encoding.GetString(plainTextBytes);
    }
}
