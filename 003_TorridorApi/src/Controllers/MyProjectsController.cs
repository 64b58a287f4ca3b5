/*
 * Serves HTTP endpoints for the current user's projects, and most actions pass straight through to
 * the injected business object. Snapshot import is limited by a shared import guard and answers
 * 429 with a short retry hint when no slot is free. Archive export checks the request and then
 * takes a per-user and global slot from the export guard. It then streams newline-delimited JSON
 * under a time limit linked to the client's cancellation: the manifest first, then each item from
 * the business object, with blank-line heartbeats while an item is slow to arrive. Every path that
 * gets past the guard releases the slot in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Microsoft.AspNetCore.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Torridor.Api.Filters;
using Torridor.Api.Services;
using Torridor.Api.Services.auth;
using Torridor.Business.BO;
using Torridor.Business.Commands.ProjectCommands;
using Torridor.Business.DTO.Projects;

namespace Torridor.Api.Controllers
{
    [Produces("application/json")]
    [Route("api/myprojects")]
    [TorridorAuth]
    public class MyProjectsController : ControllerBase, IDisposable
    {
        /// <summary>
        /// Every action except the segmentation update and the guard handling delegates its work to
        /// this object.
        /// </summary>
        public IMyProjectsBusinessObject BO { get; private set; }

        /// <summary>
        /// Keyed by user id; TryEnter reports UserBusy or ServerBusy when the slot cannot be taken.
        /// </summary>
        private readonly ExportConcurrencyGuard exportGuard;
        private readonly ImportConcurrencyGuard importGuard;
        private readonly IOptions<JsonOptions> mvcJsonOptions;
        private readonly IOptions<ExportOptions> exportOptions;
        private readonly ILogger<MyProjectsController> logger;
        /// <summary>
        /// Static, so all controller instances share it; it is built once, from the MVC options of
        /// the first instance that asks for it.
        /// </summary>
        private static JsonSerializerOptions archiveJsonOptions;
        /// <summary>
        /// Compared against distinct ids, so repeated ids in a request do not count toward the cap.
        /// </summary>
        private const int MaxExportProjectIds = 10_000;
        /// <summary>
        /// Seconds without a produced item before a blank heartbeat line is written.
        /// </summary>
        private const int HeartbeatSeconds = 15;

        public MyProjectsController(IMyProjectsBusinessObject bo,
            ExportConcurrencyGuard exportGuard, ImportConcurrencyGuard importGuard,
            IOptions<JsonOptions> mvcJsonOptions, IOptions<ExportOptions> exportOptions,
            ILogger<MyProjectsController> logger)
        {
            this.BO = bo;
            this.exportGuard = exportGuard;
            this.importGuard = importGuard;
            this.mvcJsonOptions = mvcJsonOptions;
            this.exportOptions = exportOptions;
            this.logger = logger;
        }

        public void Dispose()
        {
            this.BO = null;
        }

        /// <summary>
        /// Copies the MVC serializer settings and turns indentation off, so each item serializes
        /// onto a single line, which the NDJSON framing needs.
        /// </summary>
        private JsonSerializerOptions JsonOpts =>
            archiveJsonOptions ??= new JsonSerializerOptions(mvcJsonOptions.Value.JsonSerializerOptions)
            {
                WriteIndented = false
            };

        [HttpPost]
        [Route("{projectId:guid}/copy")]
        public async Task<SnapshotImportResult> Copy(Guid projectId)
        {
            return await this.BO.CopySnapshot(projectId);
        }

        [HttpPost]
        [Route("import/snapshot")]
        [SnapshotImportSizeLimit]
        public async Task<ActionResult<SnapshotImportResult>> ImportSnapshot([FromBody] ProjectSnapshot template, CancellationToken ct, bool quiet = false)
        {
            // False means no import slot could be taken; the wait honours the request's
            // cancellation token.
            var entered = await importGuard.TryEnterAsync(ct);
            if (!entered)
            {
                Response.Headers.RetryAfter = "5";
                return StatusCode(429, new { message = "The server is busy importing other projects - try again in a few moments." });
            }

            // This point is reached only after a successful enter, so each slot taken is paired
            // with exactly one release.
            try
            {
                return await this.BO.ImportSnapshot(template, quiet);
            }
            finally
            {
                importGuard.Exit();
            }
        }

        [HttpPost]
        [Route("notify-me")]
        public async Task NotifyMe()
        {
            await this.BO.NotifyMe();
        }

        [HttpGet]
        [Route("{projectId:guid}/export/snapshot")]
        public async Task<ProjectSnapshot> ExportSnapshot(Guid projectId)
        {
            return await this.BO.ExportSnapshot(projectId);
        }

        [HttpPost]
        [Route("add")]
        public async Task<ProjectDetailsDto> Add([FromBody] ProjectDetailsDto template)
        {
            return await BO.Add(template);
        }

        [HttpPost]
        [Route("update")]
        public async Task<ProjectDetailsDto> Update([FromBody] ProjectDetailsDto template)
        {
            return await this.BO.Update(template);
        }

        [HttpPost]
        [Route("update/withSegmentation")]
        public async Task<ProjectDetailsDto> Update([FromServices] Business.BO.ICommandBusinessObject commandsBo, [FromServices] IUpdateProjectDetailsCommand cmd, [FromBody] ProjectSegmentationUpate template)
        {
            // DoAuthorizedCommand receives the project id from the body and the command as a
            // delegate, so the command runs only through that call.
            return await commandsBo.DoAuthorizedCommand(template.Project.Id, () => cmd.Do(template));
        }

        [HttpPost]
        [Route("{projectId:guid}/update/users")]
        public async Task UpdateUsers(Guid projectId, [FromBody] List<ProjectDetailsDto.ProjectUserRole> users)
        {
            await this.BO.UpdateUsers(projectId, users);
        }

        [HttpPost]
        [Route("{projectId:guid}/update/metadata")]
        public async Task<ProjectMetadataDto> UpdateMetadata(Guid projectId, [FromBody] ProjectMetadataDto template)
        {
            return await this.BO.UpdateMetadata(projectId, template);
        }

        [HttpPost]
        [Route("{projectId:guid}/update/decorationStyles")]
        public async Task<ProjectDecorationStylesDto> UpdateDecorationStyles(Guid projectId, [FromBody] ProjectDecorationStylesDto template)
        {
            return await this.BO.UpdateDecorationStyles(projectId, template);
        }

        [HttpPost]
        [Route("{projectId:guid}/update/user-roles")]
        public async Task UpdateUserRoles(Guid projectId, [FromBody] List<ProjectDetailsDto.ProjectUserRoleUpdate> updates)
        {
            await this.BO.UpdateUserRoles(projectId, updates);
        }

        [HttpPost]
        [Route("{projectId:guid}/users/{userId:guid}/remove")]
        public async Task RemoveUser(Guid projectId, Guid userId)
        {
            await this.BO.RemoveUser(projectId, userId);
        }

        [HttpGet]
        [Route("{projectId:guid}/delete")]
        public async Task Delete(Guid projectId)
        {
            await this.BO.Delete(projectId);
        }

        [HttpGet]
        [Route("{projectId:guid}/archive")]
        public async Task Archive(Guid projectId)
        {
            await this.BO.Archive(projectId);
        }

        [HttpGet]
        [Route("{projectId:guid}/restore")]
        public async Task Restore(Guid projectId)
        {
            await this.BO.Restore(projectId);
        }

        [HttpGet]
        [Route("{projectId:guid}")]
        public async Task<ProjectDetailsDto> Details(Guid projectId)
        {
            return await this.BO.Details(projectId);
        }

        [HttpGet]
        [Route("{projectId:guid}/dash")]
        public async Task<ProjectDash> Dash(Guid projectId)
        {
            return await this.BO.Dash(projectId);
        }

        [HttpGet]
        [Route("default")]
        public Task<ProjectDetailsDto> Default()
        {
            // Returns the business object's task without awaiting it, since there is nothing to do
            // after it completes.
            return this.BO.Default();
        }

        [HttpGet]
        public IEnumerable<Torridor.Business.DTO.Users.UserProjectInfo> List()
        {
            return this.BO.Get();
        }

        /// <summary>
        /// Streams an archive dump: the manifest first, then one JSON line per
        /// exported item.
        /// </summary>
        [HttpPost]
        [Route("export/archive")]
        [Produces("application/x-ndjson")]
        [ArchiveExportSizeLimit]
        public async Task ExportArchive([FromBody] ExportArchiveRequest request, CancellationToken ct)
        {
            // The action returns a plain Task rather than an ActionResult, so error responses are
            // written to the response by hand.
            if (request?.ProjectIds == null || !ModelState.IsValid)
            {
                Response.StatusCode = StatusCodes.Status400BadRequest;
                Response.ContentType = "application/json";
                await Response.WriteAsync(JsonSerializer.Serialize(new { message = "Invalid export request." }));
                return;
            }

            // Duplicates collapse here, so ids [a, a, b] give a set of 2.
            var selected = request.ProjectIds.ToHashSet();
            if (selected.Count > MaxExportProjectIds)
            {
                Response.StatusCode = StatusCodes.Status400BadRequest;
                Response.ContentType = "application/json";
                await Response.WriteAsync(JsonSerializer.Serialize(new { message = "Too many projects selected for export." }));
                return;
            }

            var userId = this.BO.CurrentUserId();
            // The user check is reported before the global one, so a user who already has an
            // export running gets the user-scoped message even when the server is also full.
            var entry = exportGuard.TryEnter(userId);
            if (entry == ExportEntryResult.UserBusy)
            {
                Response.StatusCode = StatusCodes.Status429TooManyRequests;
                Response.ContentType = "application/json";
                await Response.WriteAsync(JsonSerializer.Serialize(new
                {
                    message = "An export is already running for your account.",
                    scope = "user"
                }));
                return;
            }
            if (entry == ExportEntryResult.ServerBusy)
            {
                // Only the global rejection carries a retry hint, of 300 seconds; the per-user
                // case waits on the user's own export.
                Response.Headers.RetryAfter = "300";
                Response.StatusCode = StatusCodes.Status429TooManyRequests;
                Response.ContentType = "application/json";
                logger.LogWarning("Archive export rejected by the global concurrency cap for user {UserId}.", userId);
                await Response.WriteAsync(JsonSerializer.Serialize(new
                {
                    message = "The server is busy with other exports. Try again in a few minutes.",
                    scope = "global"
                }));
                return;
            }

            // Cancels when the client disconnects or when the time limit elapses, whichever comes
            // first.
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The limit never drops below 60 seconds: a configured 30 becomes 60, while 120 stays
            // 120.
            limit.CancelAfter(TimeSpan.FromSeconds(Math.Max(60, exportOptions.Value.MaxRequestSeconds)));
            try
            {
                var manifest = await this.BO.GetArchiveManifest(request.IncludeArchived, selected);
                // Set before the manifest is written, so the host appears in the first line of the
                // stream.
                manifest.SourceHost = Request.Host.Value;
                Response.ContentType = "application/x-ndjson";
                // The file name embeds the current UTC time as year, month, day, hour and minute.
                Response.Headers.ContentDisposition = $"attachment; filename=\"torridor-projects-{DateTime.UtcNow:yyyyMMdd-HHmm}.torridor-archive\"";
                // Asks a buffering reverse proxy to pass lines and heartbeats through as they are
                // written.
                Response.Headers["X-Accel-Buffering"] = "no";
                Response.Headers.CacheControl = "no-store";

                // The manifest goes out as the first line, and the item lines are produced from
                // that same manifest; both use the limited token.
                await WriteArchiveLine(manifest, limit.Token);
                await StreamArchiveLines(this.BO.ExportArchiveLines(manifest, limit.Token), limit.Token);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Client disconnected; nothing to report
            }
            catch (OperationCanceledException) when (limit.IsCancellationRequested)
            {
                logger.LogWarning("Archive export exceeded the configured duration limit for user {UserId}.", userId);
                // Once headers and part of the body have gone out, the status can no longer be
                // changed. Aborting drops the connection so the client sees a truncated download
                // rather than a file that looks complete. Before the response starts, the partial
                // headers are cleared and an error status with a message is returned instead.
                if (Response.HasStarted)
                {
                    HttpContext.Abort();
                }
                else
                {
                    Response.Clear();
                    Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                    Response.ContentType = "application/json";
                    await Response.WriteAsync(JsonSerializer.Serialize(new { message = "The export took too long and was stopped." }));
                }
            }
            catch (IOException ex) when (ct.IsCancellationRequested)
            {
                // Write failures after a client disconnect are expected, so they are logged at
                // information level and the connection is dropped.
                logger.LogInformation(ex, "Archive export write failed after the client disconnected.");
                HttpContext.Abort();
            }
            catch (Exception ex) when (Response.HasStarted)
            {
                logger.LogError(ex, "Archive export failed after the response started.");
                HttpContext.Abort();
            }
            finally
            {
                // Runs on every path after the guard admitted the request, including timeouts and
                // aborts.
                exportGuard.Exit(userId);
            }
        }

        /// <summary>
        /// Runs each MoveNextAsync as its own task so that it can be waited on with a timeout. A
        /// timeout does not stop the step in flight: the same task keeps being awaited, with one
        /// heartbeat written per interval, until it yields an item or the end.
        /// </summary>
        private async Task StreamArchiveLines(IAsyncEnumerable<object> lines, CancellationToken ct)
        {
            var enumerator = lines.GetAsyncEnumerator(ct);
            Task<bool> moveNext = null;
            try
            {
                while (true)
                {
                    // CancellationToken.None lets the task always start; cancellation reaches the
                    // producer through the token given to GetAsyncEnumerator.
                    moveNext = Task.Run(() => enumerator.MoveNextAsync().AsTask(), CancellationToken.None);
                    bool hasNext;
                    while (true)
                    {
                        try
                        {
                            // WaitAsync throws TimeoutException after the interval while leaving
                            // moveNext running, and throws OperationCanceledException on
                            // cancellation, which leaves moveNext set for the finally block.
                            hasNext = await moveNext.WaitAsync(TimeSpan.FromSeconds(HeartbeatSeconds), ct);
                            break;
                        }
                        catch (TimeoutException)
                        {
                            // Blank-line heartbeat: keeps proxies from closing the connection
                            // while the next line is still being produced.
                            await Response.Body.WriteAsync("\n"u8.ToArray(), ct);
                            await Response.Body.FlushAsync(ct);
                        }
                    }
                    // Clearing it marks that no reader step is in flight, so the finally block
                    // skips the wait.
                    moveNext = null;
                    if (!hasNext)
                    {
                        // The producer is exhausted and every item has already been written and
                        // flushed.
                        break;
                    }
                    // Current is read only after MoveNextAsync returned true, and before the next
                    // step starts.
                    await WriteArchiveLine(enumerator.Current, ct);
                }
            }
            finally
            {
                if (moveNext != null)
                {
                    // Let an in-flight reader step finish before closing the enumerator;
                    // MoveNextAsync on a disposed enumerator is not defined.
                    try { await moveNext; } catch { }
                }
                // Runs after any in-flight step has settled, so it also runs when the loop exits
                // by cancellation or a failed write.
                await enumerator.DisposeAsync();
            }
        }

        private async Task WriteArchiveLine(object line, CancellationToken ct)
        {
            // Passing the runtime type makes each item serialize with its concrete type's
            // properties, even though the sequence is typed as object.
            await JsonSerializer.SerializeAsync(Response.Body, line, line.GetType(), JsonOpts, ct);
            await Response.Body.WriteAsync("\n"u8.ToArray(), ct);
            // Flushing after every line sends each record straight away instead of holding it in
            // the response buffer.
            await Response.Body.FlushAsync(ct);
        }
    }
}
