/*
 * Stores one named attribute value under a criteria for a project, implementing ICriteriaAttribute
 * as PlacementFeatureAttribute also does.
 */
using System;

namespace Torridor.Business.DomainEntities.Projects
{
    public class ProjectAttribute : Versionable, ICriteriaAttribute
    {
        public string Criteria { get; set; }

        public string Name { get; set; }

        public string Value { get; set; }

        public Project HostProject { get; set; }
        public Guid HostProjectId { get; set; }
    }
}
