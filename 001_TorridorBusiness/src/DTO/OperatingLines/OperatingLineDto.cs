using System;
using System.Collections.Generic;

namespace Torridor.Business.DTO.OperatingLines
{
    public class OperatingLineDto : VersionableInfo
    {
        public Guid ProjectId { get; set; }
        public string? Name { get; set; }
        /// <summary>
        /// Used to order the lines.
        /// </summary>
        public int Priority { get; set; }

        // Count of features that reference this line.
        public int FeatureCount { get; set; }
    }

    public class OperatingLineCellDto : VersionableInfo
    {
        /// <summary>
        /// Each cell holds a value per criteria for an ordered pair of operating lines.
        /// </summary>
        public Guid FromId { get; set; }
        public Guid ToId { get; set; }
        public string? Criteria { get; set; }
        public string? Value { get; set; }
    }

    /// <summary>
    /// Replacement-set payload for a single feature's operating line assignments.
    /// </summary>
    public class FeatureOperatingLineAssignmentDto
    {
        public Guid FeatureId { get; set; }
        /// <summary>
        /// This replaces every assignment of the feature. An empty list clears them all, and a
        /// repeated id may create duplicate rows.
        /// </summary>
        public List<Guid> OperatingLineIds { get; set; }
    }
}
