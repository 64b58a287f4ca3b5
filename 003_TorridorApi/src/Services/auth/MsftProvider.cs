using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http;
using System.Security.Claims;

namespace Torridor.Api.Services.auth;

/// <summary>
/// Provides Microsoft Azure AD authentication and token validation functionality.
/// </summary>
public class MsftProvider
{
    /// <summary>
    /// Configuration managers for Microsoft Azure AD OpenID Connect metadata, keyed by metadata endpoint.
    /// </summary>
    private static readonly Dictionary<string, ConfigurationManager<OpenIdConnectConfiguration>> _configManagers = new();
    private static readonly object _configLock = new();

    private readonly MsftProviderOptions _defaultOptions;
    private readonly ILogger<MsftProvider> _logger;
    private readonly IHttpClientFactory _httpClientFactory;

    /// <summary>
    /// Initializes a new instance of the MsftProvider class.
    /// </summary>
    /// <param name="defaultOptions">Default Azure AD options (for global single-tenant)</param>
    /// <param name="logger">Logger instance for diagnostic information</param>
    public MsftProvider(
        MsftProviderOptions defaultOptions,
        ILogger<MsftProvider> logger,
        IHttpClientFactory httpClientFactory)
    {
        _defaultOptions = defaultOptions;
        _logger = logger;
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// Authenticates a Microsoft JWT token and extracts the user's email address.
    /// Uses the global single-tenant configuration.
    /// </summary>
    /// <param name="msftToken">The JWT token received from Microsoft Azure AD</param>
    /// <returns>The user's email address if validation succeeds, null otherwise</returns>
    public async Task<string> AuthenticateMsftToken(string msftToken)
    {
        return await AuthenticateMsftToken(msftToken, "commercial", _defaultOptions.ClientId, _defaultOptions.TenantId);
    }

    /// <summary>
    /// Authenticates a Microsoft JWT token using single-tenant configuration with specific cloud type and client ID.
    /// </summary>
    /// <param name="msftToken">The JWT token received from Microsoft Azure AD</param>
    /// <param name="cloudType">The cloud type (commercial, gcchigh, etc.)</param>
    /// <param name="expectedClientId">Expected client ID for audience validation</param>
    /// <param name="expectedTenantId">Tenant whose tokens are accepted; "common" accepts any tenant</param>
    /// <returns>The user's email address if validation succeeds, null otherwise</returns>
    public async Task<string> AuthenticateMsftToken(string msftToken, string cloudType, string expectedClientId, string expectedTenantId)
    {
        try
        {
            // Validate input
            if (string.IsNullOrEmpty(msftToken))
            {
                _logger.LogWarning("Microsoft token validation failed: token is empty");
                return null;
            }

            if (string.IsNullOrEmpty(expectedClientId))
            {
                _logger.LogWarning("Microsoft token validation failed: no client ID configured");
                return null;
            }

            // Get the appropriate configuration manager
            var metadataEndpoint = GetMetadataEndpoint(cloudType);
            var configManager = GetConfigurationManager(metadataEndpoint);
            var config = await configManager.GetConfigurationAsync(CancellationToken.None);

            // Configure token validation parameters for single-tenant
            var validationParameters = new TokenValidationParameters
            {
                ValidateIssuer = true,
                ValidateAudience = true,
                ValidateLifetime = true,
                ValidateIssuerSigningKey = true,
                ValidAudience = expectedClientId,
                IssuerSigningKeys = config.SigningKeys,
                // Custom issuer validation for single-tenant
                IssuerValidator = (issuer, securityToken, parameters) =>
                {
                    return ValidateIssuer(issuer, cloudType, expectedTenantId);
                }
            };

            // Validate the JWT token
            var handler = new JwtSecurityTokenHandler();
            var principal = handler.ValidateToken(msftToken, validationParameters, out var validatedToken);

            // Extract email from claims
            var email = ExtractEmailFromClaims(principal);
            
            if (string.IsNullOrEmpty(email))
            {
                _logger.LogWarning("Microsoft token validation succeeded but no email claim found");
                return null;
            }

            _logger.LogInformation("Microsoft token validated successfully for user: {Email}", email);
            return email;
        }
        catch (SecurityTokenValidationException ex)
        {
            _logger.LogWarning(ex, "Microsoft token validation failed: {Message}", ex.Message);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error during Microsoft token validation");
            return null;
        }
    }

    /// <summary>
    /// Extracts the user's email address from MS claims principal.
    /// </summary>
    /// <param name="principal">The claims principal from validated token</param>
    /// <returns>The user's email address if found, null otherwise</returns>
    private static string ExtractEmailFromClaims(ClaimsPrincipal principal)
    {
        // Try multiple claim types where MS might store email
        var email = principal.FindFirst("email")?.Value
                        ?? principal.FindFirst(ClaimTypes.Email)?.Value;

        if (string.IsNullOrEmpty(email))
        {
            email = principal.FindFirst(ClaimTypes.Upn)?.Value;
        }

        return email;
    }

    /// <summary>
    /// Gets the appropriate metadata endpoint for the specified cloud type.
    /// </summary>
    /// <param name="cloudType">The MS cloud type</param>
    /// <returns>The metadata endpoint URL</returns>
    private static string GetMetadataEndpoint(string cloudType)
    {
        return cloudType.ToLowerInvariant() switch
        {
            "gcchigh" or "dod" => "https://login.microsoftonline.us/common/v2.0/.well-known/openid-configuration",
            _ => "https://login.microsoftonline.com/common/v2.0/.well-known/openid-configuration"
        };
    }

    /// <summary>
    /// Gets or creates a configuration manager for the specified metadata endpoint.
    /// </summary>
    /// <param name="metadataEndpoint">The metadata endpoint URL</param>
    /// <returns>A configuration manager for the endpoint</returns>
    private static ConfigurationManager<OpenIdConnectConfiguration> GetConfigurationManager(string metadataEndpoint)
    {
        lock (_configLock)
        {
            if (!_configManagers.TryGetValue(metadataEndpoint, out var configManager))
            {
                configManager = new ConfigurationManager<OpenIdConnectConfiguration>(
                    metadataEndpoint,
                    new OpenIdConnectConfigurationRetriever(),
                    new HttpDocumentRetriever());
                
                _configManagers[metadataEndpoint] = configManager;
            }

            return configManager;
        }
    }

    /// <summary>
    /// Validates that the issuer is from the correct Azure AD cloud instance.
    /// </summary>
    /// <param name="issuer">The token issuer</param>
    /// <param name="cloudType">The MS cloud type</param>
    /// <param name="expectedTenantId">The configured tenant, or "common" (or empty) for any tenant</param>
    /// <returns>The validated issuer</returns>
    private string ValidateIssuer(string issuer, string cloudType, string expectedTenantId)
    {
        // Expected issuers by cloud type
        var expectedIssuers = cloudType.ToLowerInvariant() switch
        {
            "gcchigh" or "dod" => new[] { "https://login.microsoftonline.us/", "https://sts.windows.net/" },
            _ => new[] { "https://login.microsoftonline.com/", "https://sts.windows.net/" }
        };

        // A single-tenant configuration accepts only its own tenant; "common" accepts any tenant
        // GUID and personal accounts.
        bool anyTenant = string.IsNullOrEmpty(expectedTenantId) || expectedTenantId.Equals("common", StringComparison.OrdinalIgnoreCase);

        // Check the issuer against the expected issuer prefixes
        foreach (var expectedPattern in expectedIssuers)
        {
            if (issuer.StartsWith(expectedPattern, StringComparison.OrdinalIgnoreCase))
            {
                var issuerTenant = issuer.Substring(expectedPattern.Length).TrimEnd('/').Replace("/v2.0", "");
                    
                if (anyTenant ? Guid.TryParse(issuerTenant, out _) || issuerTenant == "9188040d-6c67-4c5b-b112-36a304b66dad"
                    : issuerTenant.Equals(expectedTenantId, StringComparison.OrdinalIgnoreCase))
                {
                    return issuer;
                }
            }
        }

        throw new SecurityTokenInvalidIssuerException($"Invalid issuer: {issuer} for cloud type: {cloudType}");
    }

    /// <summary>
    /// Extracts the email domain from a MS token without validating the signature.
    /// Uses token claims for domain extraction instead of issuer URLs.
    /// This is useful for tenant identification without full validation.
    /// </summary>
    /// <param name="msftToken">The MS JWT token</param>
    /// <returns>The email domain if extractable, null otherwise</returns>
    public static string ExtractEmailDomainFromToken(string msftToken)
    {
        try
        {
            var handler = new JwtSecurityTokenHandler();
            if (!handler.CanReadToken(msftToken))
            {
                return null;
            }

            var jwtToken = handler.ReadJwtToken(msftToken);
            
            // Try to extract email domain from claims instead of issuer URL
            var emailClaim = jwtToken.Claims.FirstOrDefault(c => c.Type == "email")?.Value
                           ?? jwtToken.Claims.FirstOrDefault(c => c.Type == "preferred_username")?.Value;
            
            if (string.IsNullOrEmpty(emailClaim) || !emailClaim.Contains('@'))
            {
                return null;
            }

            var domain = emailClaim.Split('@').Last().ToLowerInvariant();
            return domain;
        }
        catch
        {
            return null;
        }
    }
}
