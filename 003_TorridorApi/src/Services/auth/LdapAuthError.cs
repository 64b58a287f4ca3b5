using System.DirectoryServices.Protocols;
using Torridor.Business.DomainEntities.Sso;

namespace Torridor.Api.Services.auth;

/// <summary>
/// Error codes for LDAP authentication failures
/// </summary>
public enum LdapAuthError
{
    /// <summary>
    /// Means no failure, so a zero value reports no error.
    /// </summary>
    None,
    InvalidCredentials,
    AccountLocked,
    AccountDisabled,
    PasswordExpired,
    /// <summary>
    /// Separates server and certificate failures from credential failures.
    /// </summary>
    ServerUnavailable,
    CertificateError,
    ConfigurationError
}
