/*
 * Carries the basic versioned project fields, a per-user wrapper adding role and last-opened time,
 * and a bundle of project, feature, edit and conflict-resolution lists sent together.
 */
using Torridor.Business.DomainEntities;
using Torridor.Common.Units;
using System;
using System.Collections.Generic;

namespace Torridor.Business.DTO.Projects
{
    public class MyProjectInfo
    {
        public ProjectInfo projectInfo { get; set; }               // basic project info
        public ProjectRole projectRole { get; set; }             // user's role within the project
        /// <summary>
        /// Non-nullable, so it holds DateTime.MinValue when never assigned.
        /// </summary>
        public DateTime lastOpened { get; set; }        // last time the user opened the project
    }

    public class ProjectInfo : VersionableInfo
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public UnitSystem DataMeasurementUnits { get; set; }
        public ProjectState Status { get; set; }
        public DateTime DateCreated { get; set; }
        public Guid? CreatedByUserId { get; set; }
    }

    /// <summary>
    /// Project is nullable, so a bundle can carry only features, edits and resolutions; FacesOnly
    /// is a separate flag alongside them.
    /// </summary>
    public class ProjectSegmentationUpate
    {
        public ProjectDetailsDto? Project { get; set; }
        public List<Features.FeatureDetails> Features { get; set; }
        public List<Features.FeatureEdit> Edits { get; set; }
        public List<Features.ConflictResolution> Resolutions { get; set; }
        public bool FacesOnly { get; set; }
    }
}
