/*
 * Records one user's request for access to a project: the user's memo and submission time, then
 * the administrator's memo, name and time once handled, the role to grant and the request's
 * status.
 */
using System;
using Torridor.Business.DomainEntities.Users;

namespace Torridor.Business.DomainEntities.Projects
{
    public class ProjectAccessRequest
    {
        public Guid? Id { get; set; }
        public Guid ProjectId { get; set; }
        public Project Project { get; set; }
        public Guid UserId { get; set; }
        public User User { get; set; }

        //memo this user sent with their request
        public string? UserMemo { get; set; }
        public DateTime SubmittedTimestamp { get; set; }

        /// <summary>
        /// Administrator memo during approval and granting of access. </summary>
        public string? AdminMemo { get; set; }
        public string? AdministeredBy { get; set; }
        public DateTime? AdministeredTimestamp { get; set; }
        public ProjectRole InitialRole { get; set; }

        public RequestStatus Status { get; set; }

        /// <summary>
        /// Members start at 1, so an unset Status left at the enum default of 0 matches none of the
        /// named values.
        /// </summary>
        public enum RequestStatus
        {
            Open = 1,
            Accepted = 2,
            Rejected = 3,
            Retracted = 4
        }
    }
}
