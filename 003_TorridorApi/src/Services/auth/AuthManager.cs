/*
 * Issues and validates JWTs signed with HMAC-SHA256 from JwtOptions. The same domain serves as
 * issuer and audience, and the same UTF-8 encoded key both signs and verifies. As a result, tokens
 * from CreateSecurityToken satisfy GetServiceValidationParameters until they expire.
 */
using Microsoft.IdentityModel.Tokens;
using Torridor.Common.Extensions;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http;
using System.Security.Claims;
using System.Security.Principal;
namespace Torridor.Api.Services.auth;

public class JwtOptions
{
    public const string Jwt = "jwt";
    public string AuthDomain { get; set; }
    public string AuthKey { get; set; }
    /// <summary>
    /// This is the token lifetime in minutes, added to the current UTC time at issue.
    /// </summary>
    public int AuthMinutes { get; set; }
}

public class AuthManager
{
    public const string AuthScheme = "Bearer";

    public const string userIdClaim = "userId";

    private JwtOptions Options { get; set; }
    public AuthManager(JwtOptions options)
    {
        Options = options;
    }


    public JwtSecurityToken CreateSecurityToken(string UserName, Guid UserId)
    {
        // For example, AuthMinutes 60 on a token issued at 12:00 UTC gives an expiry of 13:00 UTC.
        var expires = DateTime.UtcNow.AddMinutes(Options.AuthMinutes);
        // The user id goes into both the custom userId claim read by AuthExtensions and the
        // standard sub claim.
        var claims = new[]
        {
        new Claim(ClaimTypes.Name, UserName),
        new Claim(userIdClaim, UserId.ToString()),
        new Claim("sub", UserId.ToString())
        };
        var securityKey = new SymmetricSecurityKey(Options.AuthKey.EncodeUtf8());
        var creds = new SigningCredentials(securityKey, SecurityAlgorithms.HmacSha256);
        var domain = Options.AuthDomain;
        // The domain is passed as both issuer and audience, matching what the validation
        // parameters expect.
        return new JwtSecurityToken(domain, domain, claims, expires: expires, signingCredentials: creds);
    }

    /// <summary>
    /// Returns the validation parameters for tokens issued for the configured domain and key.
    /// </summary>
    public TokenValidationParameters GetServiceValidationParameters()
    {
        var domain = Options.AuthDomain;
        var key = Options.AuthKey;
        // All four checks are on, so a token signed with another key, issued for another domain,
        // or past its expiry is rejected.
        return new TokenValidationParameters
        {
            ValidateIssuer = true,
            ValidateAudience = true,
            ValidateLifetime = true,
            ValidateIssuerSigningKey = true,
            ValidIssuer = domain,
            ValidAudience = domain,
            IssuerSigningKey = new SymmetricSecurityKey(key.EncodeUtf8()),
        };
    }
}
