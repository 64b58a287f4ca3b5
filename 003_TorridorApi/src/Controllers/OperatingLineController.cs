/*
 * Serves a project's operating-line editor over HTTP: reading editor state, upserting and deleting
 * lines and matrix cells, assigning features to lines, and starting, cancelling and reading
 * relationship build runs and their conflict entries. Most write actions pass a command lambda to
 * ICommandBusinessObject.DoAuthorizedCommand together with the project id. Line, cell and
 * assignment changes are then pushed to other clients through INotificationService. Actions
 * addressed by a row id (line, run or conflict entry) first read that row's ProjectId from
 * ITorridorRepository, because the authorization calls need a project id.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Torridor.Api.Services;
using Torridor.Api.Services.auth;
using Torridor.Business.BO;
using Torridor.Business.Commands.OperatingLines;
using Torridor.Business.DomainEntities.OperatingLines;
using Torridor.Business.DTO.OperatingLines;
using Torridor.Business.Services.Auth;
using Torridor.Business.Services;
using Torridor.Business.Services.NotificationHub;

namespace Torridor.Api.Controllers
{
    /// <summary>
    /// Every action here is under TorridorAuth, but the project-scoped ones also check reader or
    /// writer rights on the project the target row belongs to, so new actions need the same lookup
    /// before touching data.
    /// </summary>
    [Route("api/operatingline")]
    [TorridorAuth]
    [Produces("application/json")]
    public class OperatingLineController : ControllerBase
    {
        private IOperatingLineBo BO;
        private IAuthService AuthService;
        private ITorridorRepository Repository;
        private readonly AutoMapper.IMapper _mapper;
        private INotificationService Notifier;
        /// <summary>
        /// Holds the queue of relationship builds; StartBuild enqueues on it and CancelBuild
        /// cancels through it, keyed by run id.
        /// </summary>
        private readonly RelationshipBuildManager BuildManager;

        public OperatingLineController(IOperatingLineBo BO, IAuthService AuthService, ITorridorRepository Repository, AutoMapper.IMapper Mapper, INotificationService Notifier, RelationshipBuildManager BuildManager)
        {
            this.BO = BO;
            this.AuthService = AuthService;
            this.Repository = Repository;
            _mapper = Mapper;
            this.Notifier = Notifier;
            this.BuildManager = BuildManager;
        }

        [HttpGet]
        public async Task<OperatingLineEditorState> Get([FromQuery] Guid projectId)
        {
            // Returns the whole editor state for the project. DeleteLine and UpsertCells call the
            // same method again after writing, so they can broadcast the full line list.
            return await BO.GetForProject(projectId);
        }

        [HttpPost]
        [Route("lines")]
        public async Task<List<OperatingLineDto>> UpsertLines([FromBody] UpsertOperatingLinesRequest request, [FromServices] IUpsertOperatingLinesCommand cmd, [FromServices] ICommandBusinessObject commandBo)
        {
            // The same command handles both inserts and deletes. Here it gets an empty delete
            // list, so it only upserts request.Lines.
            var result = await commandBo.DoAuthorizedCommand(request.ProjectId,
                () => cmd.Do(request.ProjectId,
                             request.Lines,
                             new List<Guid>()));

            // A null command result becomes an empty list, so neither the notification nor the
            // response is ever null. Only the lines returned by the command are broadcast, not the
            // project's full line list.
            List<OperatingLineDto> resolved = result ?? new List<OperatingLineDto>();
            await Notifier.NotifyOperatingLinesUpdated(request.ProjectId, resolved.ToArray());
            return resolved;
        }

        [HttpDelete]
        [Route("lines/{id:guid}")]
        public async Task<IActionResult> DeleteLine(Guid id, [FromServices] IUpsertOperatingLinesCommand cmd, [FromServices] ICommandBusinessObject commandBo)
        {
            // Projecting to ProjectId makes FirstOrDefault yield Guid.Empty when no line has this
            // id, which the next check treats as not found.
            var projectId = Repository.Get<OperatingLine>().Where(l => l.Id == id).Select(l => l.ProjectId).FirstOrDefault();
            if (projectId == Guid.Empty)
                return NotFound();

            // Deletes by calling the upsert command with no lines and a single id in the delete
            // list.
            await commandBo.DoAuthorizedCommand(projectId,
                () => cmd.Do(projectId, new List<OperatingLineDto>(), new List<Guid> { id }));

            // The command result is not used. The full state is reloaded so clients receive every
            // remaining line; a null Lines collection is sent as an empty array.
            var result = await BO.GetForProject(projectId);
            await Notifier.NotifyOperatingLinesUpdated(projectId, (result.Lines ?? new List<OperatingLineDto>()).ToArray());
            return Ok();
        }

        [HttpPost]
        [Route("cells")]
        public async Task<List<OperatingLineCellDto>> UpsertCells([FromBody] UpsertOperatingLineCellsRequest request, [FromServices] IUpsertOperatingLineMatrixCommand cmd, [FromServices] ICommandBusinessObject commandBo)
        {
            var result = await commandBo.DoAuthorizedCommand(request.ProjectId,
                () => cmd.Do(request.ProjectId, request.Cells));

            // The cell command returns only cells, so the lines are reloaded and broadcast as in
            // DeleteLine. The response still carries the command's cell list.
            var state = await BO.GetForProject(request.ProjectId);
            await Notifier.NotifyOperatingLinesUpdated(request.ProjectId, (state.Lines ?? new List<OperatingLineDto>()).ToArray());
            return result;
        }

        [HttpPost]
        [Route("assign")]
        public async Task<List<FeatureOperatingLineAssignmentDto>> Assign([FromBody] AssignFeatureOperatingLinesRequest request,
            [FromServices] IAssignFeatureOperatingLinesCommand singleCmd,
            [FromServices] IBulkAssignFeatureOperatingLinesCommand bulkCmd,
            [FromServices] ICommandBusinessObject commandBo)
        {
            // A null Assignments list counts as empty. With zero entries no command runs, and an
            // empty array is still broadcast and returned.
            var assignments = request.Assignments ?? new List<FeatureOperatingLineAssignmentDto>();
            var resultList = new List<FeatureOperatingLineAssignmentDto>();

            // Exactly one entry goes to the single command, whose one result is wrapped in a list.
            // Two or more go to the bulk command as a batch; for example, three assignments make a
            // single bulk call.
            if (assignments.Count == 1)
            {
                var result = await commandBo.DoAuthorizedCommand(request.ProjectId,
                    () => singleCmd.Do(request.ProjectId, assignments[0]));
                resultList.Add(result);
            }
            else if (assignments.Count > 1)
            {
                resultList = await commandBo.DoAuthorizedCommand(request.ProjectId,
                    () => bulkCmd.Do(request.ProjectId, assignments));
            }

            await Notifier.NotifyFeatureOperatingLinesAssigned(request.ProjectId, resultList.ToArray());
            return resultList;
        }

        [HttpPost]
        [Route("build")]
        public IActionResult StartBuild([FromBody] ProjectScopedRequest request)
        {
            // Authorization runs before anything is enqueued, so a refused caller never starts a
            // build.
            AuthService.AuthorizeProjectWriter(request.ProjectId);
            var userId = this.User.GetGuidUserIdFromClaims().ToString();
            // TryEnqueueBuild answers with a flag and a run id. A false flag is reported as 409
            // Conflict. Otherwise the response is 202 Accepted carrying the run id, which the
            // client can pass to GetBuildRun or CancelBuild.
            var (accepted, runId) = BuildManager.TryEnqueueBuild(request.ProjectId, userId);
            if (!accepted)
                return Conflict(new { error = "A build is already in progress for this project" });
            return Accepted(new { runId });
        }

        [HttpPost]
        [Route("build/{runId:guid}/cancel")]
        public IActionResult CancelBuild(Guid runId)
        {
            var projectId = Repository.Get<RelationshipBuildRun>()
                .Where(r => r.Id == runId)
                .Select(r => r.ProjectId)
                .FirstOrDefault();
            // An unknown run id is reported as 404 before any authorization check.
            if (projectId == Guid.Empty)
                return NotFound();
            AuthService.AuthorizeProjectWriter(projectId);
            var cancelled = BuildManager.TryCancel(runId);
            // When TryCancel returns false, the caller also gets 404, the same answer as for an
            // unknown run.
            if (!cancelled)
                return NotFound();
            return Ok();
        }

        [HttpGet]
        [Route("build/{runId:guid}")]
        public async Task<IActionResult> GetBuildRun(Guid runId)
        {
            // The "ConflictEntries" include loads the run's conflict entries, so the mapped
            // BuildRunDto can contain them.
            var run = await Repository.Get<RelationshipBuildRun>("ConflictEntries")
                .FirstOrDefaultAsync(r => r.Id == runId);

            if (run == null)
                return NotFound();

            // Reader rights are checked only after loading, because the project id comes from the
            // run row.
            AuthService.AuthorizeProjectReader(run.ProjectId);

            var dto = _mapper.Map<BuildRunDto>(run);
            return Ok(dto);
        }

        [HttpGet]
        [Route("build")]
        public async Task<IActionResult> GetLatestBuildRun([FromQuery] Guid projectId, [FromQuery] bool latest = true)
        {
            AuthService.AuthorizeProjectReader(projectId);

            // Picks the run with the latest StartedAt for the project; a project with no runs gets
            // 204 No Content.
            var run = await Repository.Get<RelationshipBuildRun>("ConflictEntries")
                .Where(r => r.ProjectId == projectId)
                .OrderByDescending(r => r.StartedAt)
                .FirstOrDefaultAsync();

            if (run == null)
                return NoContent();

            var dto = _mapper.Map<BuildRunDto>(run);
            return Ok(dto);
        }

        [HttpPost]
        [Route("clearOverrides")]
        public async Task ClearOverrides([FromBody] ProjectScopedRequest request, [FromServices] IClearRelationshipOverridesCommand cmd, [FromServices] ICommandBusinessObject commandBo)
        {
            // Unlike the line, cell and assignment actions, this one and ResetAll send no
            // notification and return no body.
            await commandBo.DoAuthorizedCommand(request.ProjectId, () => cmd.Do(request.ProjectId));
        }

        [HttpPost]
        [Route("resetAll")]
        public async Task ResetAll([FromBody] ProjectScopedRequest request, [FromServices] IResetAllRelationshipsCommand cmd, [FromServices] ICommandBusinessObject commandBo)
        {
            await commandBo.DoAuthorizedCommand(request.ProjectId, () => cmd.Do(request.ProjectId));
        }

        [HttpPost]
        [Route("conflicts/{entryId:guid}/reviewed")]
        public async Task SetConflictReviewed(Guid entryId, [FromBody] SetConflictReviewedRequest request)
        {
            // Finds the run whose ConflictEntries contain the entry and takes that run's
            // ProjectId. There is no not-found branch, so an unknown entry id passes Guid.Empty on
            // to AuthorizeProjectWriter.
            var projectId = await Repository.Get<RelationshipBuildRun>("ConflictEntries")
                .Where(r => r.ConflictEntries.Any(e => e.Id == entryId))
                .Select(r => r.ProjectId)
                .FirstOrDefaultAsync();
            AuthService.AuthorizeProjectWriter(projectId);
            await BO.SetConflictReviewed(entryId, request.Reviewed);
        }

        [HttpPost]
        [Route("build/{runId:guid}/conflicts/resetReviewed")]
        public async Task ResetBuildRunReviewed(Guid runId)
        {
            // Only ProjectId is needed here, so the run is queried without the conflict-entry
            // include.
            var projectId = await Repository.Get<RelationshipBuildRun>()
                .Where(r => r.Id == runId)
                .Select(r => r.ProjectId)
                .FirstOrDefaultAsync();
            AuthService.AuthorizeProjectWriter(projectId);
            await BO.ResetBuildRunReviewed(runId);
        }
    }
}
