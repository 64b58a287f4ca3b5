/*
 * Carries single sign-on data: a stored per-organization configuration, a connection-test request
 * and its outcome, and the result of an SSO lookup. Tenant, client and cloud fields sit beside
 * LDAP fields in the same shapes, and the LDAP ones are nullable.
 */
using System;
using System.Collections.Generic;

namespace Torridor.Business.DTO.Sso
{
    public class SsoConfigurationDto
    {
        /// <summary>
        /// These strings start empty rather than null, so a freshly built DTO serializes them as
        /// empty strings.
        /// </summary>
        public string SsoType { get; set; } = string.Empty;
        public string CloudType { get; set; } = string.Empty;
        public string TenantId { get; set; } = string.Empty;
        public string ClientId { get; set; } = string.Empty;
        public string? Notes { get; set; }
        public string? ContactEmail { get; set; }
        public bool Enabled { get; set; }
        public List<string> EmailDomains { get; set; } = new();

        public string? LdapServer { get; set; }
        public int? LdapPort { get; set; }
        public bool? LdapUseSsl { get; set; }
        public string? UpnSuffix { get; set; }
        public string OrganizationName { get; set; } = string.Empty;

        /// <summary>
        /// Id and both dates are nullable, so the same shape can describe a configuration that has
        /// not been saved yet.
        /// </summary>
        public Guid? Id { get; set; }

        public DateTime? DateCreated { get; set; }
        public DateTime? DateModified { get; set; }
    }

    /// <summary>
    /// The test request carries connection fields only, with no ClientId or email domains.
    /// </summary>
    public class SsoTestConnectionRequest
    {
        public string SsoType { get; set; } = string.Empty;
        public string CloudType { get; set; } = string.Empty;
        public string TenantId { get; set; } = string.Empty;
        public string? LdapServer { get; set; }
        public int? LdapPort { get; set; }
        public bool? LdapUseSsl { get; set; }
    }

    public class SsoTestConnectionResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// Defaults to "microsoft" and "commercial" whether or not a match was found; only Found tells
    /// the two cases apart.
    /// </summary>
    public class SsoLookupResult
    {
        public bool Found { get; set; }
        public string SsoType { get; set; } = "microsoft";
        public string CloudType { get; set; } = "commercial";
        public string? ClientId { get; set; }
        public string? TenantId { get; set; }
        public string? OrganizationName { get; set; }
        public string? LdapServer { get; set; }
        public int? LdapPort { get; set; }
        public bool? LdapUseSsl { get; set; }
    }
}
