/*
 * Records and reverses a relationship build run whose effects are already stored as
 * RelationshipBuildSnapshot rows keyed by a build run id. Do changes no relationships: it counts
 * the run's snapshot rows for the description and saves the project id and run id in the
 * serializer payload. Undo and Redo read those ids back and lock the project's features inside a
 * transaction. They then walk every snapshot row to delete, restore or rewrite the matching
 * FeatureRelationship, save, stamp the touched features, mark the project's placement analyses
 * stale and commit. Clients are notified only after a successful commit. VersionProjectEntities
 * rewrites the payload for a project copy by remapping the run id.
 */
using Microsoft.Extensions.Logging;
using Torridor.Business.BO;
using Torridor.Business.Services;
using NotificationHub = Torridor.Business.Services.NotificationHub;

namespace Torridor.Business.Commands.OperatingLines;

/// <summary>
/// Undoable wrapper around <see cref="Torridor.Business.BO.IOperatingLineBo.BuildRelationshipsForOperatingLine"/>.
///
/// Undo/Redo apply/revert the whole "build batch" atomically — the
/// <see cref="Repository"/>.<see cref="ITorridorRepository.LockProjectFeatures"/> call at the
/// top of each branch is the writer lock against the rest of the project, and the
/// transaction's rollback unwinds any partial application on failure so the DB never sits
/// in a half-undone state.
///
/// Both branches end with <c>NotificationService.NotifyRelationshipsRefreshNeeded</c>
/// for the target project.
/// </summary>
public class BuildRelationshipsCommand(
    ICommandSerializer Serializer,
    ITorridorRepository Repository,
    NotificationHub.INotificationService NotificationService,
    Microsoft.Extensions.Logging.ILogger<BuildRelationshipsCommand> Logger,
    IPlacementAnalysisBusinessObject PlacementAnalysisBo) : IBuildRelationshipsCommand
{
    public ITorridorRepository Repository { get; private set; } = Repository;
    public ICommandSerializer Serializer { get; private set; } = Serializer;
    public NotificationHub.INotificationService NotificationService { get; private set; } = NotificationService;
    public Microsoft.Extensions.Logging.ILogger<BuildRelationshipsCommand> Logger { get; private set; } = Logger;
    public IPlacementAnalysisBusinessObject PlacementAnalysisBo { get; private set; } = PlacementAnalysisBo;

    /// <summary>
    /// Payload keys. Undo, Redo and VersionProjectEntities read back with the same strings that
    /// serializeRestorationDto writes.
    /// </summary>
    private const string ProjectIdKey = "host-project";
    private const string BuildRunIdKey = "build-run-id";

    /// <summary>
    /// Clears every dependency. Apart from the null-conditional logger calls, any later Undo or
    /// Redo dereferences null.
    /// </summary>
    public void Dispose()
    {
        Serializer = null;
        Repository = null;
        NotificationService = null;
        Logger = null;
        PlacementAnalysisBo = null;
    }

    /// <summary>
    /// Restoration DTO captures only what's needed to look up the snapshot rows for
    /// this build run on Undo/Redo:
    /// <list type="bullet">
    /// <item><description><c>HostProjectId</c> — broadcast target + lock target.</description></item>
    /// <item><description><c>BuildRunId</c> — selects the snapshot rows.</description></item>
    /// </list>
    /// </summary>
    void serializeRestorationDto(Guid HostProjectId, Guid BuildRunId)
    {
        Serializer.SerializeObject(HostProjectId, ProjectIdKey);
        Serializer.SerializeObject(BuildRunId, BuildRunIdKey);
    }

    /// <summary>
    /// Do opens no transaction and takes no lock. The count covers every snapshot row with this run
    /// id, so 12 rows give "Build Relationships (12)". Task.FromResult lets this synchronous work
    /// satisfy the async signature.
    /// </summary>
    public async Task<CommandResult<Guid>> Do(Guid HostProjectId, Guid BuildRunId)
    {

        int snapCount = Repository.Get<Torridor.Business.DomainEntities.OperatingLines.RelationshipBuildSnapshot>().Count(s => s.BuildRunId == BuildRunId);

        serializeRestorationDto(HostProjectId, BuildRunId);

        var cmdResult = new CommandResult<Guid>
        {
            Result = BuildRunId,
            CommandType = typeof(IBuildRelationshipsCommand),
            serializationData = Serializer.SerializationData,
            CommandDescription = $"Build Relationships ({snapCount})",
            TargetProjectId = HostProjectId
        };
        return await Task.FromResult(cmdResult);
    }

    public async Task Undo()
    {
        Guid HostProjectId = Serializer.DeSerializeObject<Guid>(ProjectIdKey);
        Guid BuildRunId = Serializer.DeSerializeObject<Guid>(BuildRunIdKey);
        // The logger is called through ?., so a null logger just skips logging.
        Logger?.LogInformation("BuildRelationshipsCommand.Undo project={0} buildRun={1}", HostProjectId, BuildRunId);

        using var trans = Repository.BeginTransaction("undo-build-relationships");

        try
        {
            await Repository.LockProjectFeatures(HostProjectId, interactive: true);

            // ToList materializes the run's rows first, so the loop works on a fixed list while it
            // issues its own deletes, reads and adds.
            var snapshots = Repository.Get<Torridor.Business.DomainEntities.OperatingLines.RelationshipBuildSnapshot>()
                .Where(s => s.BuildRunId == BuildRunId)
                .ToList();

            // Diagnostic: how many snapshots have WasCreated=true (need delete) vs false
            // (need restore).
            int createdCount = snapshots.Count(s => s.WasCreated);
            // Counts are only logged. For example, 10 snapshots with 3 marked WasCreated log 3
            // created and 7 updated.
            int updatedCount = snapshots.Count - createdCount;
            Logger?.LogInformation("BuildRelationshipsCommand.Undo loaded {0} snapshots ({1} created, {2} updated)",
                snapshots.Count, createdCount, updatedCount);

            // A set, so a feature appearing in several pairs is stamped once. Pairs (A,B) and
            // (A,C) give {A,B,C}.
            var touchedFeatureIds = new HashSet<Guid>();

            foreach (var snap in snapshots)
            {
                if (snap.WasCreated)
                {
                    // Build created this relationship — undo deletes it.
                    await Repository.DeleteFromQuery<Torridor.Business.DomainEntities.Facilities.FeatureRelationship>(r => r.Id == snap.RelationshipId);
                }
                else
                {
                    // Build updated an existing relationship — undo restores prior state.
                    Torridor.Business.DomainEntities.Facilities.FeatureRelationship? existing = Repository.Get<Torridor.Business.DomainEntities.Facilities.FeatureRelationship>().FirstOrDefault(r => r.Id == snap.RelationshipId);

                    // If the row no longer exists, it is recreated with the snapshot's id,
                    // endpoints, criteria and name, plus the prior value, override flag and batch
                    // id. Either branch therefore leaves the row holding its prior values.
                    if (existing == null)
                    {
                        Torridor.Business.DomainEntities.Facilities.FeatureRelationship reinsert = new()
                        {
                            Id = snap.RelationshipId,
                            PesId = snap.PesId,
                            EsId = snap.EsId,
                            Criteria = snap.Criteria,
                            Name = snap.Name,
                            Value = snap.PriorValue,
                            IsUserOverridden = snap.PriorIsUserOverridden,
                            BuildBatchId = snap.PriorBuildBatchId
                        };
                        Repository.Add(reinsert);
                    }
                    else
                    {
                        // Only the value, override flag and batch id are restored. PesId, EsId,
                        // Criteria and Name of the existing row are left as they are.
                        existing.Value = snap.PriorValue;
                        existing.IsUserOverridden = snap.PriorIsUserOverridden;
                        existing.BuildBatchId = snap.PriorBuildBatchId;
                        Repository.Update(existing);
                    }
                }

                // Both endpoints are recorded for every snapshot, whichever branch ran.
                touchedFeatureIds.Add(snap.PesId);
                touchedFeatureIds.Add(snap.EsId);
            }

            // Flushes the tracked adds and updates inside the still-open transaction, before
            // stamping and stale marking run.
            await Repository.SaveChangesAsync();

            // A run with no snapshot rows skips stamping and stale marking, but still commits and
            // notifies.
            if (touchedFeatureIds.Any())
            {
                await Torridor.Business.Services.AnalysisEditStamp.StampFeatures(
                    Repository, HostProjectId, touchedFeatureIds, DateTime.UtcNow, alsoEditTimestamp: true);
                await PlacementAnalysisBo.MarkProjectAnalysesStaleAsync(HostProjectId);
            }

            await trans.CommitAsync();
        }
        catch
        {
            // A rollback failure is swallowed so that throw; rethrows the original exception, not
            // the rollback's.
            try { trans.Rollback(); } catch { }
            throw;
        }

        // The notification sits after the commit and outside the try, so it is sent only once the
        // change has committed. A failure here cannot roll that change back.
        await NotificationService.NotifyRelationshipsRefreshNeeded(HostProjectId);
    }

    public async Task Redo()
    {
        Guid HostProjectId = Serializer.DeSerializeObject<Guid>(ProjectIdKey);
        Guid BuildRunId = Serializer.DeSerializeObject<Guid>(BuildRunIdKey);

        using var trans = Repository.BeginTransaction("redo-build-relationships");

        try
        {
            await Repository.LockProjectFeatures(HostProjectId, interactive: true);

            var snapshots = Repository.Get<Torridor.Business.DomainEntities.OperatingLines.RelationshipBuildSnapshot>()
                .Where(s => s.BuildRunId == BuildRunId)
                .ToList();

            var touchedFeatureIds = new HashSet<Guid>();

            foreach (var snap in snapshots)
            {
                // The current row is looked up once before branching, since every branch needs it.
                Torridor.Business.DomainEntities.Facilities.FeatureRelationship? existing = Repository.Get<Torridor.Business.DomainEntities.Facilities.FeatureRelationship>().FirstOrDefault(r => r.Id == snap.RelationshipId);

                // A created relationship is re-applied as an upsert. It gets NewValue, the
                // override flag is cleared and BuildBatchId is set to this run's id.
                if (snap.WasCreated)
                {
                    // Re-apply create.
                    if (existing == null)
                    {
                        Torridor.Business.DomainEntities.Facilities.FeatureRelationship fresh = new()
                        {
                            Id = snap.RelationshipId,
                            PesId = snap.PesId,
                            EsId = snap.EsId,
                            Criteria = snap.Criteria,
                            Name = snap.Name,
                            Value = snap.NewValue,
                            IsUserOverridden = false,
                            BuildBatchId = BuildRunId
                        };
                        Repository.Add(fresh);
                    }
                    else
                    {
                        existing.Value = snap.NewValue;
                        existing.IsUserOverridden = false;
                        existing.BuildBatchId = BuildRunId;
                        Repository.Update(existing);
                    }
                }
                else
                {
                    // For a row the build updated, a null NewValue means it ends absent. An
                    // existing row is deleted; if none exists, nothing happens.
                    if (snap.NewValue == null)
                    {
                        if (existing != null) Repository.Delete(existing);
                    }
                    else if (existing == null)
                    {
                        Torridor.Business.DomainEntities.Facilities.FeatureRelationship fresh = new()
                        {
                            Id = snap.RelationshipId,
                            PesId = snap.PesId,
                            EsId = snap.EsId,
                            Criteria = snap.Criteria,
                            Name = snap.Name,
                            Value = snap.NewValue,
                            IsUserOverridden = false,
                            BuildBatchId = BuildRunId
                        };
                        Repository.Add(fresh);
                    }
                    else
                    {
                        existing.Value = snap.NewValue;
                        existing.IsUserOverridden = false;
                        existing.BuildBatchId = BuildRunId;
                        Repository.Update(existing);
                    }
                }

                // Both endpoints are recorded for every snapshot, as in Undo.
                touchedFeatureIds.Add(snap.PesId);
                touchedFeatureIds.Add(snap.EsId);
            }

            // Saves, then stamps and marks stale in the same order as Undo, all before the commit.
            await Repository.SaveChangesAsync();

            if (touchedFeatureIds.Any())
            {
                await Torridor.Business.Services.AnalysisEditStamp.StampFeatures(
                    Repository, HostProjectId, touchedFeatureIds, DateTime.UtcNow, alsoEditTimestamp: true);
                await PlacementAnalysisBo.MarkProjectAnalysesStaleAsync(HostProjectId);
            }

            await trans.CommitAsync();
        }
        catch
        {
            try { trans.Rollback(); } catch { }
            throw;
        }

        await NotificationService.NotifyRelationshipsRefreshNeeded(HostProjectId);
    }

    /// <summary>
    /// Version the command's target project. The build run id is remapped through the
    /// supplied dictionary, and the payload is written again against the supplied
    /// project id.
    /// </summary>
    public string VersionProjectEntities(Guid ProjectId, VersionableSet versionDictionary)
    {
        Guid HostProjectId = Serializer.DeSerializeObject<Guid>(ProjectIdKey);
        Guid BuildRunId = Serializer.DeSerializeObject<Guid>(BuildRunIdKey);

        Guid versionedBuildRunId = versionDictionary.GetVersionedId(BuildRunId);

        serializeRestorationDto(ProjectId, versionedBuildRunId);
        return Serializer.SerializationData;
    }
}
