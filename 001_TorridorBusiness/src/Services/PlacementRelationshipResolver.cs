/*
 * Recomputes the stored "R" relationship values between one placement feature and every
 * facility-shape feature in the same project, using a project relationship matrix. ResolveAsync
 * loads the analysis set, the matrix and the existing relationship rows. For each opposing feature
 * that has operating lines, it resolves a forward and a reverse line pair and looks up a code for
 * each criterion. UpsertRelationshipRow turns each code into an insert, update, delete or no-op
 * against an in-memory index of existing rows. All changes are saved and committed in one
 * transaction, and the returned count is the number of rows staged.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Torridor.Business.Analysis.Helpers;
using Torridor.Business.DomainEntities.Facilities;
using Torridor.Business.DomainEntities.OperatingLines;
using Torridor.Business.DomainEntities.PlacementAnalysis;
using Torridor.Business.DomainEntities.Projects;

namespace Torridor.Business.Services
{
    public class PlacementRelationshipResolver : IPlacementRelationshipResolver
    {
        /// <summary>
        /// Every row this class reads, creates or updates carries this name, so relationship rows
        /// under other names are left alone.
        /// </summary>
        private const string RelationshipName = "R";

        private readonly ITorridorRepository Repo;
        private readonly ILogger<PlacementRelationshipResolver> Logger;

        public PlacementRelationshipResolver(ITorridorRepository repo, ILogger<PlacementRelationshipResolver> logger)
        {
            Repo = repo;
            Logger = logger;
        }

        /// <summary>
        /// Throws InvalidOperationException when the set is missing or has no placement feature;
        /// cancellation is honoured by the awaited queries and checked again before each opposing
        /// feature.
        /// </summary>
        public async Task<int> ResolveAsync(Guid placementAnalysisSetId, CancellationToken ct = default)
        {
            // Eager-loads the placement feature's operating line assignments, which supply the
            // placement side's lines below.
            var analysisSet = await Repo.Get<PlacementAnalysisSet>("PlacementFeature.OperatingLineAssignments")
                                        .FirstOrDefaultAsync(s => s.Id == placementAnalysisSetId, ct);

            if (analysisSet == null)
                throw new InvalidOperationException($"PlacementAnalysisSet {placementAnalysisSetId} not found.");

            if (analysisSet.PlacementFeature == null || analysisSet.PlacementFeatureId == null)
                throw new InvalidOperationException($"PlacementAnalysisSet {placementAnalysisSetId} has no placement feature.");

            var placementFeatureId = analysisSet.PlacementFeature.Id;
            var projectId = analysisSet.HostProjectId;

            // Load the relationship matrix, line priorities and feature-to-line map
            var matrix = await RelationshipMatrixHelper.LoadMatrixAsync(Repo, projectId, ct);

            // A feature with no assignments yields an empty list rather than null.
            var placementLines = analysisSet.PlacementFeature.OperatingLineAssignments?
                                    .Select(a => a.OperatingLineId)
                                    .ToList() ?? new List<Guid>();

            // Sort placement lines into priority order
            placementLines = placementLines.OrderBy(id => matrix.LinePriority.TryGetValue(id, out var p) ? p : int.MaxValue).ToList();

            // Get all opposing features...
            var opposingFeatureIds = await Repo.Get<MapFeature>(nameof(MapFeature.Layer))
                                               .Where(f => f.HostProjectId == projectId && f.Layer.LayerType == MapLayerType.FacilityShapes)
                                               .Select(f => f.Id)
                                               .ToListAsync(ct);

            // Indexes existing rows by opposing feature, criteria and direction, with a null
            // criteria keyed as empty; where several rows share a key only the first loaded is
            // kept, so the others are neither updated nor deleted by this run.
            var relIndex = (await Repo.Get<PlacementFeatureRelationship>()
                                      .Where(r => r.PlacementFeatureId == placementFeatureId
                                               && r.Name == RelationshipName)
                                      .ToListAsync(ct))
                               .GroupBy(r => (r.OpposingFeatureId, r.Criteria ?? string.Empty, r.Direction))
                               .ToDictionary(g => g.Key, g => g.First());

            // One batch id is stamped on every row inserted or updated in this run.
            var batchId = Guid.NewGuid();
            var touched = 0;

            using (var trans = Repo.BeginTransaction("placement-relationship-resolve"))
            {
                try
                {
                    // With no placement lines nothing can be resolved, so the transaction is
                    // committed without this run writing any rows and 0 is returned; the
                    // completion message is not logged on this path.
                    if (placementLines.Count == 0)
                    {
                        await Repo.SaveChangesAsync();
                        await trans.CommitAsync();
                        return touched;
                    }

                    foreach (var opposingId in opposingFeatureIds)
                    {
                        // Throwing here happens inside the try, so a cancelled run is rolled back
                        // rather than partly committed.
                        ct.ThrowIfCancellationRequested();

                        // get the operating lines that touch the opposing feature
                        if (!matrix.FeatureToLines.TryGetValue(opposingId, out var opposingLines))
                            continue;
                        // Opposing features absent from the line map, or mapped to no lines, get
                        // no rows written or removed.
                        if (opposingLines.Count == 0)
                            continue;

                        // Determine the resolved pair from each side's perspective.
                        // Forward: placement feature as A, opposing feature as B.
                        // Reverse: opposing feature as A, placement feature as B.
                        var (fwdPrimary, fwdSecondary, _) =
                            RelationshipMatrixHelper.Resolve(placementLines, opposingLines,
                                                             matrix.LinePriority);
                        // Swapping the argument order gives the opposing feature's perspective, so
                        // forward and reverse codes for the same criteria can differ; the third
                        // resolved value is not used.
                        var (revPrimary, revSecondary, _) =
                            RelationshipMatrixHelper.Resolve(opposingLines, placementLines,
                                                             matrix.LinePriority);

                        // UpsertRelationshipRow skips IsUserOverridden rows and deletes where
                        // cellValue is null.
                        foreach (var criteria in matrix.CriteriaList!)
                        {
                            // The code is looked up separately for each criterion, so one opposing
                            // feature can produce up to two row changes per criterion, one for
                            // each direction.
                            var fwdVal = RelationshipMatrixHelper.LookupRelationshipCode(matrix.Matrix,
                                                                                         fwdPrimary,
                                                                                         fwdSecondary,
                                                                                         criteria);

                            var revVal = RelationshipMatrixHelper.LookupRelationshipCode(matrix.Matrix,
                                                                                         revPrimary,
                                                                                         revSecondary,
                                                                                         criteria);

                            // Save to database...
                            touched += UpsertRelationshipRow(placementFeatureId, opposingId, criteria,
                                                             PlacementCalculationDirection.Forward, fwdVal,
                                                             batchId, relIndex);
                            touched += UpsertRelationshipRow(placementFeatureId, opposingId, criteria,
                                                             PlacementCalculationDirection.Reverse, revVal,
                                                             batchId, relIndex);
                        }
                    }

                    // Save and commit transaction changes...
                    await Repo.SaveChangesAsync();
                    // Save precedes commit, so the upserts for this set persist together or, on
                    // any failure, not at all.
                    await trans.CommitAsync();
                }
                catch
                {
                    // A failing rollback is swallowed so that the original exception is the one
                    // rethrown.
                    try { trans.Rollback(); } catch { }
                    throw;
                }
            }

            Logger.LogInformation(
                "Placement relationship resolve completed for set {0}: {1} rows touched (batch {2}).",
                placementAnalysisSetId,
                touched,
                batchId);

            return touched;
        }

        /// <summary>
        /// Returns 1 when it stages an add, update or delete and 0 when it leaves the row alone;
        /// nothing is written here, since the caller's SaveChangesAsync persists the staged
        /// changes.
        /// </summary>
        private int UpsertRelationshipRow(
            Guid placementFeatureId,
            Guid opposingId,
            string criteria,
            PlacementCalculationDirection direction,
            string cellValue,
            Guid batchId,
            Dictionary<(Guid, string, PlacementCalculationDirection), PlacementFeatureRelationship> relIndex)
        {
            var key = (opposingId, criteria, direction);
            relIndex.TryGetValue(key, out var existing);

            // An overridden row keeps its value even when the matrix now gives a different or null
            // code.
            if (existing?.IsUserOverridden == true) return 0;

            // No stored row and no code means there is nothing to insert or remove.
            if (existing == null && cellValue == null) return 0;

            if (existing == null)
            {
                // New rows start as not overridden and are tagged with this run's batch.
                Repo.Add(new PlacementFeatureRelationship
                {
                    Id = Guid.NewGuid(),
                    PlacementFeatureId = placementFeatureId,
                    OpposingFeatureId = opposingId,
                    Criteria = criteria,
                    Name = RelationshipName,
                    Direction = direction,
                    Value = cellValue,
                    IsUserOverridden = false,
                    BuildBatchId = batchId
                });
                return 1;
            }

            if (cellValue == null)
            {
                Repo.Delete(existing);
                return 1;
            }

            // The value and batch id are rewritten even when the value is unchanged, so every
            // matching row still counts as touched.
            existing.Value = cellValue;
            existing.BuildBatchId = batchId;
            existing.IsUserOverridden = false;
            Repo.Update(existing);
            return 1;
        }
    }
}
