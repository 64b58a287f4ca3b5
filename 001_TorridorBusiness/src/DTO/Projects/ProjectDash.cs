/*
 * Groups a project's dashboard data: the project details plus per-criteria violation counts,
 * per-category feature counts, and per-layer feature counts.
 */
using Torridor.Business.DomainEntities;
using Torridor.Common.Units;
using System;
using System.Collections.Generic;

namespace Torridor.Business.DTO.Projects
{
    public class ProjectDash
    {
        public ProjectDetailsDto projectDetails { get; set; }
        /// <summary>
        /// Each ViolationSummary counts violations for one criteria name, and the nested class's
        /// count is also named violations.
        /// </summary>
        public IEnumerable<ViolationSummary> violations { get; set; }
        public IEnumerable<FeatureCatSummary> featureCats { get; set; }
        public IEnumerable<LayerSummary> layerSummaries { get; set; }

        public class ViolationSummary
        {
            public string criteriaName { get; set; }
            public int violations { get; set; }
        }

        public class FeatureCatSummary
        {
            /// <summary>
            /// One row per category and criteria pair, so the same cat can appear once for each
            /// criteria.
            /// </summary>
            public string cat { get; set; }
            public string criteriaName { get; set; }
            public int count { get; set; }
        }

        public class LayerSummary
        {
            public Guid layerId { get; set; }
            public string layerName { get; set; }
            public int featureCount { get; set; }
        }
    }
}
