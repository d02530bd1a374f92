/*
 * Registers certificate, Negotiate and JWT bearer authentication schemes, makes Bearer the default
 * scheme, and defines the authorization policies. The token service is kept in a static field so
 * the bearer options callback can read the signing key bytes when those options are built.
 */
using Microsoft.AspNetCore.Authentication.Certificate;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authentication.Negotiate;
using Microsoft.IdentityModel.Tokens;
using System.Security.Cryptography.X509Certificates;
using VideoOS.Installation.Manager.Core.Identity;

namespace VideoOS.Installation.Manager.LocalService.InfrastructureSetup
{
    internal static class AuthenticationSetup
    {
        private static ITokenService _tokenService;

        public static IServiceCollection SetupAuthentication(this IServiceCollection services, IConfiguration config, ITokenService tokenService) 
        {
            _tokenService = tokenService;
            var jwtOptions = new JwtOptions();
            // If the JwtOptions section is missing, the issuer and audience keep the defaults of a
            // new JwtOptions.
            config.Bind("JwtOptions", jwtOptions);

            services.AddCors();

            services.AddAuthentication("Certificate").AddCertificate(options =>
            {
                options.AllowedCertificateTypes = CertificateTypes.SelfSigned;
                options.RevocationMode = X509RevocationMode.NoCheck;
            });

            services.AddAuthentication("Negotiate").AddNegotiate();

            services.AddAuthentication("Bearer").AddJwtBearer(options =>
            {
                // Tokens are accepted only when they are signed with the token service's key and
                // carry the configured issuer and audience. They must also be inside their
                // lifetime.
                options.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidateIssuer = true,
                    ValidateAudience = true,
                    ValidateLifetime = true,
                    ValidIssuer = jwtOptions.Issuer,
                    ValidAudience = jwtOptions.Audience,
                    IssuerSigningKey = new SymmetricSecurityKey(_tokenService.GetKeyBytes())
                };
            });

            // Each earlier call only adds a scheme. This call sets Bearer as the scheme used for
            // authenticate and challenge whenever an endpoint names none.
            services
                .AddAuthentication(options =>
                {
                    options.DefaultScheme = "Bearer";
                    options.DefaultAuthenticateScheme = "Bearer";
                    options.DefaultChallengeScheme = "Bearer";
                });

            services.AddAuthorization(options =>
            {
                options.AddPolicy("ClientCertificate", policy =>
                {
                    policy.RequireAssertion(_ => true);
                });

                // Naming Negotiate here makes this policy authenticate with Windows credentials
                // instead of the default Bearer scheme.
                options.AddPolicy("WindowsAuthentication", policy =>
                {
                    policy.AddAuthenticationSchemes("Negotiate");
                    policy.RequireAuthenticatedUser();
                });

                // Endpoints that require authorization without naming a policy need a user
                // authenticated by a bearer token.
                options.DefaultPolicy = new AuthorizationPolicyBuilder("Bearer")
                .RequireAuthenticatedUser()
                .Build();
            });

            return services;
        }
    }
}
