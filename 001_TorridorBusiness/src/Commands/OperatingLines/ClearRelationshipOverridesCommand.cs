/*
 * Clears the user overrides on a project's feature relationships, as a command that can be undone
 * and redone. Do locks the project's features and records the id of each relationship in the
 * project whose IsUserOverridden flag is set. It then calls ClearOverrides on the BO and stores
 * the project id and that snapshot. Undo sets the flag back to true on the recorded relationships
 * through the repository, and Redo calls ClearOverrides again. Undo and Redo each send a
 * relationships-refresh notification after their transaction commits.
 */
using Torridor.Business.BO;
using Torridor.Business.Commands;
using Torridor.Business.DomainEntities.Facilities;
using Torridor.Business.Services;
using Torridor.Business.Services.NotificationHub;

namespace Torridor.Business.Commands.OperatingLines;

/// <summary>
/// One row of the snapshot Do takes. Do builds rows only for relationships whose flag is set, so
/// IsUserOverridden is true in every row Do creates.
/// </summary>
public class OverrideSnapshotEntry
{
    public Guid RelationshipId { get; set; }
    public bool IsUserOverridden { get; set; }
}

public class ClearRelationshipOverridesCommand : IDisposable, IClearRelationshipOverridesCommand
{
    public IOperatingLineBo OperatingLineBo { get; private set; }
    public ITorridorRepository Repository { get; private set; }
    public ICommandSerializer Serializer { get; private set; }
    public INotificationService NotificationService { get; private set; }

    private const string ProjectIdKey = "host-project";
    /// <summary>
    /// Undo and VersionProjectEntities read this key; it holds the list of OverrideSnapshotEntry.
    /// </summary>
    private const string SnapshotKey = "override-snapshot";

    public ClearRelationshipOverridesCommand(IOperatingLineBo operatingLineBo, ICommandSerializer Serializer, ITorridorRepository Repository, INotificationService NotificationService)
    {
        this.OperatingLineBo = operatingLineBo;
        this.Serializer = Serializer;
        this.Repository = Repository;
        this.NotificationService = NotificationService;
    }

    public void Dispose()
    {
        this.OperatingLineBo = null;
        this.Serializer = null;
        this.Repository = null;
        this.NotificationService = null;
    }

    /// <summary>
    /// VersionProjectEntities calls this again, so the versioned ids and new project id overwrite
    /// what Do stored.
    /// </summary>
    private void serializeRestorationDto(Guid HostProjectId, List<OverrideSnapshotEntry> snapshot)
    {
        Serializer.SerializeObject<Guid>(HostProjectId, ProjectIdKey);
        Serializer.SerializeObject<List<OverrideSnapshotEntry>>(snapshot, SnapshotKey);
    }

    public async Task<CommandResult<Guid>> Do(Guid HostProjectId)
    {
        using (ITorridorDataTransaction trans = Repository.BeginTransaction("do-clear-relationship-overrides"))
        {
            try
            {
                await Repository.LockProjectFeatures(HostProjectId, true);

                // Only this project's overridden relationships are recorded. Relationships without
                // an override need nothing restored, so they are left out.
                var snapshot = Repository.Get<FeatureRelationship>()
                    .Where(r => r.Pes.HostProjectId == HostProjectId && r.IsUserOverridden)
                    .Select(r => new OverrideSnapshotEntry { RelationshipId = r.Id, IsUserOverridden = r.IsUserOverridden })
                    .ToList();

                // The snapshot is taken before this call; taken afterward, it would find no
                // overridden relationships.
                await OperatingLineBo.ClearOverrides(HostProjectId);

                serializeRestorationDto(HostProjectId, snapshot);

                // The result is the project id itself. The description shows the snapshot count,
                // e.g. four overridden relationships give "Clear Relationship Overrides (4)".
                var cmdResult = new CommandResult<Guid>
                {
                    Result = HostProjectId,
                    CommandType = typeof(IClearRelationshipOverridesCommand),
                    serializationData = Serializer.SerializationData,
                    CommandDescription = $"Clear Relationship Overrides ({snapshot.Count})",
                    TargetProjectId = HostProjectId
                };

                await trans.CommitAsync();
                return cmdResult;
            }
            catch
            {
                try
                {
                    trans.Rollback();
                }
                catch
                { }
                throw;
            }
        }
    }

    public async Task Undo()
    {
        var HostProjectId = Serializer.DeSerializeObject<Guid>(ProjectIdKey);
        var Snapshot = Serializer.DeSerializeObject<List<OverrideSnapshotEntry>>(SnapshotKey);
        // With an empty or missing snapshot, Undo returns before opening a transaction and sends
        // no notification.
        if (Snapshot == null || !Snapshot.Any())
        {
            return;
        }

        using (ITorridorDataTransaction trans = Repository.BeginTransaction("undo-clear-relationship-overrides"))
        {
            try
            {
                await Repository.LockProjectFeatures(HostProjectId, true);

                var ids = Snapshot.Select(s => s.RelationshipId).ToList();
                // Relationships deleted since Do are not found, so they are skipped and raise no
                // error.
                var rels = Repository.Get<FeatureRelationship>().Where(r => ids.Contains(r.Id)).ToList();
                foreach (var rel in rels)
                {
                    // Setting true matches the stored flag, which is true for every row Do
                    // records.
                    rel.IsUserOverridden = true;
                    Repository.Update<FeatureRelationship>(rel);
                }
                // The updates are saved inside the transaction, so the rollback below also
                // discards them.
                await Repository.SaveChangesAsync();
                await trans.CommitAsync();
            }
            catch
            {
                try
                {
                    trans.Rollback();
                }
                catch
                { }
                throw;
            }
        }

        // Runs after the using block, so it is reached only after a successful commit; an
        // exception skips it.
        await NotificationService.NotifyRelationshipsRefreshNeeded(HostProjectId);
    }

    public async Task Redo()
    {
        // Redo takes no new snapshot. Relationships overridden after Do are also cleared here, but
        // a later Undo restores only the relationships Do recorded.
        var HostProjectId = Serializer.DeSerializeObject<Guid>(ProjectIdKey);
        using (ITorridorDataTransaction trans = Repository.BeginTransaction("redo-clear-relationship-overrides"))
        {
            try
            {
                await Repository.LockProjectFeatures(HostProjectId, true);
                // Same operation as Do.
                await OperatingLineBo.ClearOverrides(HostProjectId);
                await trans.CommitAsync();
            }
            catch
            {
                try
                {
                    trans.Rollback();
                }
                catch
                { }
                throw;
            }
        }

        // Sent only after Redo's transaction commits.
        await NotificationService.NotifyRelationshipsRefreshNeeded(HostProjectId);
    }

    public string VersionProjectEntities(Guid ProjectId, VersionableSet versionDictionary)
    {
        var snapshot = Serializer.DeSerializeObject<List<OverrideSnapshotEntry>>(SnapshotKey);
        // A null snapshot is written back as null; otherwise each relationship id is replaced in
        // place.
        if (snapshot != null)
        {
            foreach (var entry in snapshot)
            {
                entry.RelationshipId = versionDictionary.GetVersionedId(entry.RelationshipId);
            }
        }
        // ProjectId replaces the stored host project id that Undo and Redo lock and notify on.
        serializeRestorationDto(ProjectId, snapshot);
        return Serializer.SerializationData;
    }
}

public class FeatureRelationshipSnapshotEntry
{
    public Guid Id { get; set; }
    public Guid PesId { get; set; }
    public Guid EsId { get; set; }
    public string Criteria { get; set; }
    public string Name { get; set; }
    public string Value { get; set; }
    public bool IsUserOverridden { get; set; }
    public Guid? BuildBatchId { get; set; }
}
