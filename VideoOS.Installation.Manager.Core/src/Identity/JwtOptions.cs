/*
 * Holds the issuer and audience written into each generated access token.
 */
namespace VideoOS.Installation.Manager.Core.Identity
{
    public class JwtOptions
    {
        public string Issuer { get; set; } = string.Empty;
        public string Audience { get; set; } = string.Empty;
    }
}
