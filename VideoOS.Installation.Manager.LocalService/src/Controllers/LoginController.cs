/*
 * Issues a JWT access token to a Windows-authenticated caller who belongs to the allowed local
 * user group. The single POST endpoint reads the caller's WindowsIdentity and checks group
 * membership through IsUserInGroup. It builds claims from the account's security identifier and
 * passes them, with the configured JWT options, to the token service. Any failed check ends in a
 * 401.
 */
using System.Runtime.Versioning;
using System.Security.Claims;
using System.Security.Principal;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using VideoOS.Installation.Manager.Core.CommonUtils;
using VideoOS.Installation.Manager.Core.Identity;

namespace VideoOS.Installation.Manager.LocalService.Controllers;

[SupportedOSPlatform("Windows")]
[ApiExplorerSettings(GroupName = "controllers")]
[ApiController]
[Route("[controller]")]
[ProducesResponseType(400)]
public class LoginController : ControllerBase
{
    readonly ILogger<LoginController> _logger;
    readonly Microsoft.Extensions.Options.IOptions<JwtOptions> _jwtOptions;
    readonly ITokenService _tokenService;

    public LoginController(ILogger<LoginController> logger, Microsoft.Extensions.Options.IOptions<JwtOptions> jwtOptions, ITokenService tokenService)
    {
        _logger = logger;
        _jwtOptions = jwtOptions;
        _tokenService = tokenService;
    }

    [HttpPost("token")]
    [Authorize(Policy = "WindowsAuthentication")]
    [ProducesResponseType(200)]
    [ProducesResponseType(401)]
    [SwaggerOperation(Description = "POST request to verify the user and generate a Jwt token used for authorization to server")]
    public ActionResult<string> Login()
    {
        // The pattern match also rejects a null HttpContext, user or identity, and any identity
        // from a non-Windows scheme, so all of these fall through to 401.
        if (HttpContext?.User?.Identity is WindowsIdentity identity)
        {
            var identityName = identity.Name;
            _logger.LogInformation("[Login] Validating {identityName}", identityName);
            
            var isValid = identity.IsUserInGroup(_logger);
            
            if (isValid)
            {
                _logger.LogInformation("[Login] {identityName} is in {allowedUserGroup} group", identityName, WindowsSecurityHelper.AllowedUsersLocalGroupName);
                
                // A null SID gives no token and no warning log; the request still ends in 401.
                if (identity.User != null)
                {
                    // "sub" holds the SID string, "jti" gets a fresh GUID so each issued token has
                    // a distinct id, and "role" is always "client".
                    var claims = new List<Claim>
                    {
                        new("sub", identity.User.Value),
                        new("jti", Guid.NewGuid().ToString()),
                        new("role", "client")
                    };
                    
                    var token = _tokenService.GenerateAccessToken(claims, _jwtOptions.Value);
                    _logger.LogInformation("[Login] {identityName} is valid", identityName);
                    
                    return Ok(token);
                }
            }
            else
            {
                _logger.LogWarning("[Login] {identityName} is not found in {allowedUserGroup} or sub groups", identityName, WindowsSecurityHelper.AllowedUsersLocalGroupName);
            }
        }
        
        // Reached for a non-Windows identity, a caller outside the group, or a missing SID.
        return Unauthorized();
    }
}
