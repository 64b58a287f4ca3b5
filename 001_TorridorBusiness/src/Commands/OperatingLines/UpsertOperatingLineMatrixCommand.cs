/*
 * Applies a batch of relationship-group cell upserts for one project as an undoable command, each
 * step inside a repository transaction. Do snapshots the existing cells whose id pair and criteria
 * match an incoming cell, upserts the batch, and stores the project id, the incoming cells and the
 * snapshot under three serializer keys. Undo, Redo and VersionProjectEntities read only those
 * stored values, so they need that data to have been serialized first. Cells are matched by
 * (smaller id, larger id, criteria), so the direction of a cell never affects matching.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Torridor.Business.BO;
using Torridor.Business.DomainEntities.OperatingLines;
using Torridor.Business.DTO.OperatingLines;
using Torridor.Business.Exceptions;
using Torridor.Business.Services;

namespace Torridor.Business.Commands.OperatingLines
{
    public class UpsertOperatingLineMatrixCommand : IUpsertOperatingLineMatrixCommand, IDisposable
    {
        /// <summary>
        /// Keys shared by the writer and every reader; they must stay identical across Do, Undo,
        /// Redo and VersionProjectEntities.
        /// </summary>
        private const string ProjectIdKey = "host-project";
        private const string TemplateCellsKey = "template-cells";
        private const string OriginalCellsKey = "original-cells";

        public IOperatingLineBo OperatingLineBo { get; private set; }
        public ITorridorRepository Repository { get; private set; }
        public ICommandSerializer Serializer { get; private set; }

        public UpsertOperatingLineMatrixCommand(IOperatingLineBo operatingLineBo, ICommandSerializer Serializer, ITorridorRepository Repository)
        {
            this.OperatingLineBo = operatingLineBo;
            this.Serializer = Serializer;
            this.Repository = Repository;
        }

        /// <summary>
        /// Only drops the references; any later Do, Undo, Redo or versioning call dereferences null
        /// and throws.
        /// </summary>
        public void Dispose()
        {
            OperatingLineBo = null;
            Serializer = null;
            Repository = null;
        }

        private void serializeRestorationDto(Guid HostProjectId, List<OperatingLineCellDto> templateCells, List<OperatingLineCellDto> originalCells)
        {
            Serializer.SerializeObject(HostProjectId, ProjectIdKey);
            Serializer.SerializeObject(templateCells, TemplateCellsKey);
            Serializer.SerializeObject(originalCells, OriginalCellsKey);
        }

        /// <summary>
        /// Order helpers based on Guid.CompareTo. For ids A &lt; B, a cell From=B, To=A and a cell
        /// From=A, To=B both give (A, B), and equal ids give the same value from both helpers.
        /// </summary>
        private static Guid MinId(Guid a, Guid b) => a.CompareTo(b) <= 0 ? a : b;
        private static Guid MaxId(Guid a, Guid b) => a.CompareTo(b) >= 0 ? a : b;

        public async Task<CommandResult<List<OperatingLineCellDto>>> Do(Guid HostProjectId, List<OperatingLineCellDto> Cells)
        {
            // A null batch becomes empty; nothing is matched or upserted, but the command still
            // commits and serializes empty lists.
            Cells = Cells ?? new List<OperatingLineCellDto>();

            // Null entries are rejected before the transaction opens, because the key projection
            // below would dereference them.
            if (Cells.Any(c => c == null))
            {
                throw new TorridorValidationException("A relationship group cell is missing.");
            }

            using (var trans = Repository.BeginTransaction("do-upsert-operating-line-matrix"))
            {
                try
                {
                    // snapshot the existing cells that will be overwritten, so undo can restore them
                    var existingState = await OperatingLineBo.GetForProject(HostProjectId);
                    // Tuple<> compares by value, so the set finds existing cells by content rather
                    // than by reference.
                    var cellKeySet = Cells
                        .Select(c => Tuple.Create(MinId(c.FromId, c.ToId), MaxId(c.FromId, c.ToId), c.Criteria))
                        .ToHashSet();

                    // Only existing cells hit by the batch are snapshotted; an incoming cell with
                    // no match counts in Undo as created by this command.
                    var originalCells = existingState.Cells
                        .Where(c => cellKeySet.Contains(Tuple.Create(MinId(c.FromId, c.ToId), MaxId(c.FromId, c.ToId), c.Criteria)))
                        .ToList();

                    var resultCells = await OperatingLineBo.UpsertCells(HostProjectId, Cells);

                    // The incoming Cells are stored as the template, not resultCells, so Redo
                    // replays exactly what the caller sent.
                    serializeRestorationDto(HostProjectId, Cells, originalCells);

                    var cmdResult = new CommandResult<List<OperatingLineCellDto>>()
                    {
                        Result = resultCells,
                        CommandType = typeof(IUpsertOperatingLineMatrixCommand),
                        serializationData = Serializer.SerializationData,
                        CommandDescription = $"Update {resultCells.Count} Relationship Group Cell(s)",
                        TargetProjectId = HostProjectId
                    };
                    // The commit follows serialization and result construction, so a failure in
                    // either rolls the upsert back.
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

        /// <summary>
        /// Works only from serialized state. Original values are re-upserted first, then cells
        /// whose key has no original are deleted; for example, template keys {K1, K2} and original
        /// {K1} restore K1 and delete K2.
        /// </summary>
        public async Task Undo()
        {
            var HostProjectId = Serializer.DeSerializeObject<Guid>(ProjectIdKey);
            var TemplateCells = Serializer.DeSerializeObject<List<OperatingLineCellDto>>(TemplateCellsKey);
            var OriginalCells = Serializer.DeSerializeObject<List<OperatingLineCellDto>>(OriginalCellsKey);

            using (var trans = Repository.BeginTransaction("undo-upsert-operating-line-matrix"))
            {
                try
                {
                    // restore original values for the cells that existed before this command
                    if (OriginalCells.Any())
                    {
                        await OperatingLineBo.UpsertCells(HostProjectId, OriginalCells);
                    }

                    // remove any cells this command created (in the template but not originally present)
                    var originalKeySet = OriginalCells
                        .Select(c => Tuple.Create(MinId(c.FromId, c.ToId), MaxId(c.FromId, c.ToId), c.Criteria))
                        .ToHashSet();

                    var addedCells = TemplateCells
                        .Where(c => !originalKeySet.Contains(Tuple.Create(MinId(c.FromId, c.ToId), MaxId(c.FromId, c.ToId), c.Criteria)))
                        .ToList();

                    foreach (var addedCell in addedCells)
                    {
                        // The delete matches rows whose FromOperatingLineId is the smaller id and
                        // whose criteria are equal, so other criteria on the same pair stay.
                        var fromId = MinId(addedCell.FromId, addedCell.ToId);
                        var toId = MaxId(addedCell.FromId, addedCell.ToId);
                        var criteria = addedCell.Criteria;
                        await Repository.DeleteFromQuery<OperatingLineCell>(x =>
                            x.FromOperatingLineId == fromId && x.ToOperatingLineId == toId && x.Criteria == criteria);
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
        /// No new snapshot is taken, so an Undo after this restores the originals captured by Do.
        /// </summary>
        public async Task Redo()
        {
            var HostProjectId = Serializer.DeSerializeObject<Guid>(ProjectIdKey);
            var TemplateCells = Serializer.DeSerializeObject<List<OperatingLineCellDto>>(TemplateCellsKey);

            using (var trans = Repository.BeginTransaction("redo-upsert-operating-line-matrix"))
            {
                try
                {
                    await OperatingLineBo.UpsertCells(HostProjectId, TemplateCells);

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
        /// Both lists go through VersionEntities before every FromId and ToId is mapped with
        /// GetVersionedId. All three values are then reserialized under ProjectId, replacing the
        /// stored ones, and the serializer's full data is returned.
        /// </summary>
        public string VersionProjectEntities(Guid ProjectId, VersionableSet versionDictionary)
        {
            var TemplateCells = Serializer.DeSerializeObject<List<OperatingLineCellDto>>(TemplateCellsKey);
            var OriginalCells = Serializer.DeSerializeObject<List<OperatingLineCellDto>>(OriginalCellsKey);

            versionDictionary.VersionEntities(TemplateCells);
            versionDictionary.VersionEntities(OriginalCells);

            foreach (var cell in TemplateCells.Concat(OriginalCells))
            {
                cell.FromId = versionDictionary.GetVersionedId(cell.FromId);
                cell.ToId = versionDictionary.GetVersionedId(cell.ToId);
            }

            serializeRestorationDto(ProjectId, TemplateCells, OriginalCells);

            return Serializer.SerializationData;
        }
    }
}
