using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Torridor.Business.DomainEntities.OperatingLines;
using Torridor.Business.Services;
using Torridor.Business.Services.NotificationHub;
using Torridor.Business.Commands;
using Torridor.Business.Commands.OperatingLines;

namespace Torridor.Api.Services;

/// <summary>
/// Orchestrates the BuildRelationships background work as a single queue drained by
/// worker tasks. The pipeline is I/O bound, so concurrency is set to 
/// <see cref="ConcurrentRequests"/> rather than tied to the CPU count.
/// <para/>
/// At most one run per project is pending at a time – enqueuing a second request for the
/// same project while one is tracked is rejected; runs of the same project are additionally
/// serialised via a per-project semaphore.
/// The manager keeps its tracking state in memory, so it is lost on every Torridor.Api restart.
/// </summary>
public class RelationshipBuildManager : BackgroundService, IRelationshipBuildTracker
{
    /// <summary>
    /// Maximum number of builds that are processed simultaneously.
    /// </summary>
    public int ConcurrentRequests { get; set; } = 3;

    /// <summary>
    /// Pause in milliseconds, that the manager sleeps when the queue is empty before checking again.
    /// </summary>
    public int QueueWait { get; set; } = 100;
    
    private readonly IServiceScopeFactory ScopeFactory;
    private readonly ILogger<RelationshipBuildManager> Logger;

    private readonly ConcurrentQueue<RelationshipBuildRequest> queue = new ConcurrentQueue<RelationshipBuildRequest>();
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> projectLocks = new ConcurrentDictionary<Guid, SemaphoreSlim>();
    private readonly ConcurrentDictionary<Guid, Guid> pendingByProject = new ConcurrentDictionary<Guid, Guid>();
    private readonly ConcurrentDictionary<Guid, CancellationTokenSource> activeRuns = new ConcurrentDictionary<Guid, CancellationTokenSource>();



public RelationshipBuildManager(IServiceScopeFactory scopeFactory, ILogger<RelationshipBuildManager> logger)
    {
        this.ScopeFactory = scopeFactory;
        this.Logger = logger;
    }

    /// <summary>
    /// Records a queued build run and places the work on the queue. The run row
    /// is stored as <see cref="BuildRunStatus.Pending"/> and the project is pinned to it.
    /// Returns false when a run is already pending for the project – the request
    /// is not queued and the caller should return 409 Conflict.
    /// </summary>
    public (bool Accepted, Guid? BuildRunId) TryEnqueueBuild(Guid projectId, string userId)
    {
        var buildRunId = Guid.NewGuid();

        // Claiming the project slot first makes the check and the reservation one atomic step, so
        // two concurrent calls for the same project cannot both insert a pending row.
        if (!this.pendingByProject.TryAdd(projectId, buildRunId))
        {
            return (false, null);
        }

        try
        {
            using (var scope = this.ScopeFactory.CreateScope())
            using (var repo = scope.ServiceProvider.GetRequiredService<ITorridorRepository>())
            {
                // Insert the queued row
                var run = new RelationshipBuildRun
                {
                    Id = buildRunId,
                    ProjectId = projectId,
                    Status = BuildRunStatus.Pending,
                    StartedAt = DateTime.UtcNow,
                    PairsTotal = 0,
                    PairsProcessed = 0,
                };

                repo.Add(run);

                // Pin the project to this run until the run finishes, so other surfaces know a
                // build is in flight (see `Project.ActiveBuildRunId`).
                var project = repo.Get<Business.DomainEntities.Projects.Project>()
                                   .FirstOrDefault(p => p.Id == projectId);
                if (project != null)
                {
                    project.ActiveBuildRunId = buildRunId;
                    repo.Update(project);
                }

                repo.SaveChanges();

                // Enqueue only after SaveChanges succeeds, so a worker never picks up a run whose
                // row is not yet stored.
                this.queue.Enqueue(new RelationshipBuildRequest(projectId, buildRunId, userId));
                return (true, buildRunId);
            }
        }
        catch
        {
            // Release the slot if the insert fails, otherwise the project would stay blocked until
            // restart with nothing queued to free it.
            this.pendingByProject.TryRemove(projectId, out _);
            throw;
        }
    }

    /// <summary>
    /// Cancels the build run with the given id. Returns true when the request was accepted.
    /// A run that has not started yet is cancelled as soon as a worker picks it up; a running one
    /// observes the cancellation via the linked CTS.
    /// </summary>
    public bool TryCancel(Guid buildRunId)
    {
        // Set inside the update delegate, which AddOrUpdate may invoke more than once under
        // contention.
        bool ok = true;

        // A cancel can arrive before the worker registers the run; storing an already-cancelled
        // source lets ProcessQueueEntry see the request when it later swaps in its own linked
        // source.
        this.activeRuns.AddOrUpdate(
            buildRunId,
            _ => {
                var cancellationTokenSource = new CancellationTokenSource();
                cancellationTokenSource.Cancel();
                return cancellationTokenSource;
            },
            (_, existing) => {
                try
                {
                    // Cancel throws on a source the worker has already disposed, which is reported
                    // as a rejected cancel.
                    existing.Cancel();
                }
                catch
                {
                    ok = false;
                }
                return existing;
            });
        return ok;
    }

    /// <summary>Returns the build run id currently associated with a project, or null.</summary>
    public Guid? GetCurrentForProject(Guid projectId)
    {
        if (this.pendingByProject.TryGetValue(projectId, out var buildRunId))
        {
            return buildRunId;
        }

        return null;
    }


    /// <summary>
    /// True while a build run for the project is being tracked (queued, running or
    /// just transitioning to a terminal state). After a Torridor.Api restart this returns
    /// false even if the DB still has a non-terminal row.
    /// </summary>
    public bool IsBuildActive(Guid projectId)
    {
        return this.pendingByProject.ContainsKey(projectId);
    }

    public override void Dispose()
    {
        // Sources still held by running workers are disposed here too; their later Cancel or
        // Dispose calls are wrapped in try blocks.
        foreach(var cancellationTokenSource in this.activeRuns.Values)
        {
            try { cancellationTokenSource.Dispose(); } catch {}
        }

        foreach (var projectSemaphore in this.projectLocks.Values)
        {
            try { projectSemaphore.Dispose(); } catch {}
        }

        base.Dispose();
    }

    /// <summary>
    /// Starts the queue processing. No more than <see cref="ConcurrentRequests"/> builds run
    /// simultaneously; each acquires its project's semaphore inside the worker task, so per-project
    /// serialisation still applies on top of the global cap.
    /// </summary>
    /// <param name="stopToken">token to control the queue (especially the stop option)</param>
    /// <returns>the async task with an exception handler</returns>
    protected override async Task ExecuteAsync(CancellationToken stopToken)
    {
        // Created per execution with equal initial and maximum counts; each worker releases
        // exactly one slot, so the count never exceeds the cap.
        var waitSignal = new SemaphoreSlim(this.ConcurrentRequests, this.ConcurrentRequests);

        while (!stopToken.IsCancellationRequested)
        {
            if (this.queue.TryDequeue(out var request))
            {
                // Dequeued before taking a slot, so on shutdown a dequeued request whose wait is
                // cancelled is dropped without being processed.
                await waitSignal.WaitAsync(stopToken);

                // Fire and forget: exceptions are handled in ProcessQueueEntry, and the finally
                // always returns the slot even if it throws.
                _ = Task.Run(async () => {
                    try
                    {
                        await this.ProcessQueueEntry(request, stopToken);
                    }
                    finally
                    {
                        waitSignal.Release();
                    }
                });
            }
            else
            {
                try 
                { 
                    // Polling pause; the stop token ends the delay immediately and leaves the
                    // loop.
                    await Task.Delay(this.QueueWait, stopToken); 
                } 
                catch (OperationCanceledException) 
                { 
                    break; 
                }
            }
        }
    }

    /// <summary>
    /// Executes the entries priorly added to the queue.
    /// Note that if the queue is bigger than the concurrent requests limit the remaining 
    /// entries will be evaluated as slots get free.
    /// </summary>
    /// <param name="request">the entry to process</param>
    /// <param name="stopToken">token to control the queue (especially the stop option)</param>
    /// <returns>the async task with an exception handler</returns>
    private async Task ProcessQueueEntry(RelationshipBuildRequest request, CancellationToken stopToken)
    {
        var projectSemaphore = this.projectLocks.GetOrAdd(request.ProjectId, _ => new SemaphoreSlim(1, 1));

        var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(stopToken);
        this.activeRuns.AddOrUpdate(
            request.BuildRunId,
            linkedCts,
            (_, existing) => {
                // Carry over a cancel requested before the worker started, so the run stops at the
                // semaphore wait instead of running.
                if(existing.IsCancellationRequested)
                {
                    linkedCts.Cancel();
                }

                try
                {
                    // The replaced source belongs to no one else once swapped out, so it is
                    // disposed here.
                    existing.Dispose();
                }
                catch
                {
                }
                return linkedCts;
            });

        // Acquire the project lock. If the run is cancelled while waiting, exit
        try
        {
            // Waits behind an earlier run of the same project; with the pending check only one run
            // should normally be here per project.
            await projectSemaphore.WaitAsync(linkedCts.Token);
        }
        catch (OperationCanceledException)
        {
            // A run cancelled before it started still clears the project pin and its pending slot.
            await this.ClearActive(request);
            this.activeRuns.TryRemove(request.BuildRunId, out _);
            linkedCts.Dispose();
            return;
        }

        // Ready to go...
        try
        {
            try
            {
                using (var scope = this.ScopeFactory.CreateScope())
                {
                    var builder = scope.ServiceProvider.GetRequiredService<IRelationshipBuilderService>();

                    await builder.RunBuild(request.ProjectId, request.BuildRunId, linkedCts.Token);

                    // Logged inside the same scope as the build, after it returns; a cancelled or
                    // failed build is skipped by the status check there.
                    await this.TryLogBuildCommand(scope, request);
               }
            }
            catch (Exception e)
            {
                // Swallowed so the finally block still releases the project lock and frees the
                // pending slot.
                Logger.LogError(e, "Unhandled error in RelationshipBuildManager processing {0}.", request.BuildRunId);
            }
        }
        finally
        {
            // Release before ClearActive so a following run for this project can start while the
            // pin is being cleared.
            projectSemaphore.Release();
            await this.ClearActive(request);
            this.activeRuns.TryRemove(request.BuildRunId, out _);
            linkedCts.Dispose();
        }
    }

    /// <summary>
    /// Creates a Command Stack record for successful Build Relationship executions
    /// </summary>
    /// <param name="scope">current operational scope</param>
    /// <param name="request">executed request</param>
    /// <returns>The execution task</returns>
    private async Task TryLogBuildCommand(IServiceScope scope, RelationshipBuildRequest request)
    {
        try
        {
            var repo = scope.ServiceProvider.GetRequiredService<ITorridorRepository>();

            var run = await repo.Get<RelationshipBuildRun>()
                    .FirstOrDefaultAsync(r => r.Id == request.BuildRunId);

            // Only a completed run goes on the command stack; missing, failed or cancelled runs
            // leave no undo entry.
            if(run == null || run.Status != BuildRunStatus.Completed)
            {
                return;
            }


            var commandService = scope.ServiceProvider.GetRequiredService<ICommandService>();
            var notifier = scope.ServiceProvider.GetRequiredService<INotificationService>();

            // Build a replay command ready for the undo/redo stack and execute it so the build
            // shows up in the user's command history and notifies other connected clients.
            var buildCommand = scope.ServiceProvider.GetRequiredService<IBuildRelationshipsCommand>();
            var commandResult = await buildCommand.Do(request.ProjectId, request.BuildRunId);

            var logged = await commandService.LogCommandResult(commandResult, request.UserId);
            await notifier.NotifyCommandExecuted(request.ProjectId, logged);
        }
        catch (Exception e)
        {
            // Failure to record history does not fail the build, which is already stored.
            Logger.LogError(e, "Unable to log Build Relationships entry on the command stack for run {0}.", request.BuildRunId);
        }
    }

    /// <summary>
    /// Clears the Project.ActiveBuildRunId reference when the build run is terminated
    /// </summary>
    /// <param name="request">terminated build request</param>
    /// <returns>task holder</returns>
    private async Task ClearActive(RelationshipBuildRequest request)
    {
        try
        {
            using (var scope = this.ScopeFactory.CreateScope())
            using (var repo = scope.ServiceProvider.GetRequiredService<ITorridorRepository>())
            {
                // A run still Pending here never started: it was cancelled before the build took it.
                var run = await repo.Get<RelationshipBuildRun>()
                    .FirstOrDefaultAsync(r => r.Id == request.BuildRunId && r.Status == BuildRunStatus.Pending);
                if (run != null)
                {
                    run.Status = BuildRunStatus.Cancelled;
                    run.CompletedAt = DateTime.UtcNow;
                    await repo.SaveChangesAsync();
                }

                var project = await repo.Get<Business.DomainEntities.Projects.Project>()
                    .FirstOrDefaultAsync(p => p.Id == request.ProjectId);
                // Only clear the pin if it still points at this run, leaving a newer run's pin
                // untouched.
                if (project != null && project.ActiveBuildRunId == request.BuildRunId)
                {
                    project.ActiveBuildRunId = null;
                    repo.Update(project);
                    await repo.SaveChangesAsync();
                }
            }
        }
        catch (Exception e)
        {
            Logger.LogWarning(e, "Failed to clear ActiveBuildRunId for project {0}.", request.ProjectId);
        }

        // Freed after the DB clear, and even if the clear failed, so the project can always accept
        // a new build.
        this.pendingByProject.TryRemove(request.ProjectId, out _);
    }
}
