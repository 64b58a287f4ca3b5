/*
 * Runs a whole-project relationship reset as an undoable command and keeps the non-Note
 * relationships that existed before it. Do works under a transaction and a project feature lock.
 * It copies those relationships into snapshot entries, calls the operating-line business object's
 * reset, and stores the project id and the entries in the serializer payload before committing.
 * Undo re-adds each entry as a FeatureRelationship with its original id and values, stamps the
 * whole project and marks its analyses stale. Redo runs the reset again. Both notify clients only
 * after a successful commit.
 */
using Torridor.Business.BO;
using Torridor.Business.Services;
using NotificationHub = Torridor.Business.Services.NotificationHub;

namespace Torridor.Business.Commands.OperatingLines;

/// <summary>
/// Undoable whole-project rebuild of the comparison-relationship Value grid. Unlike
/// <see cref="BuildRelationshipsCommand"/>, <see cref="Torridor.Business.BO.IOperatingLineBo.ResetAllRelationships"/>
/// covers every (PES, ES) pair in the host project, not just one Operating Line, so the
/// relationships it replaces are kept as a per-entry snapshot for Undo.
///
/// Target project doubles as the broadcast target.
/// </summary>
public class ResetAllRelationshipsCommand(
    IOperatingLineBo operatingLineBo,
    ICommandSerializer Serializer,
    ITorridorRepository Repository,
    NotificationHub.INotificationService NotificationService,
    IPlacementAnalysisBusinessObject PlacementAnalysisBo) : IResetAllRelationshipsCommand
{
    public IOperatingLineBo OperatingLineBo { get; private set; } = operatingLineBo;
    public ITorridorRepository Repository { get; private set; } = Repository;
    public ICommandSerializer Serializer { get; private set; } = Serializer;
    public NotificationHub.INotificationService NotificationService { get; private set; } = NotificationService;
    public IPlacementAnalysisBusinessObject PlacementAnalysisBo { get; private set; } = PlacementAnalysisBo;

    private const string ProjectIdKey = "host-project";
    private const string SnapshotKey = "relationship-snapshot";

    /// <summary>
    /// Clears every dependency, so any later Do, Undo, Redo or VersionProjectEntities call
    /// dereferences null.
    /// </summary>
    public void Dispose()
    {
        OperatingLineBo = null;
        Serializer = null;
        Repository = null;
        NotificationService = null;
        PlacementAnalysisBo = null;
    }

    /// <summary>
    /// Restoration DTO is just (HostProjectId, Snapshot).
    /// </summary>
    void serializeRestorationDto(Guid HostProjectId, List<FeatureRelationshipSnapshotEntry> snapshot)
    {
        Serializer.SerializeObject(HostProjectId, ProjectIdKey);
        Serializer.SerializeObject(snapshot, SnapshotKey);
    }

    public async Task<CommandResult<Guid>> Do(Guid HostProjectId)
    {
        using var trans = Repository.BeginTransaction("do-reset-all-relationships");
        try
        {
            await Repository.LockProjectFeatures(HostProjectId, interactive: true);

            // Snapshot every non-Note relationship currently in the host project.
            string note = Torridor.Business.DomainEntities.Facilities.RelationshipTypeConstants.Note;

            // ToList runs the query now. Left as a deferred query, it would be evaluated after the
            // reset and capture the post-reset rows instead.
            List<FeatureRelationshipSnapshotEntry> snapshot = Repository.Get<Torridor.Business.DomainEntities.Facilities.FeatureRelationship>()
                .Where(r => r.Pes.HostProjectId == HostProjectId && r.Name != note)
                .Select(r => new FeatureRelationshipSnapshotEntry
                {
                    Id = r.Id,
                    PesId = r.PesId,
                    EsId = r.EsId,
                    Criteria = r.Criteria,
                    Name = r.Name,
                    Value = r.Value,
                    IsUserOverridden = r.IsUserOverridden,
                    BuildBatchId = r.BuildBatchId
                })
                .ToList();

            // The reset runs only after the snapshot is in memory, and inside the same
            // transaction, so a failure rolls back both.
            await OperatingLineBo.ResetAllRelationships(HostProjectId);

            serializeRestorationDto(HostProjectId, snapshot);

            var cmdResult = new CommandResult<Guid>
            {
                Result = HostProjectId,
                CommandType = typeof(IResetAllRelationshipsCommand),
                serializationData = Serializer.SerializationData,
                CommandDescription = $"Reset All Relationships ({snapshot.Count})",
                TargetProjectId = HostProjectId
            };

            await trans.CommitAsync();
            return cmdResult;
        }
        catch
        {
            // A rollback failure is swallowed so that throw; rethrows the original exception.
            try { trans.Rollback(); } catch { }
            throw;
        }
    }

    public async Task Undo()
    {
        Guid HostProjectId = Serializer.DeSerializeObject<Guid>(ProjectIdKey);
        var Snapshot = Serializer.DeSerializeObject<List<FeatureRelationshipSnapshotEntry>>(SnapshotKey);

        // A null or empty snapshot returns before any transaction. No lock, stamp, stale marking
        // or notification follows.
        if (Snapshot == null || !Snapshot.Any())
        {
            return;
        }

        using var trans = Repository.BeginTransaction("undo-reset-all-relationships");
        try
        {
            await Repository.LockProjectFeatures(HostProjectId, interactive: true);

            // Each entry becomes a new entity added with its stored id, endpoints, criteria, name,
            // value, override flag and batch id.
            foreach (var snap in Snapshot)
            {
                Torridor.Business.DomainEntities.Facilities.FeatureRelationship entity = new()
                {
                    Id = snap.Id,
                    PesId = snap.PesId,
                    EsId = snap.EsId,
                    Criteria = snap.Criteria,
                    Name = snap.Name,
                    Value = snap.Value,
                    IsUserOverridden = snap.IsUserOverridden,
                    BuildBatchId = snap.BuildBatchId
                };
                Repository.Add(entity);
            }

            await Repository.SaveChangesAsync();

            // Stamps the whole project rather than collecting touched feature ids as the build-run
            // command does. It runs after SaveChangesAsync and before the commit.
            await Torridor.Business.Services.AnalysisEditStamp.StampWholeProject(
                Repository, HostProjectId, DateTime.UtcNow);
            await PlacementAnalysisBo.MarkProjectAnalysesStaleAsync(HostProjectId);

            await trans.CommitAsync();
        }
        catch
        {
            try { trans.Rollback(); } catch { }
            throw;
        }

        // Sent only after the commit succeeds. The early return for an empty snapshot skips it.
        await NotificationService.NotifyRelationshipsRefreshNeeded(HostProjectId);
    }

    /// <summary>
    /// Re-apply the full-project rebuild. The input is still just (HostProjectId),
    /// so the underlying <see cref="Torridor.Business.BO.IOperatingLineBo.ResetAllRelationships"/>
    /// call is identical to Do.
    /// </summary>
    public async Task Redo()
    {
        Guid HostProjectId = Serializer.DeSerializeObject<Guid>(ProjectIdKey);

        using var trans = Repository.BeginTransaction("redo-reset-all-relationships");
        try
        {
            await Repository.LockProjectFeatures(HostProjectId, interactive: true);
            await OperatingLineBo.ResetAllRelationships(HostProjectId);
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
    /// Version the command's target project. The ids in the per-entry snapshot list
    /// are remapped through the supplied dictionary, and the payload is written again
    /// against the supplied project id.
    /// </summary>
    public string VersionProjectEntities(Guid ProjectId, VersionableSet versionDictionary)
    {
        var Snapshot = Serializer.DeSerializeObject<List<FeatureRelationshipSnapshotEntry>>(SnapshotKey);
        if (Snapshot != null)
        {
            foreach (var entry in Snapshot)
            {
                entry.Id = versionDictionary.GetVersionedId(entry.Id);
                entry.PesId = versionDictionary.GetVersionedId(entry.PesId);
                entry.EsId = versionDictionary.GetVersionedId(entry.EsId);
                if (entry.BuildBatchId.HasValue)
                {
                    entry.BuildBatchId = versionDictionary.GetVersionedId(entry.BuildBatchId.Value);
                }
            }
        }

        serializeRestorationDto(ProjectId, Snapshot);
        return Serializer.SerializationData;
    }
}
