/*
 * Declares access to raw key bytes and creation of an access-token string from claims and
 * JwtOptions.
 */
using VideoOS.Installation.Manager.Core.Identity;
using System.Security.Claims;
using Microsoft.IdentityModel.Tokens;

namespace VideoOS.Installation.Manager.Core.Identity;

public interface ITokenService
{
    byte[] GetKeyBytes();
    string GenerateAccessToken(IEnumerable<Claim> claims, JwtOptions options);
}
