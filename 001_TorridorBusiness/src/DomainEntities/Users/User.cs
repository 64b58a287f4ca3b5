using Torridor.Business.DomainEntities.Projects;
using System;
using System.Collections.Generic;
using Torridor.Common;
using Torridor.Common.Units;
using static Torridor.Business.DomainEntities.Users.Login;

namespace Torridor.Business.DomainEntities.Users
{
    /// <summary>
    /// A person in the system, bound to one tenant through CustomerId and to projects through
    /// ProjectUser rows.
    /// </summary>
    public class User
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string? Email { get; set; }
        /// <summary>
        /// Unit system shown to this user by default; projects keep their own DataMeasurementUnits.
        /// </summary>
        public UnitSystem DefaultUnits { get; set; }

        /// <summary>
        /// System-wide role; Administrator changes which customer counts as effective for a
        /// request.
        /// </summary>
        public SystemRole SystemRole { get; set; }

        public DateTime DateCreated { get; set; }
        public UserState Status { get; set; }
        public string? Organization { get; set; }

        /// <summary>
        /// Per-project memberships, each carrying its own ProjectRole, so a user can hold different
        /// roles in different projects.
        /// </summary>
        public List<ProjectUser> Projects { get; set; }

        /// <summary>
        /// A user may have several logins, one per account type or identity.
        /// </summary>
        public List<Login> Logins { get; set; }

        //the requests that this user has created to access a project(s)
        public List<Projects.ProjectAccessRequest> AccessRequests { get; set; }

        /// <summary>
        /// Mandatory tenant reference; every user belongs to exactly one customer.
        /// The effective customer for a request is the user's own CustomerId for ordinary
        /// users, or the admin's current SwitchCustomerId when SystemRole is Administrator.
        /// </summary>
        public Guid CustomerId { get; set; }
        /// <summary>
        /// Navigation for CustomerId; may be null when not loaded even though CustomerId is always
        /// set.
        /// </summary>
        public Customer Customer { get; set; }
    }
}
