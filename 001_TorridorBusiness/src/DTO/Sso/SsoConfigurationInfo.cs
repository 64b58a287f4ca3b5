/*
 * Carries one single sign-on configuration as plain data, with its string fields starting empty
 * and its email domain list starting empty, so none of them begins null.
 */
using System;
using System.Collections.Generic;

namespace Torridor.Business.DTO.Sso
{
    public class SsoConfigurationInfo
    {
        public Guid Id { get; set; }

        public string OrganizationName { get; set; } = string.Empty;
        public string SsoType { get; set; } = string.Empty;
        public string CloudType { get; set; } = string.Empty;
        public bool Enabled { get; set; }
        public List<string> EmailDomains { get; set; } = new List<string>();

        public DateTime DateCreated { get; set; }
        /// <summary>
        /// Nullable, unlike DateCreated, so a configuration that was never changed can have no
        /// modification time.
        /// </summary>
        public DateTime? DateModified { get; set; }

        public string? LdapServer { get; set; }
    }
}
