/*
 * Applies operating-line assignments for several features in one transaction, as a command that
 * can be undone and redone. Do turns a null list into an empty one and rejects null entries. It
 * then locks the project's features, loads the existing FeatureOperatingLine rows for all listed
 * features in one query, and builds one original assignment per listed feature. It passes the
 * whole list to AssignFeatures and stores the project id, the new assignments and the originals
 * under three keys. Undo and Redo pass the stored lists whole to AssignFeatures.
 * VersionProjectEntities maps each entry through
 * AssignFeatureOperatingLinesCommand.VersionAssignment.
 */
using Torridor.Business.BO;
using Torridor.Business.Commands;
using Torridor.Business.DomainEntities.OperatingLines;
using Torridor.Business.DTO.OperatingLines;
using Torridor.Business.Exceptions;
using Torridor.Business.Services;

namespace Torridor.Business.Commands.OperatingLines;

public class BulkAssignFeatureOperatingLinesCommand : IDisposable, IBulkAssignFeatureOperatingLinesCommand
{
    public IOperatingLineBo OperatingLineBo { get; private set; }
    public ITorridorRepository Repository { get; private set; }
    public ICommandSerializer Serializer { get; private set; }

    private const string ProjectIdKey = "host-project";
    /// <summary>
    /// Each of these keys holds a whole list; Undo, Redo and VersionProjectEntities read them back.
    /// </summary>
    private const string TemplateAssignmentsKey = "template-assignments";
    private const string OriginalAssignmentsKey = "original-assignments";

    public BulkAssignFeatureOperatingLinesCommand(IOperatingLineBo operatingLineBo, ICommandSerializer Serializer, ITorridorRepository Repository)
    {
        this.OperatingLineBo = operatingLineBo;
        this.Serializer = Serializer;
        this.Repository = Repository;
    }

    public void Dispose()
    {
        this.OperatingLineBo = null;
        this.Serializer = null;
        this.Repository = null;
    }

    /// <summary>
    /// Both lists keep their order. Originals are built from featureIds in the order of
    /// Assignments, so entry i of each list refers to the same feature.
    /// </summary>
    private void serializeRestorationDto(Guid HostProjectId,
        List<FeatureOperatingLineAssignmentDto> template,
        List<FeatureOperatingLineAssignmentDto> original)
    {
        Serializer.SerializeObject<Guid>(HostProjectId, ProjectIdKey);
        Serializer.SerializeObject<List<FeatureOperatingLineAssignmentDto>>(template, TemplateAssignmentsKey);
        Serializer.SerializeObject<List<FeatureOperatingLineAssignmentDto>>(original, OriginalAssignmentsKey);
    }

    public async Task<CommandResult<List<FeatureOperatingLineAssignmentDto>>> Do(Guid HostProjectId,
        List<FeatureOperatingLineAssignmentDto> Assignments)
    {
        // A null list becomes an empty one. Do then still locks, calls AssignFeatures with no
        // entries and returns a command described as "to 0 Feature(s)".
        Assignments = Assignments ?? new List<FeatureOperatingLineAssignmentDto>();
        // One null entry rejects the whole batch before any transaction or lock.
        if (Assignments.Any(a => a == null))
        {
            throw new TorridorValidationException("A relationship group assignment is missing.");
        }

        // If a feature appears twice, its id appears twice here, and each of its two originals
        // gets the feature's full existing id set.
        var featureIds = Assignments.Select(a => a.FeatureId).ToList();

        using (ITorridorDataTransaction trans = Repository.BeginTransaction("do-bulk-assign-feature-operating-lines"))
        {
            try
            {
                await Repository.LockProjectFeatures(HostProjectId, true);

                // One query loads the rows for all listed features, then they are grouped per
                // feature in memory, so the database is not queried once per feature.
                var existing = Repository.Get<DomainEntities.OperatingLines.FeatureOperatingLine>()
                    .Where(a => featureIds.Contains(a.FeatureId))
                    .ToList();

                // Reconstruct original per-feature sets in the same feature order as Assignments.
                var originals = featureIds
                    .Select(fid => new FeatureOperatingLineAssignmentDto
                    {
                        FeatureId = fid,
                        OperatingLineIds = existing.Where(a => a.FeatureId == fid).Select(a => a.OperatingLineId).ToList()
                    })
                    .ToList();

                // All assignments go to the BO in one call inside the same transaction, so any
                // failure rolls back the whole batch.
                await OperatingLineBo.AssignFeatures(HostProjectId, Assignments);

                serializeRestorationDto(HostProjectId, Assignments, originals);

                // The description counts entries, not distinct features. Three assignments give
                // "Bulk Assign Relationship Groups to 3 Feature(s)", even if two of them name the
                // same feature.
                var cmdResult = new CommandResult<List<FeatureOperatingLineAssignmentDto>>
                {
                    Result = Assignments,
                    CommandType = typeof(IBulkAssignFeatureOperatingLinesCommand),
                    serializationData = Serializer.SerializationData,
                    CommandDescription = $"Bulk Assign Relationship Groups to {Assignments.Count} Feature(s)",
                    TargetProjectId = HostProjectId
                };

                // Commit happens only after the restoration data is stored.
                await trans.CommitAsync();
                return cmdResult;
            }
            catch
            {
                // A failing rollback is swallowed so that the original exception is what
                // propagates.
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
        // Read before the transaction opens; each entry holds the full id set its feature had
        // before Do.
        var Originals = Serializer.DeSerializeObject<List<FeatureOperatingLineAssignmentDto>>(OriginalAssignmentsKey);
        using (ITorridorDataTransaction trans = Repository.BeginTransaction("undo-bulk-assign-feature-operating-lines"))
        {
            try
            {
                await Repository.LockProjectFeatures(HostProjectId, true);
                // All originals are reapplied in one call. A feature that had no rows before Do is
                // given an empty id list.
                await OperatingLineBo.AssignFeatures(HostProjectId, Originals);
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
    }

    public async Task Redo()
    {
        var HostProjectId = Serializer.DeSerializeObject<Guid>(ProjectIdKey);
        var Templates = Serializer.DeSerializeObject<List<FeatureOperatingLineAssignmentDto>>(TemplateAssignmentsKey);
        using (ITorridorDataTransaction trans = Repository.BeginTransaction("redo-bulk-assign-feature-operating-lines"))
        {
            try
            {
                await Repository.LockProjectFeatures(HostProjectId, true);
                // Reapplies the stored assignments exactly as Do received them.
                await OperatingLineBo.AssignFeatures(HostProjectId, Templates);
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
    }

    public string VersionProjectEntities(Guid ProjectId, VersionableSet versionDictionary)
    {
        // The lists are mapped in place and then stored again.
        var templates = Serializer.DeSerializeObject<List<FeatureOperatingLineAssignmentDto>>(TemplateAssignmentsKey);
        var originals = Serializer.DeSerializeObject<List<FeatureOperatingLineAssignmentDto>>(OriginalAssignmentsKey);
        // Null entries are skipped inside the shared helper; each non-null entry has its feature
        // id and operating-line ids replaced.
        foreach (var t in templates) AssignFeatureOperatingLinesCommand.VersionAssignment(t, versionDictionary);
        foreach (var o in originals) AssignFeatureOperatingLinesCommand.VersionAssignment(o, versionDictionary);
        // Overwrites all three keys, and ProjectId replaces the stored host project id.
        serializeRestorationDto(ProjectId, templates, originals);
        return Serializer.SerializationData;
    }
}
