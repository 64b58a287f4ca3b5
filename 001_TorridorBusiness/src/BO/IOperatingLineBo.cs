using Torridor.Business.DTO.OperatingLines;

namespace Torridor.Business.BO
{
    // One operating-line table per project. Lines/cells/penalties are versionable
    // (undo/redo/commit flow through feature commands used by the table editor);
    // the per-feature assignment is a versionable entity resolved in the feature
    // DTO conversion.
    public interface IOperatingLineBo
    {
        /// <summary>
        /// Loads the whole editor state for the project's single operating-line table.
        /// </summary>
        Task<OperatingLineEditorState> GetForProject(Guid ProjectId);

        // Lines: create and/or update in one call (the table editor flushes both the
        // new rows and edited rows together on every mutation).
        Task<List<OperatingLineDto>> UpsertLines(Guid ProjectId, List<OperatingLineDto> Lines);
        /// <summary>
        /// Deleting a line also removes its cells, so they have no separate delete call.
        /// </summary>
        Task DeleteLine(Guid HostProjectId, Guid LineId);

        // Matrix cells and sitings. Cells keyed by (FeatureOperatingLineTypeId, LineId).
        Task<List<OperatingLineCellDto>> UpsertCells(Guid HostProjectId, List<OperatingLineCellDto> Cells);

        // Feature assignment.
        Task AssignFeatures(Guid HostProjectId, List<FeatureOperatingLineAssignmentDto> Assignments);

        /// <summary>
        /// Clear, reset and prune mirror the overrides-only clear, the full wipe and removal of
        /// cells left without a line.
        /// </summary>
        Task ClearOverrides(Guid ProjectId);
        Task ResetAllRelationships(Guid ProjectId);
        Task PruneOrphanCells(Guid ProjectId);

        // Review state for a conflict row / the whole build run.
        Task SetConflictReviewed(Guid EntryId, bool Reviewed);
        Task ResetBuildRunReviewed(Guid BuildRunId);
    }
}
