using Torridor.Business.DomainEntities.Sso;

namespace Torridor.Api.Services;

/// <summary>
/// Service for managing SSO configurations
/// </summary>
public interface ISsoConfigurationService
{
    /// <summary>
    /// Create a new SSO configuration
    /// </summary>
    Task<SsoConfiguration> CreateConfiguration(SsoConfiguration config);

    /// <summary>
    /// Get an SSO configuration by ID
    /// </summary>
    Task<SsoConfiguration?> GetById(Guid id);

    /// <summary>
    /// Update an existing SSO configuration
    /// </summary>
    Task<SsoConfiguration> UpdateConfiguration(SsoConfiguration config);

    /// <summary>
    /// Delete an SSO configuration
    /// </summary>
    Task DeleteConfiguration(Guid id);

    /// <summary>
    /// Get all SSO configurations
    /// </summary>
    Task<List<SsoConfiguration>> GetAllConfigurations();

    /// <summary>
    /// Get SSO configuration by email domain
    /// </summary>
    Task<SsoConfiguration?> GetConfigByEmailDomain(string emailDomain);

    /// <summary>
    /// Test SSO configuration connection
    /// </summary>
    Task<SsoTestResult> TestConnection(string ssoType, string cloudType, string tenantId, string? ldapServer = null, int? ldapPort = null, bool? ldapUseSsl = null);
}
