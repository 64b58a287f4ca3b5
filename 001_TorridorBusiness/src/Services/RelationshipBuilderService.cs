/*
 * Rebuilds a project's named feature relationships from its encumberance results, one build run
 * per call. RunBuild loads the project's operating lines, line-pair cell values, feature line
 * memberships and criteria once, then walks the distinct PES/ES pairs in fixed-size batches, each
 * in its own locked transaction. For each pair, Resolve picks one line per endpoint, and each
 * criterion's value is looked up by that line pair. The relationship row is then inserted, updated
 * or deleted, with a snapshot of its prior state and a conflict entry where the choice was
 * ambiguous or found no value. Status and progress are saved on the run row and broadcast through
 * EmitStatus at each stage, and after completion the touched features are stamped and placement
 * analyses are marked stale.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Torridor.Business.BO;
using Torridor.Business.DomainEntities.Analysis;
using Torridor.Business.DomainEntities.Facilities;
using Torridor.Business.DomainEntities.OperatingLines;
using Torridor.Business.DomainEntities.Projects;
using Torridor.Business.DTO.OperatingLines;
using Torridor.Business.Services.NotificationHub;

namespace Torridor.Business.Services;

/// <summary>
/// Consumes the <see cref="EncumberanceResult"/> rows of a project to populate / refresh
/// placement relationships.
///
/// One build per call to <see cref="RunBuild"/>. The service flips the
/// <see cref="RelationshipBuildRun"/> row to <see cref="BuildRunStatus.Running"/>
/// at the top and writes a final status (<see cref="BuildRunStatus.Completed"/>,
/// <see cref="BuildRunStatus.Failed"/>, or <see cref="BuildRunStatus.Cancelled"/>)
/// before returning.
/// </summary>
public class RelationshipBuilderService : IRelationshipBuilderService
{
    /// <summary>
    /// Number of distinct pairs handled in each transaction; with 450 pairs the loop runs batches
    /// at offsets 0, 200 and 400, the last holding 50.
    /// </summary>
    private const int PairBatchSize = 200;
    /// <summary>
    /// Progress threshold in counted pairs. A full batch usually counts far more than 50 pairs, so
    /// progress is typically written after every batch; a batch where only 30 pairs survive the
    /// checks waits for the next one unless it is the last.
    /// </summary>
    private const int ProgressEmitEvery = 50;
    /// <summary>
    /// Name stamped on every inserted relationship and used to filter the pre-load, so
    /// relationships with any other name are never read, changed or deleted by a build.
    /// </summary>
    private const string RelationshipName = "R";

    private readonly ITorridorRepository Repo;
    private readonly INotificationService Notifier;
    private readonly IMapper Mapper;
    private readonly ILogger<RelationshipBuilderService> Logger;
    /// <summary>
    /// Called once, after a completed build that wrote at least one relationship row.
    /// </summary>
    private readonly IPlacementAnalysisBusinessObject PlacementAnalysisBo;

    /// <summary>
    /// Initializes a new instance of the <see cref="RelationshipBuilderService"/> class.
    /// </summary>
    public RelationshipBuilderService(ITorridorRepository repo,
        INotificationService notifier,
        IMapper mapper,
        ILogger<RelationshipBuilderService> logger,
        IPlacementAnalysisBusinessObject placementAnalysisBo)
    {
        Repo = repo;
        Notifier = notifier;
        Mapper = mapper;
        Logger = logger;
        PlacementAnalysisBo = placementAnalysisBo;
    }

    /// <inheritdoc />
    public async Task<Guid> RunBuild(Guid projectId, Guid buildRunId, CancellationToken ct)
    {
        // Looked up outside the try block, so an unknown id throws to the caller instead of being
        // recorded as a Failed status.
        var buildRun = await Repo.Get<RelationshipBuildRun>()
            .FirstOrDefaultAsync(r => r.Id == buildRunId, ct);
        if (buildRun == null)
            throw new InvalidOperationException($"RelationshipBuildRun {buildRunId} not found.");

        // Any exception from here on, including OperationCanceledException from the async queries,
        // lands in the outer catch, which records Failed or Cancelled and returns the id rather
        // than rethrowing.
        try
        {
            // Running is saved and broadcast before any analysis query so clients see the build
            // start even if the later loads are slow.
            buildRun.Status = BuildRunStatus.Running;
            buildRun.StartedAt = DateTime.UtcNow;
            Repo.Update(buildRun);
            await Repo.SaveChangesAsync();
            await EmitStatus(projectId, buildRun);

            var hasAnalysis = await Repo.Get<EncumberanceResult>()
                .AnyAsync(e => e.ProjectId == projectId, ct);

            // Without EncumberanceResult rows there are no pairs to process, so the run ends as
            // Failed with a message rather than as an empty Completed run.
            if (!hasAnalysis)
            {
                buildRun.Status = BuildRunStatus.Failed;
                buildRun.ErrorMessage = "No spatial results found - run analysis first";
                buildRun.CompletedAt = DateTime.UtcNow;
                Repo.Update(buildRun);
                await Repo.SaveChangesAsync();
                await EmitStatus(projectId, buildRun);
                return buildRun.Id;
            }

            // Resolver priority and the line-id filter we will use for cell
            // matching, loaded once for the whole build.
            var lines = await Repo.Get<OperatingLine>()
                .Where(l => l.ProjectId == projectId)
                .OrderBy(l => l.Priority)
                .ToListAsync(ct);
            // Line ids absent from this map are given int.MaxValue wherever priority is looked up,
            // so they sort after every known line.
            var linePriority = lines.ToDictionary(l => l.Id, l => l.Priority);
            var lineIds = lines.Select(l => l.Id).ToHashSet();

            // Only cells whose two ends both belong to this project's lines are loaded.
            var allCells = await Repo.Get<OperatingLineCell>()
                .Where(c => lineIds.Contains(c.FromOperatingLineId) &&
                            lineIds.Contains(c.ToOperatingLineId))
                .ToListAsync(ct);

            // Build value lookup using normalized (lower, higher) line ID pair
            // keys. Cell storage may be populated in either direction (UI
            // path fills both halves; seeder fills only one half), so we
            // canonicalize at write time.
            var valueByLinePairKey = new Dictionary<(Guid, Guid, string), string>();
            foreach (var c in allCells)
            {
                // For a cell stored From B To A, where A compares lower than B, the key becomes
                // (A, B, criteria); a cell stored From A To B maps to the same key, and when both
                // halves exist the later one in the list overwrites the earlier.
                var key = c.FromOperatingLineId.CompareTo(c.ToOperatingLineId) <= 0
                    ? (c.FromOperatingLineId, c.ToOperatingLineId, c.Criteria)
                    : (c.ToOperatingLineId, c.FromOperatingLineId, c.Criteria);
                valueByLinePairKey[key] = c.Value;
            }

            // Per-feature line membership.
            var featureLineAssignments = await Repo.Get<FeatureOperatingLine>()
                .Where(a => a.ProjectId == projectId)
                .ToListAsync(ct);
            // Features with no line assignment never appear here, and their pairs are skipped
            // later. Each list is sorted by ascending priority, so element 0 is the feature's best
            // line, which Resolve relies on when the endpoints share no line.
            var linesByFeature = featureLineAssignments
                .GroupBy(a => a.FeatureId)
                .ToDictionary(g => g.Key,
                              g => g.Select(a => a.OperatingLineId)
                                    .OrderBy(id => linePriority.TryGetValue(id, out var p) ? p : int.MaxValue)
                                    .ToList());

            // Active criteria names in index order.
            var criteria = await Repo.Get<ProjectCriteria>()
                .Where(c => c.HostProjectId == projectId)
                .OrderBy(c => c.Index)
                .Select(c => c.Criteria)
                .ToListAsync(ct);

            // Pull the distinct (PES, ES) pairs from the encumberance fact
            // table (EncumberanceResult). The ES is the parent feature of the
            // encumbered face.
            var pairRows = await Repo.Get<EncumberanceResult>(nameof(EncumberanceResult.EsFace))
                .Where(e => e.ProjectId == projectId)
                .Select(e => new
                {
                    e.PesId,
                    EsId = e.EsFace.ParentFeatureId,
                })
                .Distinct()
                .ToListAsync(ct);

            // Distinct collapses several encumbered faces of the same parent feature into one
            // pair. No ordering is applied, so which pairs fall into which batch follows the order
            // the query returns them.
            var orderedPairs = new List<(Guid PesId, Guid EsId)>(pairRows.Count);
            orderedPairs.AddRange(pairRows.Select(p => (p.PesId, p.EsId)));

            // PairsTotal is saved before processing so progress updates have a denominator; it
            // counts every pair, including the ones skipped later.
            buildRun.PairsTotal = orderedPairs.Count;
            buildRun.PairsProcessed = 0;
            Repo.Update(buildRun);
            await Repo.SaveChangesAsync();
            await EmitStatus(projectId, buildRun);

            // Bulk-stamp tracking. Every feature that takes a relationship
            // insert, update or delete on either endpoint joins this set so a
            // single StampFeatures call at the end covers the whole build
            // instead of one save+broadcast per feature row touched.
            var affectedFeatureIds = new HashSet<Guid>();

            // Counts only pairs that pass the live-feature and line checks, so PairsProcessed can
            // end below PairsTotal.
            var pairsTotalProcessed = 0;
            var pairsSinceLastEmit = 0;

            // Each batch commits in its own transaction, so a failure in one batch rolls back only
            // that batch; earlier batches stay committed while the run is marked Failed.
            for (var offset = 0; offset < orderedPairs.Count; offset += PairBatchSize)
            {
                // Cancellation is checked only between batches; a token cancelled during a batch's
                // queries surfaces as an exception handled by the outer catch instead.
                if (ct.IsCancellationRequested)
                {
                    buildRun.Status = BuildRunStatus.Cancelled;
                    buildRun.CompletedAt = DateTime.UtcNow;
                    Repo.Update(buildRun);
                    await Repo.SaveChangesAsync();
                    await EmitStatus(projectId, buildRun);
                    return buildRun.Id;
                }

                var batch = orderedPairs
                    .Skip(offset)
                    .Take(PairBatchSize)
                    .ToList();
                // Every endpoint id in the batch, used both to re-check which features still exist
                // and to pre-load the existing relationships.
                var batchPairKeys = batch.Select(p => p.PesId)
                    .Concat(batch.Select(p => p.EsId))
                    .Distinct()
                    .ToList();

                using (var tx = Repo.BeginTransaction("relationship-build-batch"))
                {
                    try
                    {
                        // Serialize concurrent builds and concurrent edits on this project's
                        // feature graph.
                        await Repo.LockProjectFeatures(projectId);

                        // Drop tracked entities before the re-read so EF Core's
                        // identity resolution cannot substitute stale tracked
                        // instances for the rows we read back.
                        Repo.ClearChangeTracker();

                        // TOCTOU re-read: another writer could have deleted a
                        // feature of this batch since the pairs were read. Skip
                        // those pairs rather than upserting against a ghost.
                        var liveFeatureIds = (await Repo.Get<MapFeature>()
                            .Where(f => f.HostProjectId == projectId && batchPairKeys.Contains(f.Id))
                            .Select(f => f.Id)
                            .ToListAsync(ct)).ToHashSet();

                        // Buffer snapshots, conflicts and deletions until every
                        // pair of the batch is processed.
                        var pendingSnapshots = new List<RelationshipBuildSnapshot>();
                        var pendingConflicts = new List<ConflictReportEntry>();
                        var obsoleteRelationships = new List<FeatureRelationship>();

                        // Pre-load existing rows for the whole batch in one query
                        // instead of round-trips per pairing inside the loop.
                        var batchRelationships = await Repo.Get<FeatureRelationship>()
                            .Where(r => r.Name == RelationshipName
                                && batchPairKeys.Contains(r.PesId)
                                && batchPairKeys.Contains(r.EsId))
                            .ToListAsync(ct);
                        // Keyed by (PesId, EsId, criteria) with null criteria mapped to an empty
                        // string; when several rows share a key, only the first is updated or
                        // deleted. Because the filter matches any PES and ES ids from the batch,
                        // this can also hold rows for cross combinations that are never looked up.
                        var relByPairAndCrit = batchRelationships
                            .GroupBy(r => (r.PesId, r.EsId, r.Criteria ?? string.Empty))
                            .ToDictionary(g => g.Key, g => g.First());

                        // Resolve each pairing inside the batch transaction. All
                        // criteria for a pairing are written in one loop
                        // iteration; rolling back the whole batch on any throw
                        // keeps the relationship table consistent with the
                        // snapshot log.
                        foreach (var pair in batch)
                        {
                            // Pairs whose feature was removed, or whose endpoints have no line
                            // membership, are skipped without counting toward progress.
                            if (!liveFeatureIds.Contains(pair.PesId) ||
                                !liveFeatureIds.Contains(pair.EsId))
                                continue;

                            if (!linesByFeature.TryGetValue(pair.PesId, out var pesLines) || pesLines.Count == 0)
                                continue;
                            if (!linesByFeature.TryGetValue(pair.EsId, out var esLines) || esLines.Count == 0)
                                continue;

                            var (winnerPesLineId, winnerEsLineId, conflict) =
                                Resolve(pesLines, esLines, linePriority);

                            // With no active criteria a pair writes nothing but is still counted
                            // as processed.
                            foreach (var criterion in criteria)
                            {
                                // When Resolve picked a shared line both winners are equal, so the
                                // lookup key is that line paired with itself, for example (L2, L2,
                                // criterion).
                                var canonicalLineOrder = winnerPesLineId.CompareTo(winnerEsLineId) <= 0
                                    ? (a: winnerPesLineId,  b: winnerEsLineId)
                                    : (a: winnerEsLineId, b: winnerPesLineId);

                                string? newValue = null;
                                if (valueByLinePairKey.TryGetValue(
                                        (canonicalLineOrder.a, canonicalLineOrder.b, criterion),
                                        out var raw))
                                {
                                    newValue = raw;
                                }

                                var relKey = (pair.PesId, pair.EsId, criterion);
                                relByPairAndCrit.TryGetValue(relKey, out var existing);

                                // Conflict entries are recorded before the user-override check, so
                                // an ambiguous or valueless pairing is reported even when its
                                // relationship row is left untouched. Example: one line on each
                                // side gives no conflict, and if no cell matches, newValue is null
                                // and the entry is reported as ResolvedToUnrelated.
                                if (conflict != ConflictKind.None || newValue == null)
                                {
                                    var kind = conflict;
                                    if (kind == ConflictKind.None && newValue == null)
                                        kind = ConflictKind.ResolvedToUnrelated;

                                    if (kind != ConflictKind.None)
                                    {
                                        pendingConflicts.Add(new ConflictReportEntry
                                        {
                                            Id = Guid.NewGuid(),
                                            BuildRunId = buildRun.Id,
                                            PesId = pair.PesId,
                                            EsId = pair.EsId,
                                            Criteria = criterion,
                                            PesLineIds = pesLines.ToArray(),
                                            EsLineIds = esLines.ToArray(),
                                            ResolvedFromLineId = winnerPesLineId,
                                            ResolvedToLineId = winnerEsLineId,
                                            ResolvedValue = newValue,
                                            Kind = kind,
                                        });
                                    }
                                }

                                // User-overridden rows are never changed or deleted by a build,
                                // and their features are not added to the stamp set for that
                                // criterion.
                                if (existing != null && existing.IsUserOverridden)
                                    continue;

                                // Nothing to insert and nothing to remove, so the pair's features
                                // are not marked affected for this criterion.
                                if (existing == null && newValue == null)
                                    continue;

                                if (existing == null)
                                {
                                    // Inserted rows carry the run id in BuildBatchId; the snapshot
                                    // records WasCreated with no prior state.
                                    var inserted = new FeatureRelationship
                                    {
                                        Id = Guid.NewGuid(),
                                        PesId = pair.PesId,
                                        EsId = pair.EsId,
                                        Criteria = criterion,
                                        Name = RelationshipName,
                                        Value = newValue,
                                        IsUserOverridden = false,
                                        BuildBatchId = buildRun.Id,
                                    };
                                    Repo.Add(inserted);
                                    pendingSnapshots.Add(new RelationshipBuildSnapshot
                                    {
                                        Id = Guid.NewGuid(),
                                        BuildRunId = buildRun.Id,
                                        RelationshipId = inserted.Id,
                                        PesId = pair.PesId,
                                        EsId = pair.EsId,
                                        Criteria = criterion,
                                        Name = RelationshipName,
                                        WasCreated = true,
                                        PriorValue = null,
                                        PriorIsUserOverridden = false,
                                        PriorBuildBatchId = null,
                                        NewValue = newValue,
                                    });
                                }
                                else if (newValue == null)
                                {
                                    // A missing value on an existing row removes it; the snapshot
                                    // keeps the prior value, override flag and batch id, and the
                                    // delete itself waits until the whole batch is processed.
                                    pendingSnapshots.Add(new RelationshipBuildSnapshot
                                    {
                                        Id = Guid.NewGuid(),
                                        BuildRunId = buildRun.Id,
                                        RelationshipId = existing.Id,
                                        PesId = pair.PesId,
                                        EsId = pair.EsId,
                                        Criteria = criterion,
                                        Name = existing.Name,
                                        WasCreated = false,
                                        PriorValue = existing.Value,
                                        PriorIsUserOverridden = existing.IsUserOverridden,
                                        PriorBuildBatchId = existing.BuildBatchId,
                                        NewValue = null,
                                    });
                                    obsoleteRelationships.Add(existing);
                                }
                                else
                                {
                                    // An existing row takes the new value and the current run id,
                                    // with the prior state kept in the snapshot.
                                    // PriorIsUserOverridden is false here because overridden rows
                                    // were skipped above.
                                    pendingSnapshots.Add(new RelationshipBuildSnapshot
                                    {
                                        Id = Guid.NewGuid(),
                                        BuildRunId = buildRun.Id,
                                        RelationshipId = existing.Id,
                                        PesId = pair.PesId,
                                        EsId = pair.EsId,
                                        Criteria = criterion,
                                        Name = existing.Name,
                                        WasCreated = false,
                                        PriorValue = existing.Value,
                                        PriorIsUserOverridden = existing.IsUserOverridden,
                                        PriorBuildBatchId = existing.BuildBatchId,
                                        NewValue = newValue,
                                    });
                                    existing.Value = newValue;
                                    existing.BuildBatchId = buildRun.Id;
                                    existing.IsUserOverridden = false;
                                    Repo.Update(existing);
                                }

                                // Reached only after an insert, update or delete, so the stamp set
                                // holds just the features whose relationship rows received a
                                // write.
                                affectedFeatureIds.Add(pair.PesId);
                                affectedFeatureIds.Add(pair.EsId);
                            }

                            pairsTotalProcessed++;
                            pairsSinceLastEmit++;
                        }

                        // Deletes, snapshots and conflict entries are added only after the whole
                        // batch is processed, and all go out in the single SaveChangesAsync before
                        // commit.
                        if (obsoleteRelationships.Count > 0)
                            Repo.Delete(obsoleteRelationships);

                        foreach (var s in pendingSnapshots)
                            Repo.Add(s);

                        foreach (var c in pendingConflicts)
                            Repo.Add(c);

                        await Repo.SaveChangesAsync();
                        await tx.CommitAsync();
                    }
                    catch
                    {
                        // Rollback errors are swallowed so the original exception is the one
                        // rethrown to the outer catch.
                        try { tx.Rollback(); } catch { /* ignore */ }
                        throw;
                    }
                }

                // Progress is written when enough pairs have accumulated or on the last batch,
                // where offset + 200 reaches the total, so the final count is saved before
                // completion even when few pairs survived.
                if (pairsSinceLastEmit >= ProgressEmitEvery ||
                    offset + PairBatchSize >= orderedPairs.Count)
                {
                    buildRun.PairsProcessed = pairsTotalProcessed;
                    Repo.Update(buildRun);
                    await Repo.SaveChangesAsync();
                    await EmitStatus(projectId, buildRun);
                    pairsSinceLastEmit = 0;
                }
            }

            // Stamp all touched features (PES and ES endpoints) in one batch.
            if (affectedFeatureIds.Count > 0)
            {
                // Stamping runs in its own transaction after all batches commit, under the same
                // project lock, and StampFeatures receives the whole set in one call.
                using (var stampTx = Repo.BeginTransaction("relationship-build-stamp"))
                {
                    await Repo.LockProjectFeatures(projectId);
                    await AnalysisEditStamp.StampFeatures(
                        Repo,
                        projectId,
                        affectedFeatureIds,
                        DateTime.UtcNow,
                        alsoEditTimestamp: true);
                    await stampTx.CommitAsync();
                }
            }

            // Completed is written and broadcast before staleness is marked, and PairsProcessed is
            // set again so the final count holds even if the last progress write was skipped.
            buildRun.Status = BuildRunStatus.Completed;
            buildRun.CompletedAt = DateTime.UtcNow;
            buildRun.PairsProcessed = pairsTotalProcessed;
            Repo.Update(buildRun);
            await Repo.SaveChangesAsync();
            await EmitStatus(projectId, buildRun);

            // Placement staleness fires HERE — after the relationship build is
            // fully committed and reported complete — so the Completed status
            // reaches clients before the staleness event. A failure here does
            // not fail the build.
            if (affectedFeatureIds.Count > 0)
            {
                try
                {
                    await PlacementAnalysisBo.MarkProjectAnalysesStaleAsync(projectId, null);
                }
                catch (Exception markException)
                {
                    Logger.LogWarning(
                        markException,
                        "Placement staleness after relationship build {0} failed.",
                        buildRun.Id);
                    // Discards whatever the failed staleness call left tracked; the build stays
                    // Completed and the method still returns the run id.
                    Repo.ClearChangeTracker();
                }
            }

            return buildRun.Id;
        }
        catch (Exception ex)
        {
            // The token, not the exception type, decides the outcome: any exception caught after
            // cancellation was requested is recorded as Cancelled with no error message.
            var cancelled = ct.IsCancellationRequested;
            if (!cancelled)
                Logger.LogError(ex, "Unexpected error during relationship build {0} for project {1}.",
                    buildRunId, projectId);
            else
                Logger.LogInformation(ex, "Relationship build {0} cancelled mid-query.", buildRunId);
            try
            {
                // Called before the status write, as after the staleness failure, so pending
                // changes from the failed step are not carried into this save.
                Repo.ClearChangeTracker();
                buildRun.Status = cancelled ? BuildRunStatus.Cancelled : BuildRunStatus.Failed;
                buildRun.ErrorMessage = cancelled
                    ? null
                    : "The relationship build failed unexpectedly. Try again; if it keeps failing, ask your administrator to check the server log.";
                buildRun.CompletedAt = DateTime.UtcNow;
                Repo.Update(buildRun);
                await Repo.SaveChangesAsync();
                await EmitStatus(projectId, buildRun);
            }
            catch (Exception inner)
            {
                // If the status write itself fails, the run row keeps whatever status was last
                // saved; the error is logged and the id is still returned.
                Logger.LogError(inner, "Failed to mark build {0} as Failed.", buildRunId);
            }
            return buildRunId;
        }
    }

    /// <summary>
    /// Tie-break: among the lines shared by both endpoints, the one with the
    /// lowest priority value wins; when either endpoint sits on several lines
    /// this is reported as ConflictKind.BestSharedLine. Without a shared
    /// line the first line of each endpoint wins, and several memberships on
    /// either endpoint surface ConflictKind.TopOfEachAmbiguous.
    /// </summary>
    private static (Guid pesWinner, Guid esWinner, ConflictKind conflict) Resolve(
        List<Guid> pesLines,
        List<Guid> esLines,
        Dictionary<Guid, int> linePriority)
    {
        // Example: PES on L1 (priority 1) and L2 (priority 3), ES on L2 only: shared is [L2], so
        // both winners are L2, and since the PES has two lines the result is BestSharedLine. With
        // PES on [L1] and ES on [L3] nothing is shared and the result is (L1, L3, None).
        var shared = pesLines.Intersect(esLines).ToList();
        if (shared.Count > 0)
        {
            var pick = shared.OrderBy(id => linePriority.TryGetValue(id, out var p) ? p : int.MaxValue).First();
            var ambiguous = pesLines.Count > 1 || esLines.Count > 1;
            return (pick, pick, ambiguous ? ConflictKind.BestSharedLine : ConflictKind.None);
        }

        // Index 0 is the best-priority line because RunBuild sorts each feature's list, and both
        // lists are non-empty since empty ones are skipped before the call.
        return (pesLines[0], esLines[0],
            pesLines.Count > 1 || esLines.Count > 1
                ? ConflictKind.TopOfEachAmbiguous
                : ConflictKind.None);
    }

    /// <summary>
    /// Maps the run to BuildRunDto and broadcasts it for the project; failures are logged as
    /// warnings and swallowed, so a notification problem never aborts the build or changes its
    /// outcome.
    /// </summary>
    private async Task EmitStatus(Guid projectId, RelationshipBuildRun buildRun)
    {
        try
        {
            var dto = Mapper.Map<BuildRunDto>(buildRun);
            await Notifier.NotifyRelationshipBuildStatus(projectId, dto);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex,
                "Failed to emit RelationshipBuildStatus for {0}.", buildRun.Id);
        }
    }
}
