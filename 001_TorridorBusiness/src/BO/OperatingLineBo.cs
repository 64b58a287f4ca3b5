/*
 * Manages a project's operating lines, the per-criteria cells between pairs of lines, and which
 * features are assigned to which lines, working through the repository and AutoMapper. Every
 * public method calls the auth service for the project concerned. Methods that take ids also check
 * that any referenced line belongs to the host project. The upsert and assign methods stage adds,
 * updates and deletes and save them in one SaveChangesAsync call at the end. The delete, reset and
 * review methods instead issue bulk deletes or raw SQL updates directly.
 */
using AutoMapper;

using Microsoft.EntityFrameworkCore;

using Torridor.Business.DomainEntities.Facilities;
using Torridor.Business.DomainEntities.OperatingLines;
using Torridor.Business.DomainEntities.Projects;
using Torridor.Business.DTO.OperatingLines;
using Torridor.Business.Exceptions;
using Torridor.Business.Services;
using Torridor.Business.Services.Auth;
using Torridor.Common.Extensions;

namespace Torridor.Business.BO;

public class OperatingLineBo : IOperatingLineBo
{
    private ITorridorRepository repo;
    private IMapper mapper;
    private IAuthService authService;
    private IPlacementAnalysisBusinessObject placementAnalysisBusinessObject;

    public OperatingLineBo(ITorridorRepository Repo, IMapper Mapper, IAuthService AuthService, IPlacementAnalysisBusinessObject PlacementAnalysisBo)
    {
        repo = Repo;
        mapper = Mapper;
        authService = AuthService;
        placementAnalysisBusinessObject = PlacementAnalysisBo;
    }

    public async Task<OperatingLineEditorState> GetForProject(Guid ProjectId)
    {
        // Reader access is enough here because this method only reads.
        authService.AuthorizeProjectReader(ProjectId);

        // Lines are ordered by Priority, so the mapped DTO list keeps that order.
        var lines = await repo.Get<OperatingLine>()
            .Where(l => l.ProjectId == ProjectId)
            .Include(l => l.FeatureAssignments)
            .OrderBy(l => l.Priority)
            .ToListAsync();

        var dtoLines = mapper.Map<List<OperatingLineDto>>(lines);

        var lineIds = lines.Select(l => l.Id).ToList();
        // Only cells with both ends among this project's lines are loaded; with no lines, lineIds
        // is empty and no cells come back.
        var cells = await repo.Get<OperatingLineCell>()
            .Where(c => lineIds.Contains(c.FromOperatingLineId) && lineIds.Contains(c.ToOperatingLineId))
            .ToListAsync();

        var dtoCells = mapper.Map<List<OperatingLineCellDto>>(cells);

        // Rows such as (F1,L1), (F1,L2) and (F2,L1) become F1 with [L1,L2] and F2 with [L1]; a
        // feature with no rows does not appear at all.
        var assignmentRows = await repo.Get<FeatureOperatingLine>()
            .Where(a => a.ProjectId == ProjectId)
            .ToListAsync();

        // Fold assignment rows into one row per facility with the full list of line ids,
        // which is the shape the table editor works with.
        var dtoAssignments = assignmentRows
            .GroupBy(a => a.FeatureId)
            .Select(g => new FeatureOperatingLineAssignmentDto
            {
                FeatureId = g.Key,
                OperatingLineIds = g.Select(a => a.OperatingLineId).ToList()
            })
            .ToList();

        // Only the run with the latest StartedAt is used; if the project has no runs, LastBuildRun
        // is left null.
        var latestRun = await repo.Get<RelationshipBuildRun>("ConflictEntries")
            .Where(r => r.ProjectId == ProjectId)
            .OrderByDescending(r => r.StartedAt)
            .FirstOrDefaultAsync();

        var lastBuildRun = latestRun == null ? null : mapper.Map<BuildRunDto>(latestRun);

        return new OperatingLineEditorState
        {
            ProjectId = ProjectId,
            Lines = dtoLines,
            Cells = dtoCells,
            Assignments = dtoAssignments,
            LastBuildRun = lastBuildRun
        };
    }

    public async Task<List<OperatingLineDto>> UpsertLines(Guid ProjectId, List<OperatingLineDto> Lines)
    {
        authService.AuthorizeProjectWriter(ProjectId);

        // A null list is rejected, while an empty list saves nothing and returns an empty list.
        if (Lines == null)
        {
            throw new TorridorValidationException("No relationship group data specified.");
        }

        // Load any existing relationship groups up front so members already saved can be
        // detected and updated properly.
        var existingLines = repo.Get<OperatingLine>()
            .Where(l => l.ProjectId == ProjectId)
            .Include(l => l.FeatureAssignments)
            .ToList();

        var results = new List<OperatingLine>();

        foreach (var template in Lines)
        {
            // A template whose Id is empty (by IsEmpty) is inserted under a freshly generated
            // Guid.
            if (template.Id.IsEmpty()) //New line
            {
                var newLine = new OperatingLine
                {
                    Id = Guid.NewGuid(),
                    ProjectId = ProjectId,
                    Name = template.Name,
                    Priority = template.Priority
                };
                repo.Add(newLine);
                results.Add(newLine);
            }
            else
            {
                var existing = existingLines.FirstOrDefault(l => l.Id == template.Id);

                // A non-empty Id that matches none of this project's lines is inserted under that
                // same Id rather than rejected.
                if (existing == null) //New member
                {
                    existing = new OperatingLine
                    {
                        Id = template.Id,
                        ProjectId = ProjectId,
                        Name = template.Name,
                        Priority = template.Priority
                    };
                    repo.Add(existing);
                }
                else
                {
                    existing.Name = template.Name;
                    existing.Priority = template.Priority;
                    repo.Update(existing);
                }
                results.Add(existing);
            }
        }
        // All staged adds and updates are written together, and results keeps the order of the
        // input list.
        await repo.SaveChangesAsync();

        return mapper.Map<List<OperatingLineDto>>(results);
    }

    public async Task DeleteLine(Guid HostProjectId, Guid LineId)
    {
        // Matching on both ids means a LineId from another project is reported as unusable.
        var line = repo.Get<OperatingLine>().FirstOrDefault(l => l.Id == LineId && l.ProjectId == HostProjectId);
        if (line == null)
        {
            throw new TorridorValidationException("This relationship group cannot be used.");
        }

        authService.AuthorizeProjectWriter(HostProjectId);

        // Cells on either side and feature assignments that reference the line are removed before
        // the line itself, so no remaining row points at it.
        await repo.DeleteFromQuery<OperatingLineCell>(c => c.ToOperatingLineId == LineId);
        await repo.DeleteFromQuery<OperatingLineCell>(c => c.FromOperatingLineId == LineId);
        await repo.DeleteFromQuery<FeatureOperatingLine>(a => a.OperatingLineId == LineId);

        await repo.DeleteFromQuery<OperatingLine>(l => l.Id == LineId);
    }

    public async Task<List<OperatingLineCellDto>> UpsertCells(Guid HostProjectId, List<OperatingLineCellDto> Cells)
    {
        // A null or empty list returns an empty result straight away, before any ownership or
        // authorization check.
        if (Cells == null || !Cells.Any())
        {
            return new List<OperatingLineCellDto>();
        }

        if (Cells.Any(c => c == null))
        {
            throw new TorridorValidationException("A relationship group cell is missing.");
        }

        // Every referenced group must belong to the project being edited, so a caller can't
        // write cells against some other project they happen to have access to.
        var allLineIds = Cells.SelectMany(c => new[] { c.FromId, c.ToId }).Distinct().ToList();
        // Ids are counted after Distinct: cells (A,B) and (B,C) give A, B and C, so exactly three
        // owned lines must be found, and any foreign or unknown id makes the counts differ.
        var ownedLineCount = repo.Get<OperatingLine>()
            .Count(l => allLineIds.Contains(l.Id) && l.ProjectId == HostProjectId);

        if (ownedLineCount != allLineIds.Count)
        {
            throw new TorridorValidationException("One or more relationship groups in this request cannot be used.");
        }

        authService.AuthorizeProjectWriter(HostProjectId);

        // The matrix is symmetric, so a pair (X, Y) and its mirror (Y, X) are the same
        // relationship. Normalise the order and let a later row win any duplicates.
        var normalisedCells = Cells
            .GroupBy(c =>
            {
                // The smaller Guid by CompareTo goes first. Cells (B,A,c1,v1) then (A,B,c1,v2)
                // with A<B both key to (A,B,c1), so Last keeps v2. The same pair with another
                // Criteria stays a separate cell.
                var first = c.FromId.CompareTo(c.ToId) <= 0 ? c.FromId : c.ToId;
                var second = c.FromId.CompareTo(c.ToId) <= 0 ? c.ToId : c.FromId;
                return (first, second, c.Criteria);
            })
            .Select(g => g.Last())
            .ToList();

        var results = new List<OperatingLineCell>();

        foreach (var template in normalisedCells)
        {
            var fromId = template.FromId;
            var toId = template.ToId;
            // The kept cell may still be in reversed order, so it is swapped here as well; stored
            // cells therefore always have the lower Guid as FromOperatingLineId.
            if (fromId.CompareTo(toId) > 0)
            {
                (fromId, toId) = (toId, fromId);
            }

            // The match is on the normalised pair plus Criteria, not on Id, so a template Id only
            // matters when a new cell is inserted.
            var existing = repo.Get<OperatingLineCell>()
                .FirstOrDefault(c => c.FromOperatingLineId == fromId
                    && c.ToOperatingLineId == toId
                    && c.Criteria == template.Criteria);

            if (existing == null)
            {
                // An empty template Id gets a new Guid; a non-empty one is used as given.
                existing = new OperatingLineCell
                {
                    Id = template.Id.IsEmpty() ? Guid.NewGuid() : template.Id,
                    FromOperatingLineId = fromId,
                    ToOperatingLineId = toId,
                    Criteria = template.Criteria,
                    Value = template.Value
                };
                repo.Add(existing);
            }
            else
            {
                existing.Value = template.Value;
                repo.Update(existing);
            }
            results.Add(existing);
        }

        // Inserts and value updates for all cells are saved in one call.
        await repo.SaveChangesAsync();

        return mapper.Map<List<OperatingLineCellDto>>(results);
    }

    public async Task AssignFeatures(Guid HostProjectId, List<FeatureOperatingLineAssignmentDto> Assignments)
    {
        // Nothing to do for a null or empty list, and no authorization is attempted.
        if (Assignments == null || !Assignments.Any())
        {
            return;
        }

        if (Assignments.Any(a => a == null))
        {
            throw new TorridorValidationException("A relationship group assignment is missing.");
        }

        // De-duplicate the target group lists up front.
        foreach (var assignment in Assignments)
        {
            // A null list becomes empty, which removes all of that feature's assignments below.
            // Duplicates are dropped so the owned-line count and the inserts are not doubled.
            assignment.OperatingLineIds = (assignment.OperatingLineIds ?? new List<Guid>()).Distinct().ToList();
        }

        var featureIds = Assignments.Select(a => a.FeatureId).ToList();

        // A feature listed twice would have two conflicting desired sets, so the request is
        // rejected.
        if (featureIds.Distinct().Count() != featureIds.Count)
        {
            throw new TorridorValidationException("Each facility may appear only once in a relationship group assignment.");
        }

        authService.AuthorizeFeatureWrites(HostProjectId, featureIds);

        // Every referenced group must belong to the project being edited.
        var allLineIds = Assignments.SelectMany(a => a.OperatingLineIds ?? new List<Guid>()).Distinct().ToList();
        // When every list is empty there are no lines to check, and the call only removes
        // assignments.
        if (allLineIds.Any())
        {
            var ownedLineCount = repo.Get<OperatingLine>()
                .Count(l => allLineIds.Contains(l.Id) && l.ProjectId == HostProjectId);

            if (ownedLineCount != allLineIds.Count)
            {
                throw new TorridorValidationException("One or more relationship groups in this request cannot be used.");
            }
        }

        var existingAssignments = repo.Get<FeatureOperatingLine>()
            .Where(a => featureIds.Contains(a.FeatureId))
            .ToList();

        foreach (var assignment in Assignments)
        {
            var desired = assignment.OperatingLineIds;
            // The existing assignments of this feature are diffed against the desired set.
            // Existing {L1,L2} with desired {L2,L3} deletes L1, adds L3 and leaves L2 untouched.
            var existing = existingAssignments.Where(a => a.FeatureId == assignment.FeatureId).ToList();

            var removedAssignments = existing.Where(a => !desired.Contains(a.OperatingLineId)).ToList();
            if (removedAssignments.Any())
            {
                repo.Delete(removedAssignments);
            }

            var existingLineIds = existing.Select(a => a.OperatingLineId).ToHashSet();
            var newAssignments = desired
                .Where(lineId => !existingLineIds.Contains(lineId))
                .Select(lineId => new FeatureOperatingLine
                {
                    Id = Guid.NewGuid(),
                    FeatureId = assignment.FeatureId,
                    OperatingLineId = lineId,
                    ProjectId = HostProjectId
                })
                .ToList();

            foreach (var a in newAssignments)
                repo.Add(a);
        }

        // Deletions and inserts for every feature are saved together.
        await repo.SaveChangesAsync();
    }

    public async Task ClearOverrides(Guid ProjectId)
    {
        authService.AuthorizeProjectWriter(ProjectId);

        // Clears IsUserOverridden on FeatureRelationships rows whose PesId is a MapFeatures row of
        // this project; the project id is passed as the {0} argument, not written into the text.
        await repo.ExecuteSql(
            "UPDATE \"FeatureRelationships\" SET \"IsUserOverridden\" = false " +
            "WHERE \"PesId\" IN (SELECT \"Id\" FROM \"MapFeatures\" WHERE \"HostProjectId\" = {0})",
            ProjectId);
    }

    public async Task ResetAllRelationships(Guid ProjectId)
    {
        authService.AuthorizeProjectWriter(ProjectId);

        // Rows whose Name equals the Note constant survive both deletes below.
        var note = RelationshipTypeConstants.Note;

        // Two deletes cover relationships whose Pes side or whose Es side is in the project.
        await repo.DeleteFromQuery<FeatureRelationship>(e => e.Pes.HostProjectId == ProjectId && e.Name != note);
        await repo.DeleteFromQuery<FeatureRelationship>(e => e.Es.HostProjectId == ProjectId && e.Name != note);

        // After the deletes, the whole project is stamped with the current UTC time and its
        // placement analyses are marked stale.
        await AnalysisEditStamp.StampWholeProject(repo, ProjectId, DateTime.UtcNow);

        await placementAnalysisBusinessObject.MarkProjectAnalysesStaleAsync(ProjectId, null);
    }

    public async Task PruneOrphanCells(Guid ProjectId)
    {
        authService.AuthorizeProjectWriter(ProjectId);

        // If the project has no ProjectCriteria rows, this list is empty and every cell of its
        // lines is deleted below.
        var validCriteria = repo.Get<ProjectCriteria>()
            .Where(c => c.HostProjectId == ProjectId)
            .Select(c => c.Criteria)
            .ToList();

        var lineIds = repo.Get<OperatingLine>()
            .Where(l => l.ProjectId == ProjectId)
            .Select(l => l.Id)
            .ToList();

        // With no lines there are no cells to prune, so the delete is skipped.
        if (!lineIds.Any())
        {
            return;
        }

        // Only FromOperatingLineId is tested; cells written by UpsertCells have both ends in the
        // same project.
        await repo.DeleteFromQuery<OperatingLineCell>(c =>
            lineIds.Contains(c.FromOperatingLineId) && !validCriteria.Contains(c.Criteria));
    }

    public async Task SetConflictReviewed(Guid EntryId, bool Reviewed)
    {
        // The project is reached through the entry's BuildRun; FirstOrDefault yields Guid.Empty
        // when no entry has this id.
        var projectId = repo.Get<ConflictReportEntry>()
            .Where(c => c.Id == EntryId)
            .Select(c => c.BuildRun.ProjectId)
            .FirstOrDefault();

        if (projectId == Guid.Empty)
        {
            throw new TorridorValidationException($"Conflict entry {EntryId} not found.");
        }

        // Write access is checked against the project that owns the entry, not against an id
        // supplied by the caller.
        authService.AuthorizeProjectWriter(projectId);

        // Reviewed and EntryId are passed as the {0} and {1} arguments of the statement.
        await repo.ExecuteSql(
            @"UPDATE ""ConflictReportEntries"" SET ""IsReviewed"" = {0} WHERE ""Id"" = {1}",
            Reviewed, EntryId);
    }

    public async Task ResetBuildRunReviewed(Guid BuildRunId)
    {
        // As above, Guid.Empty from FirstOrDefault means no run with this id exists.
        var projectId = repo.Get<RelationshipBuildRun>()
            .Where(r => r.Id == BuildRunId)
            .Select(r => r.ProjectId)
            .FirstOrDefault();

        if (projectId == Guid.Empty)
        {
            throw new TorridorValidationException($"Build run {BuildRunId} not found.");
        }

        authService.AuthorizeProjectWriter(projectId);

        // A single statement clears IsReviewed on every conflict entry of the run.
        await repo.ExecuteSql(
            @"UPDATE ""ConflictReportEntries"" SET ""IsReviewed"" = false WHERE ""BuildRunId"" = {0}",
            BuildRunId);
    }
}
