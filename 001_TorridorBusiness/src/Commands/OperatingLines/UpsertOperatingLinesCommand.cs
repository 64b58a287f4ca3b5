/*
 * Applies a batch of relationship-group line deletions and upserts for one project as an undoable
 * command, each step in a repository transaction after locking the project's features. Do
 * snapshots every existing line, plus the assignments and cells that reference a deleted line,
 * then deletes and upserts. It stores the project id, the upserted result lines, the three
 * snapshots and the delete ids under six serializer keys. Undo rebuilds the earlier state from
 * those snapshots, Redo replays the deletes and upserts, and VersionProjectEntities rewrites the
 * stored values for another project; none of these read the caller's arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Torridor.Business.BO;
using Torridor.Business.DTO.OperatingLines;
using Torridor.Business.Services;

namespace Torridor.Business.Commands.OperatingLines
{
    public class UpsertOperatingLinesCommand : IUpsertOperatingLinesCommand, IDisposable
    {
        /// <summary>
        /// Keys shared by serializeRestorationDto and every reader. Undo reads all six, while Redo
        /// reads only the project, template and delete-id keys.
        /// </summary>
        private const string ProjectIdKey = "host-project";
        private const string TemplateLinesKey = "template-lines";
        private const string OriginalLinesKey = "original-lines";
        private const string OriginalAssignmentsKey = "original-assignments";
        private const string OriginalCellsKey = "original-cells";
        private const string DeleteIdsKey = "delete-ids";

        public IOperatingLineBo OperatingLineBo { get; private set; }
        public ITorridorRepository Repository { get; private set; }
        public ICommandSerializer Serializer { get; private set; }

        public UpsertOperatingLinesCommand(IOperatingLineBo operatingLineBo, ICommandSerializer Serializer, ITorridorRepository Repository)
        {
            this.OperatingLineBo = operatingLineBo;
            this.Serializer = Serializer;
            this.Repository = Repository;
        }

        /// <summary>
        /// Clears the references, so any later call throws on the null members.
        /// </summary>
        public void Dispose()
        {
            OperatingLineBo = null;
            Serializer = null;
            Repository = null;
        }

        private void serializeRestorationDto(
            Guid HostProjectId,
            List<OperatingLineDto> templateLines,
            List<OperatingLineDto> originalLines,
            List<FeatureOperatingLineAssignmentDto> originalAssignments,
            List<OperatingLineCellDto> originalCells,
            List<Guid> deleteIds)
        {
            Serializer.SerializeObject(HostProjectId, ProjectIdKey);
            Serializer.SerializeObject(templateLines, TemplateLinesKey);
            Serializer.SerializeObject(originalLines, OriginalLinesKey);
            Serializer.SerializeObject(originalAssignments, OriginalAssignmentsKey);
            Serializer.SerializeObject(originalCells, OriginalCellsKey);
            Serializer.SerializeObject(deleteIds, DeleteIdsKey);
        }

        public async Task<CommandResult<List<OperatingLineDto>>> Do(
            Guid HostProjectId, List<OperatingLineDto> Lines, List<Guid> DeleteIds)
        {
            // Null arguments become empty lists, so a call with neither deletes nor lines still
            // commits and is described as "Update 0 Relationship Group(s)".
            DeleteIds = DeleteIds ?? new List<Guid>();
            Lines = Lines ?? new List<OperatingLineDto>();

            using (var trans = Repository.BeginTransaction("do-upsert-operating-lines"))
            {
                try
                {
                    // The lock is taken before the state is read; Undo and Redo take the same lock
                    // before they change anything.
                    await Repository.LockProjectFeatures(HostProjectId, true);
                    var existingState = await OperatingLineBo.GetForProject(HostProjectId);

                    // snapshot the existing lines before any mutation, so undo can re-insert them
                    var originalLines = existingState.Lines;
                    var deletedLineIdSet = DeleteIds.ToHashSet();

                    // snapshot the assignments that link to deleted lines, so undo can restore them
                    var originalAssignments = existingState.Assignments
                        .Where(a => a.OperatingLineIds.Any(deletedLineIdSet.Contains))
                        .Select(a => new FeatureOperatingLineAssignmentDto
                        {
                            FeatureId = a.FeatureId,
                            OperatingLineIds = a.OperatingLineIds.ToList()
                        })
                        .ToList();

                    // snapshot cells that touch deleted lines
                    var originalCells = existingState.Cells
                        .Where(c => deletedLineIdSet.Contains(c.FromId) || deletedLineIdSet.Contains(c.ToId))
                        .ToList();

                    // Deletes run before the upsert, so an id in both DeleteIds and Lines is
                    // deleted first and then passed to UpsertLines.
                    foreach (var deleteId in DeleteIds)
                    {
                        await OperatingLineBo.DeleteLine(HostProjectId, deleteId);
                    }

                    var resultLines = await OperatingLineBo.UpsertLines(HostProjectId, Lines);

                    // The upsert result is stored as the template, not the input, so Undo and Redo
                    // work with the ids returned by UpsertLines.
                    serializeRestorationDto(HostProjectId, resultLines, originalLines, originalAssignments, originalCells, DeleteIds);

                    var cmdResult = new CommandResult<List<OperatingLineDto>>()
                    {
                        Result = resultLines,
                        CommandType = typeof(IUpsertOperatingLinesCommand),
                        serializationData = Serializer.SerializationData,
                        CommandDescription = describe(resultLines, DeleteIds),
                        TargetProjectId = HostProjectId
                    };
                    // The commit follows serialization and result construction, so a failure in
                    // either rolls back the deletes and the upsert.
                    await trans.CommitAsync();

                    return cmdResult;
                }
                catch
                {
                    // A failure inside Rollback is swallowed, so throw rethrows the original
                    // exception.
                    try { trans.Rollback(); } catch { }
                    throw;
                }
            }
        }

        private static string describe(List<OperatingLineDto> resultLines, List<Guid> deleteIds)
        {
            // A null list counts as zero. Two lines and one delete give "Update 2 Relationship
            // Group(s), delete 1". Zero lines and three deletes give "Delete 3 Relationship
            // Group(s)". Zero of each gives "Update 0 Relationship Group(s)".
            int lineCount = resultLines?.Count ?? 0;
            int deleteCount = deleteIds?.Count ?? 0;

            if (deleteCount > 0 && lineCount > 0)
                return $"Update {lineCount} Relationship Group(s), delete {deleteCount}";
            if (deleteCount > 0)
                return $"Delete {deleteCount} Relationship Group(s)";
            return $"Update {lineCount} Relationship Group(s)";
        }

        public async Task Undo()
        {
            var HostProjectId = Serializer.DeSerializeObject<Guid>(ProjectIdKey);
            var TemplateLines = Serializer.DeSerializeObject<List<OperatingLineDto>>(TemplateLinesKey);
            var OriginalLines = Serializer.DeSerializeObject<List<OperatingLineDto>>(OriginalLinesKey);
            var OriginalAssignments = Serializer.DeSerializeObject<List<FeatureOperatingLineAssignmentDto>>(OriginalAssignmentsKey);
            var OriginalCells = Serializer.DeSerializeObject<List<OperatingLineCellDto>>(OriginalCellsKey);
            var DeleteIds = Serializer.DeSerializeObject<List<Guid>>(DeleteIdsKey);

            using (var trans = Repository.BeginTransaction("undo-upsert-operating-lines"))
            {
                try
                {
                    await Repository.LockProjectFeatures(HostProjectId, true);

                    // remove any lines we added (i.e. in template but not originally present)
                    var originalIdSet = OriginalLines.Select(l => l.Id).ToHashSet();
                    // A template id missing from the original snapshot was created by Do. For
                    // example, originals {L1, L2} with template {L1, L3} delete only L3.
                    var addedIds = TemplateLines.Where(l => !originalIdSet.Contains(l.Id)).Select(l => l.Id).ToList();
                    foreach (var addedId in addedIds)
                    {
                        await OperatingLineBo.DeleteLine(HostProjectId, addedId);
                    }

                    // re-upsert the original lines (this also re-inserts any lines we deleted)
                    if (OriginalLines.Any())
                    {
                        // Lines are restored before cells and assignments, since those refer to
                        // line ids at their ends and in their id lists.
                        await OperatingLineBo.UpsertLines(HostProjectId, OriginalLines);
                    }

                    // restore original cells
                    if (OriginalCells.Any())
                    {
                        await OperatingLineBo.UpsertCells(HostProjectId, OriginalCells);
                    }

                    // restore original assignments
                    if (OriginalAssignments.Any())
                    {
                        // These are the full line-id lists captured before Do removed anything.
                        await OperatingLineBo.AssignFeatures(HostProjectId, OriginalAssignments);
                    }

                    await trans.CommitAsync();
                }
                catch
                {
                    try { trans.Rollback(); } catch { }
                    throw;
                }
            }
        }

        /// <summary>
        /// Replays from the stored template and delete ids without a new snapshot, so a following
        /// Undo restores what Do captured.
        /// </summary>
        public async Task Redo()
        {
            var HostProjectId = Serializer.DeSerializeObject<Guid>(ProjectIdKey);
            var TemplateLines = Serializer.DeSerializeObject<List<OperatingLineDto>>(TemplateLinesKey);
            var DeleteIds = Serializer.DeSerializeObject<List<Guid>>(DeleteIdsKey);

            using (var trans = Repository.BeginTransaction("redo-upsert-operating-lines"))
            {
                try
                {
                    await Repository.LockProjectFeatures(HostProjectId, true);

                    // delete first, then upsert - mirrors Do
                    foreach (var deleteId in DeleteIds)
                    {
                        await OperatingLineBo.DeleteLine(HostProjectId, deleteId);
                    }

                    await OperatingLineBo.UpsertLines(HostProjectId, TemplateLines);

                    await trans.CommitAsync();
                }
                catch
                {
                    try { trans.Rollback(); } catch { }
                    throw;
                }
            }
        }

        /// <summary>
        /// Lines and cells go through VersionEntities. Every line gets ProjectId, and cell ends,
        /// assignment feature and line ids, and delete ids are remapped with GetVersionedId. All
        /// six keys are then reserialized and the serializer's full data is returned.
        /// </summary>
        public string VersionProjectEntities(Guid ProjectId, VersionableSet versionDictionary)
        {
            var TemplateLines = Serializer.DeSerializeObject<List<OperatingLineDto>>(TemplateLinesKey);
            var OriginalLines = Serializer.DeSerializeObject<List<OperatingLineDto>>(OriginalLinesKey);
            var OriginalAssignments = Serializer.DeSerializeObject<List<FeatureOperatingLineAssignmentDto>>(OriginalAssignmentsKey);
            var OriginalCells = Serializer.DeSerializeObject<List<OperatingLineCellDto>>(OriginalCellsKey);
            var DeleteIds = Serializer.DeSerializeObject<List<Guid>>(DeleteIdsKey);

            versionDictionary.VersionEntities(TemplateLines);
            versionDictionary.VersionEntities(OriginalLines);
            versionDictionary.VersionEntities(OriginalCells);

            // Line ids themselves are not remapped here; only their ProjectId is overwritten.
            foreach (var line in TemplateLines.Concat(OriginalLines))
            {
                line.ProjectId = ProjectId;
            }

            foreach (var cell in OriginalCells)
            {
                cell.FromId = versionDictionary.GetVersionedId(cell.FromId);
                cell.ToId = versionDictionary.GetVersionedId(cell.ToId);
            }

            // A null assignment list skips the remapping and is reserialized as null.
            if (OriginalAssignments != null)
            {
                foreach (var assignment in OriginalAssignments)
                {
                    assignment.FeatureId = versionDictionary.GetVersionedId(assignment.FeatureId);
                    assignment.OperatingLineIds = assignment.OperatingLineIds.Select(id => versionDictionary.GetVersionedId(id)).ToList();
                }
            }

            // The remapped delete ids are stored, so Redo deletes the versioned lines rather than
            // the source project's.
            var versionedDeleteIds = DeleteIds.Select(id => versionDictionary.GetVersionedId(id)).ToList();

            serializeRestorationDto(ProjectId, TemplateLines, OriginalLines, OriginalAssignments, OriginalCells, versionedDeleteIds);

            return Serializer.SerializationData;
        }
    }
}
