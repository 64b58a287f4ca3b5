using System;
using System.Collections.Generic;
using Torridor.Business.DomainEntities.Projects;

namespace Torridor.Business.DomainEntities.OperatingLines
{
    /// <summary>
    /// One execution of the relationship-build algorithm against a project, plus enough
    /// begin-state to revert her later if the user wants to. Always scoped to one project — never
    /// installation-wide. Conflict report entries and per-relationship snapshots
    /// are dependent rows that go away when the run is reverted or cleaned up.
    /// </summary>
    public class RelationshipBuildRun : Versionable
    {
        /// <summary>
        /// Each run belongs to exactly one project.
        /// </summary>
        public Guid ProjectId { get; set; }
        public Project Project { get; set; }

        public DateTime StartedAt { get; set; }
        /// <summary>
        /// Null while the run is still going or did not finish.
        /// </summary>
        public DateTime? CompletedAt { get; set; }

        public BuildRunStatus Status { get; set; }
        /// <summary>
        /// Null unless the run failed.
        /// </summary>
        public string? ErrorMessage { get; set; }

        // Counters surfaced on the client while the run is live (so the user gets a
        // meaningful progress indicator instead of a spinner on a multi-thousand-pair build).
        public int PairsTotal { get; set; }
        /// <summary>
        /// Goes from 0 up to PairsTotal; e.g. 250 of 1000 pairs shows 25%.
        /// </summary>
        public int PairsProcessed { get; set; }

        /// <summary>
        /// Dependent rows removed together with the run.
        /// </summary>
        public List<ConflictReportEntry> ConflictEntries { get; set; }
        public List<RelationshipBuildSnapshot> Snapshots { get; set; }
    }

    /// <summary>
    /// The before-state of one PlacementFeatureRelationship that this build run wrote. Used
    /// during revert to put the storage back as it was and to decide whether the feature's
    /// analysis should be marked stale.
    ///
    /// For a relationship the algorithm created in this run (WasCreated = true), the prior state
    /// is "no row" — revert deletes the new row outright.
    /// For a pre-existing relationship the algorithm modified, snapshot stores PriorValue,
    /// PriorIsUserOverridden, and PriorBuildBatchId — revert sets those columns back.
    /// </summary>
    public class RelationshipBuildSnapshot : Versionable
    {
        /// <summary>
        /// Owning run; snapshots are removed with it.
        /// </summary>
        public Guid BuildRunId { get; set; }
        public RelationshipBuildRun BuildRun { get; set; }

        // Natural key of the relationship: who-vs-who plus the criteria name that tagged it.
        // Stored as denormalised IDs (PesId / EsId) so a snapshot remains useful even if the
        // referenced feature is later deleted.
        public Guid RelationshipId { get; set; }
        public Guid PesId { get; set; }
        public Guid EsId { get; set; }
        public string Criteria { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// True means revert deletes the row; false means revert restores the Prior fields.
        /// </summary>
        public bool WasCreated { get; set; }

        /// <summary>
        /// Prior fields are meaningful only when WasCreated is false.
        /// </summary>
        public string? PriorValue { get; set; }
        public bool PriorIsUserOverridden { get; set; }
        public Guid? PriorBuildBatchId { get; set; }

        // The value the run wrote (both WasCreated and update rows record it).
        public string? NewValue { get; set; }
    }

    /// <summary>
    /// One row of the conflict report produced by a relationship build run. Generated against
    /// the algorithm's snapshot of cell state at the start of the run — not the live database —
    /// so cell edits the user makes after the build do not silently mutate historical reports.
    ///
    /// A "Failure: N operating line conflicts" resolution writes no PesEsCriteria row and
    /// produces no Relationship between the two features. Only single-line wins create
    /// relationships.
    /// </summary>
    public class ConflictReportEntry : Versionable
    {
        /// <summary>
        /// Owning run; entries are removed with it.
        /// </summary>
        public Guid BuildRunId { get; set; }
        public RelationshipBuildRun BuildRun { get; set; }

        public Guid PesId { get; set; }
        public Guid EsId { get; set; }

        /// <summary>
        /// Null when the conflict is tied to no criteria name.
        /// </summary>
        public string? Criteria { get; set; }

        // Operating lines that contributed to the conflicting cell(s).
        // PesLineIds = lines the Pes/To-Target facility owns (P-side of each M2M edge);
        // EsLineIds = lines the Es/From-Target facility owns.
        public Guid[] PesLineIds { get; set; }
        public Guid[] EsLineIds { get; set; }

        /// <summary>
        /// The From/To line pair chosen to settle the conflict.
        /// </summary>
        public Guid ResolvedFromLineId { get; set; }
        public Guid ResolvedToLineId { get; set; }

        public string? ResolvedValue { get; set; }

        /// <summary>
        /// Kind of conflict found.
        /// </summary>
        public ConflictKind Kind { get; set; }

        /// <summary>
        /// Set by the user after reading the entry; the build does not read it.
        /// </summary>
        public bool IsReviewed { get; set; }
    }
}
