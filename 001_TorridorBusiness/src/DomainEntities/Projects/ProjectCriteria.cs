using Torridor.Business.DomainEntities.Users;
using Torridor.Common;
using System;

namespace Torridor.Business.DomainEntities.Projects
{
    /// <summary>
    /// A criteria set enabled on a project, with its own search distance and MaxNeq limit.
    /// </summary>
    public class ProjectCriteria : Versionable
    {
        public string Criteria { get; set; }

        public Project HostProject { get; set; }
        /// <summary>
        /// Many criteria rows can belong to one project.
        /// </summary>
        public Guid HostProjectId { get; set; }

        public string Notes { get; set; }

        /// <summary>
        /// A critera code is not translated to NEWORK code in torridor.
        /// The calculation between two facilities uses this value.
        /// </summary>
        public float MaxNeq { get; set; }

        //Search distance for this criteria
        public float SearchDistance { get; set; }
    }
}
