using System;
using System.Collections.Generic;
using Torridor.Business.DomainEntities.Analysis;
using Torridor.Business.DomainEntities.Projects;

namespace Torridor.Business.DomainEntities.PlacementAnalysis
{
    /// <summary>
    /// One placement analysis within a project, with its status, run times and results.
    /// </summary>
    public class PlacementAnalysisSet
    {
        /// <summary>
        /// Assigned on construction, so a new set has an id before it is saved.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();

        public string Name { get; set; }

        public Guid HostProjectId { get; set; }

        public Project HostProject { get; set; }

        public AnalysisSet.AnalysisStatus Status { get; set; }

        /// <summary>
        /// Null until the set is assigned to a batch.
        /// </summary>
        public int? BatchId { get; set; }

        public DateTime RequestDate { get; set; }

        /// <summary>
        /// StartDate and EndDate stay null until the run starts and ends.
        /// </summary>
        public DateTime? StartDate { get; set; }

        public DateTime? EndDate { get; set; }

        public string? PlacementRendererDef { get; set; }

        public virtual List<PlacementCalculationResult> CalculationResults { get; set; }

        /// <summary>
        /// The snapshot feature analysed; null until one is attached.
        /// </summary>
        public Guid? PlacementFeatureId { get; set; }

        public PlacementFeature PlacementFeature { get; set; }

        /// <summary>
        /// Timestamp of the most recent project-edit command, captured at the most recent
        /// analysis compute and at load. Null until the first compute has completed.
        /// </summary>
        public DateTime? LastProjectEditTimestamp { get; set; }

        /// <summary>
        /// True when at least one map feature has been edited after this analysis's last compute.
        /// </summary>
        public bool IsStale { get; set; }
    }
}
