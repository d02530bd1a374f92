/*
 * Signs one-hour HMAC-SHA256 JSON web tokens with a random key that each TokenService instance
 * creates and keeps in a SecureString. GetKeyBytes returns the same bytes used for signing.
 * Because the key exists only in memory, it does not match tokens made by another instance or an
 * earlier process. IdentityExtensionsHelper converts between string and SecureString for this key.
 */
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using System;
using System.Collections.Generic;
using System.Security;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;

namespace VideoOS.Installation.Manager.Core.Identity
{
    public class TokenService : ITokenService
    {
        private readonly SecureString _secretKey;
        private readonly Encoding _encoder = Encoding.UTF8;

        public TokenService()
        {
            // The key is created once per instance, and every token this instance signs uses it.
            _secretKey = GenerateSecretKey();
        }

        // Generate the single access token used across the workload.
        public string GenerateAccessToken(IEnumerable<Claim> claims, JwtOptions options)
        {
            // The key bytes are the UTF-8 encoding of the base64 text, not the raw random bytes.
            // The 32 random bytes become 44 base64 characters, so the signing key is 44 bytes
            // long.
            var signingKey = new SymmetricSecurityKey(_encoder.GetBytes(_secretKey.DecryptSecureString()));
            var signingCredential = new SigningCredentials(signingKey, SecurityAlgorithms.HmacSha256);
            // Expiry is fixed at one hour after creation, in UTC.
            var tokenDescriptor = new SecurityTokenDescriptor
            {
                Subject = new ClaimsIdentity(claims),
                Expires = DateTime.UtcNow.AddHours(1),
                Audience = options.Audience,
                Issuer = options.Issuer,
                SigningCredentials = signingCredential
            };

            JsonWebTokenHandler tokenHandler = new();

            return tokenHandler.CreateToken(tokenDescriptor);
        }

        public byte[] GetKeyBytes()
        {
            // Returns the same 44 bytes used for signing, decrypting the SecureString again on
            // each call.
            return _encoder.GetBytes(_secretKey.DecryptSecureString()); 
        }

        private SecureString GenerateSecretKey()
        {
            // Generate a secure random secret key kept in memory as a SecureString
            var key = new byte[32]; // 256-bit key
            var rng = RandomNumberGenerator.Create();
            rng.GetBytes(key);
            // Base64 turns the random bytes into printable characters that can be appended to the
            // SecureString one at a time.
            var base64Key = Convert.ToBase64String(key);
            
            // Create SecureString from the base64 key
            var secureString = new SecureString();
            foreach (var c in base64Key)
            {
                secureString.AppendChar(c);
            }
            
            return secureString;
        }
    }


    public static class IdentityExtensionsHelper
    {
        public static SecureString EncryptString(this string value)
        {
            var secureString = new SecureString();
            try
            {
                // A null value yields an empty SecureString rather than an exception.
                if (value != null)
                {
                    foreach (char c in value.ToCharArray())
                    {
                        secureString.AppendChar(c);
                    }
                }
            }
            catch (Exception)
            {
                // Disposing before rethrowing releases the partly filled SecureString.
                secureString.Dispose();
                throw;
            }
            return secureString;
        }

        public static string DecryptSecureString(this SecureString secureString)
        {
            var decryptedValue = string.Empty;
            // A null SecureString decrypts to an empty string.
            if (secureString != null)
            {
                var pointer = System.Runtime.InteropServices.Marshal.SecureStringToBSTR(secureString);
                decryptedValue = System.Runtime.InteropServices.Marshal.PtrToStringBSTR(pointer);
                // The unmanaged BSTR copy is zeroed and freed at once, while the returned managed
                // string stays in memory.
                System.Runtime.InteropServices.Marshal.ZeroFreeBSTR(pointer);
            }

            return decryptedValue;
        }
    }
}
