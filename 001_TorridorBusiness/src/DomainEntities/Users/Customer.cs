using System;
using System.Collections.Generic;
using System.Linq;

namespace Torridor.Business.DomainEntities.Users
{
    /// <summary>
    /// A tenant boundary. Users, per-customer SSO configuration, and custom base-maps all
    /// belong to a customer.
    /// </summary>
    public class Customer
    {
        /// <summary>
        /// Tenant key; User.CustomerId points here, so every user belongs to exactly one customer.
        /// </summary>
        public Guid Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Inactive customers keep their rows; Active only flags the tenant's state.
        /// </summary>
        public bool Active { get; set; }
        /// <summary>
        /// True for the tenant that bootstrap admins created before multi-tenancy are assigned to.
        /// Exactly one customer is flagged default; that's how unauthenticated bootstrap logins
        /// know which tenant to provision into.
        /// </summary>
        public bool IsDefault { get; set; }

        /// <summary>
        /// V2 license: the signed license document (JSON) for this customer. Null means the
        /// customer was never licensed, distinct from an invalid or expired card.
        /// </summary>
        public string? LicenseData { get; set; }

        /// <summary>Last time the license validation daemon verified or observed it. Null means never checked.</summary>
        public DateTime? LicenseLastChecked { get; set; }

        /// <summary>
        /// Navigation to this tenant's users; EF fills it only when loaded, so it may be null on a
        /// plain query.
        /// </summary>
        public List<User> Users { get; set; }
    }
}
