using System;

namespace Torridor.Business.DomainEntities.Sso
{
    /// <summary>
    /// Configuration for a single SSO provider. Multiple can exist; only one may be enabled at a time.
    /// </summary>
    public class SsoConfiguration
    {
        /// <summary>
        /// Each provider row holds settings for one SsoType; fields for other provider types stay
        /// at their defaults.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// True when this provider is the one currently being honored on the login page.
        /// Service enforces that at most one provider has this set.
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// SsoProviderType enum value (e.g., "Ldap", "EntraId", "AwsCognito"). Stored as string so
        /// adding new providers in later releases doesn't require a schema change.
        /// </summary>
        public string SsoType { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to empty rather than null, as do the Entra ID fields below, so a new row never
        /// carries nulls there.
        /// </summary>
        public string OrganizationName { get; set; } = string.Empty;
        public string? Notes { get; set; }

        /// <summary>
        /// Support-contact email shown to users with problems logging in. Required before the
        /// login-screen "Use SSO" toggle can be enabled.
        /// </summary>
        public string? ContactEmail { get; set; }

        // Microsoft Entra ID settings (when SsoType == "EntraId")
        public string CloudType { get; set; } = string.Empty;

        /// <summary>
        /// Entra ID tenant and app registration; used only when SsoType is "EntraId".
        /// </summary>
        public string TenantId { get; set; } = string.Empty;
        public string ClientId { get; set; } = string.Empty;
        /// <summary>
        /// Email domains routed to this provider; a single string, so several domains share one
        /// value.
        /// </summary>
        public string EmailDomains { get; set; } = string.Empty;

        // LDAP settings (when SsoType == "Ldap")
        public string? LdapServer { get; set; }

        /// <summary>
        /// Null port or SSL flag means no explicit value was set for this LDAP server.
        /// </summary>
        public int? LdapPort { get; set; }
        public bool? LdapUseSsl { get; set; }

        /// <summary>
        /// Fixed UPN suffix sent as bind credentials, e.g. "example.com"; in the username/password
        /// credential path it is appended to the typed username as "username@suffix". Null means
        /// the username is sent as typed.
        /// </summary>
        public string? UpnSuffix { get; set; }

        /// <summary>
        /// DateModified stays null until the first edit after creation.
        /// </summary>
        public DateTime DateCreated { get; set; }
        public DateTime? DateModified { get; set; }
    }
}
