/*
 * Joins a user to a project with the user's role there and optional last access time;
 * Project.Users and User.Projects hold these rows.
 */
using Torridor.Business.DomainEntities.Projects;
using System;

namespace Torridor.Business.DomainEntities.Users
{
    public class ProjectUser
    {
        public Guid Id { get; set; }
        public User User { get; set; }
        public Guid UserId { get; set; }

        public Project Project { get; set; }
        public Guid ProjectId { get; set; }

        public ProjectRole Role { get; set; }

        public DateTime? LastProjectAccess { get; set; }
    }
}
