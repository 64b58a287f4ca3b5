/*
 * Applies one feature's operating-line assignment as a command that can be undone and redone. Do
 * locks the project's features and reads the feature's current operating-line ids. It then passes
 * the new assignment to the operating-line BO and stores the host project id, the new assignment
 * and the prior one in the serializer under three fixed keys, all before committing. Undo and Redo
 * read those keys back and reapply the prior or the new assignment in their own transactions, so
 * they need the serializer to hold Do's data. VersionProjectEntities maps the stored ids through a
 * VersionableSet and stores them again; its static helper is shared with the bulk command.
 */
using Torridor.Business.BO;
using Torridor.Business.Commands;
using Torridor.Business.DTO.OperatingLines;
using Torridor.Business.Exceptions;
using Torridor.Business.Services;

namespace Torridor.Business.Commands.OperatingLines;

public class AssignFeatureOperatingLinesCommand : IDisposable, IAssignFeatureOperatingLinesCommand
{
    public IOperatingLineBo OperatingLineBo { get; private set; }
    public ITorridorRepository Repository { get; private set; }
    public ICommandSerializer Serializer { get; private set; }

    /// <summary>
    /// Do and VersionProjectEntities write under these keys, and Undo, Redo and
    /// VersionProjectEntities read them back, so changing one would stop earlier stored data from
    /// being found.
    /// </summary>
    private const string ProjectIdKey = "host-project";
    private const string TemplateAssignmentKey = "template-assignment";
    private const string OriginalAssignmentKey = "original-assignment";

    public AssignFeatureOperatingLinesCommand(IOperatingLineBo operatingLineBo, ICommandSerializer Serializer, ITorridorRepository Repository)
    {
        this.OperatingLineBo = operatingLineBo;
        this.Serializer = Serializer;
        this.Repository = Repository;
    }
    /// <summary>
    /// Only drops the references; the injected services are not disposed here.
    /// </summary>
    public void Dispose()
    {
        this.OperatingLineBo = null;
        this.Serializer = null;
        this.Repository = null;
    }

    /// <summary>
    /// VersionProjectEntities calls this again with the same keys, so the versioned values
    /// overwrite what Do stored.
    /// </summary>
    private void serializeRestorationDto(Guid HostProjectId, FeatureOperatingLineAssignmentDto template, FeatureOperatingLineAssignmentDto original)
    {
        Serializer.SerializeObject<Guid>(HostProjectId, ProjectIdKey);
        Serializer.SerializeObject<FeatureOperatingLineAssignmentDto>(template, TemplateAssignmentKey);
        Serializer.SerializeObject<FeatureOperatingLineAssignmentDto>(original, OriginalAssignmentKey);
    }

    public async Task<CommandResult<FeatureOperatingLineAssignmentDto>> Do(Guid HostProjectId, FeatureOperatingLineAssignmentDto Assignment)
    {
        // The check runs before any transaction is opened, so a missing assignment throws with
        // nothing to roll back.
        if (Assignment == null)
        {
            throw new TorridorValidationException("A relationship group assignment is missing.");
        }

        using (ITorridorDataTransaction trans = Repository.BeginTransaction("do-assign-feature-operating-lines"))
        {
            try
            {
                // The lock is taken before the current ids are read, so the snapshot and the new
                // assignment both happen inside the same locked transaction.
                await Repository.LockProjectFeatures(HostProjectId, true);

                // The prior state is every FeatureOperatingLine row for this feature. If the
                // feature has none, the original holds an empty id list, and that empty list is
                // what Undo reapplies.
                var originalIds = Repository.Get<DomainEntities.OperatingLines.FeatureOperatingLine>()
                    .Where(a => a.FeatureId == Assignment.FeatureId)
                    .Select(a => a.OperatingLineId).ToList();

                var original = new FeatureOperatingLineAssignmentDto
                {
                    FeatureId = Assignment.FeatureId,
                    OperatingLineIds = originalIds
                };

                // Wrapped in a one-element list because AssignFeatures takes a list, the same call
                // the bulk command makes.
                await OperatingLineBo.AssignFeatures(HostProjectId, new List<FeatureOperatingLineAssignmentDto> { Assignment });

                // Runs only after AssignFeatures returns, so a failed assignment stores no
                // restoration data.
                serializeRestorationDto(HostProjectId, Assignment, original);

                // serializationData is read after the three keys are written, so the result
                // carries everything Undo and Redo need.
                var cmdResult = new CommandResult<FeatureOperatingLineAssignmentDto>
                {
                    Result = Assignment,
                    CommandType = typeof(IAssignFeatureOperatingLinesCommand),
                    serializationData = Serializer.SerializationData,
                    CommandDescription = "Assign Relationship Groups",
                    TargetProjectId = HostProjectId
                };

                // Commit comes last; an exception at any earlier step rolls back and rethrows.
                await trans.CommitAsync();
                return cmdResult;
            }
            catch
            {
                // A failing rollback is swallowed so that the bare throw rethrows the exception
                // that caused the rollback.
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
        // State is read before the transaction opens, so a missing key fails without starting one.
        var HostProjectId = Serializer.DeSerializeObject<Guid>(ProjectIdKey);
        var Original = Serializer.DeSerializeObject<FeatureOperatingLineAssignmentDto>(OriginalAssignmentKey);
        using (ITorridorDataTransaction trans = Repository.BeginTransaction("undo-assign-feature-operating-lines"))
        {
            try
            {
                await Repository.LockProjectFeatures(HostProjectId, true);
                // Reapplies the id set captured in Do, not a fresh read of the database.
                await OperatingLineBo.AssignFeatures(HostProjectId, new List<FeatureOperatingLineAssignmentDto> { Original });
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
        var Template = Serializer.DeSerializeObject<FeatureOperatingLineAssignmentDto>(TemplateAssignmentKey);
        using (ITorridorDataTransaction trans = Repository.BeginTransaction("redo-assign-feature-operating-lines"))
        {
            try
            {
                await Repository.LockProjectFeatures(HostProjectId, true);
                // Reapplies the assignment exactly as Do stored it.
                await OperatingLineBo.AssignFeatures(HostProjectId, new List<FeatureOperatingLineAssignmentDto> { Template });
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
        var template = Serializer.DeSerializeObject<FeatureOperatingLineAssignmentDto>(TemplateAssignmentKey);
        var original = Serializer.DeSerializeObject<FeatureOperatingLineAssignmentDto>(OriginalAssignmentKey);
        VersionAssignment(template, versionDictionary);
        VersionAssignment(original, versionDictionary);
        // ProjectId replaces the host project id that Do stored, so Undo and Redo afterwards lock
        // and assign in that project.
        serializeRestorationDto(ProjectId, template, original);
        return Serializer.SerializationData;
    }

    /// <summary>
    /// Changes the DTO in place. A null assignment is skipped, and a null id list becomes an empty
    /// one. For example, {F, [A, B]} becomes {F', [A', B']}, where each id is the result of
    /// GetVersionedId.
    /// </summary>
    internal static void VersionAssignment(FeatureOperatingLineAssignmentDto a, VersionableSet versionDictionary)
    {
        if (a == null)
        {
            return;
        }

        a.FeatureId = versionDictionary.GetVersionedId(a.FeatureId);
        a.OperatingLineIds = (a.OperatingLineIds ?? new List<Guid>())
            .Select(id => versionDictionary.GetVersionedId(id)).ToList();

    }
}
