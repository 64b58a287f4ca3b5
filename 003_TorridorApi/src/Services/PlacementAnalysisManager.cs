/*
 * Runs a background loop that polls PlacementAnalysisQueue and starts each dequeued entry on its
 * own task, with at most ConcurrentRequests of them running at once. Each entry first takes a
 * one-slot semaphore for its project, so runs for the same project wait for one another while runs
 * for different projects can overlap. The entry's shared progress object then moves from Active to
 * Succeeded, Canceled or Failed. Each of those status changes is written to the stored
 * PlacementAnalysisSet and pushed through the notification service. updateAnalysisRecord does the
 * write and copies the set's staleness flags back into the progress object before the next
 * notification goes out.
 */
using Microsoft.EntityFrameworkCore;
using Torridor.Business.Analysis;
using static Torridor.Business.DomainEntities.Analysis.AnalysisSet;
using Torridor.Business.DomainEntities.PlacementAnalysis;
using Torridor.Business.DTO.PlacementAnalysis;
using Torridor.Business.Services;
using Torridor.Business.Services.NotificationHub;
using Torridor.Business.Services.PlacementAnalysis;
using System.Collections.Concurrent;

namespace Torridor.Api.Services
{
    public class PlacementAnalysisManager : BackgroundService
    {
        private readonly PlacementAnalysisQueue Queue;
        private readonly ILogger<PlacementAnalysisManager> Logger;
        private readonly IServiceScopeFactory ScopeFactory;
        /// <summary>
        /// Milliseconds the loop sleeps when the queue is empty. ConcurrentRequests is read only
        /// once, when ExecuteAsync starts, so changing it later has no effect on the running loop.
        /// </summary>
        public int QueueWait { get; set; } = 100;
        public int ConcurrentRequests { get; set; } = 3;
        public int BatchSize { get; set; } = 500;

        // One-slot mutex per project.  Serializes top-level analysis runs so we never have two runs
        // for the same project at once.
        private readonly ConcurrentDictionary<Guid, SemaphoreSlim> projectMutexes = new ConcurrentDictionary<Guid, SemaphoreSlim>();

        public PlacementAnalysisManager(PlacementAnalysisQueue queue, IServiceScopeFactory scopeFactory, ILogger<PlacementAnalysisManager> logger)
        {
            Queue = queue;
            ScopeFactory = scopeFactory;
            Logger = logger;
        }

        /// <summary>
        /// Disposes every per-project semaphore created so far, then clears the map before the base
        /// service is disposed.
        /// </summary>
        public override void Dispose()
        {
            foreach (var m in projectMutexes.Values)
            {
                m.Dispose();
            }
            projectMutexes.Clear();
            base.Dispose();
        }

        private async Task ProcessQueueEntry(PlacementAnalysisProgress progress, CancellationToken stopToken)
        {
            // Semaphores are created lazily, one per project ID, and are removed only in Dispose.
            var projectMutex = projectMutexes.GetOrAdd(progress.HostProjectId, _ => new SemaphoreSlim(1, 1));

            // If shutdown is requested while this call is waiting, it throws before the try block
            // starts. Release is then skipped, which is correct because the slot was never taken.
            await projectMutex.WaitAsync(stopToken);
            try
            {
                // This scope, with its repository and notifier, lives for the whole entry and is
                // used for every status write and notification.
                using var thisScope = ScopeFactory.CreateScope();
                using var scopedRepo = thisScope.ServiceProvider.GetService<ITorridorRepository>()!;
                var notifier = thisScope.ServiceProvider.GetRequiredService<INotificationService>();

                try
                {
                    // The entry was cancelled while still waiting in the queue, so it is finalized
                    // as Canceled without running the analyzer.
                    if (progress.Status == AnalysisStatus.Canceling)
                    {
                        progress.EndDate = DateTime.UtcNow;
                        progress.Status = AnalysisStatus.Canceled;
                        await updateAnalysisRecord(scopedRepo, progress);
                        await notifier.NotifyPlacementAnalysisProgress(progress.HostProjectId, progress);
                        return;
                    }

                    // Resets the completed count and stamps the start time, so a re-queued set
                    // reports fresh numbers.
                    progress.StartDate = DateTime.UtcNow;
                    progress.CompletedCalculations = 0;
                    progress.Status = AnalysisStatus.Active;
                    await updateAnalysisRecord(scopedRepo, progress);
                    await notifier.NotifyPlacementAnalysisProgress(progress.HostProjectId, progress);

                    // The analyzer reports (Done, Total) through this callback. Done is clamped to
                    // Total, so (120, 100) is stored as 100. The notification is not awaited, so
                    // reporting never holds up the analysis.
                    var progressReporter = new Progress<(int Done, int Total)>(p =>
                    {
                        progress.TotalCalculations = p.Total;
                        progress.CompletedCalculations = Math.Min(p.Done, p.Total);
                        _ = notifier.NotifyPlacementAnalysisProgress(progress.HostProjectId, progress);
                    });

                    // Fresh analyzer resolution per entry, rooted in its own disposed scope, so per-project state
                    // can never bleed across queue entries.
                    using (var analyzerScope = ScopeFactory.CreateScope())
                    {
                        var analyzer = analyzerScope.ServiceProvider.GetRequiredService<IPlacementFeatureAnalyzer>();
                        await analyzer.AnalyzeAsync(
                            progress.PlacementAnalysisSetId,
                            progress.HostProjectId,
                            progress.Criteria,
                            progressReporter,
                            stopToken
                        );
                    }

                    // On host shutdown the method returns without a final write, so the stored
                    // record keeps the last persisted status, Active.
                    if (stopToken.IsCancellationRequested)
                    {
                        return;
                    }

                    // Cancellation flag flipped mid-run.
                    if (progress.Status == AnalysisStatus.Canceling)
                    {
                        progress.EndDate = DateTime.UtcNow;
                        progress.Status = AnalysisStatus.Canceled;
                        await updateAnalysisRecord(scopedRepo, progress);
                        await notifier.NotifyPlacementAnalysisProgress(progress.HostProjectId, progress);
                        return;
                    }

                    progress.EndDate = DateTime.UtcNow;
                    progress.Status = AnalysisStatus.Succeeded;
                    await updateAnalysisRecord(scopedRepo, progress);
                    await notifier.NotifyPlacementAnalysisProgress(progress.HostProjectId, progress);

                    // Elapsed time is EndDate minus StartDate, so a start at 10:00:00 and an end
                    // at 10:00:12.5 logs 12.5. A null difference or a null total logs 0.
                    Logger.LogInformation("Placement Analysis Runtime: {Seconds}s for {Calcs} calcs.", (progress.EndDate - progress.StartDate)?.TotalSeconds ?? 0, progress.TotalCalculations ?? 0);
                }
                catch (Exception ex)
                {
                    // Any failure marks the run Failed. The write and the notification are each
                    // wrapped in their own swallowed try, so a broken database or hub still lets
                    // the error be logged.
                    progress.Status = AnalysisStatus.Failed;
                    progress.EndDate = DateTime.UtcNow;
                    try
                    {
                        await updateAnalysisRecord(scopedRepo, progress);
                    }
                    catch { }
                    try
                    {
                        await notifier.NotifyPlacementAnalysisProgress(progress.HostProjectId, progress);
                    }
                    catch { }
                    Logger.LogError(ex, "Unexpected error processing placement analysis queue entry {0}.", progress.PlacementAnalysisSetId);
                    return;
                }
            }
            finally
            {
                // Released on every path after the wait succeeds, including failure and
                // cancellation, so the next run for this project can start.
                projectMutex.Release();
            }
        }

        /// <summary>
        /// Loads the tracked set, copies its dates and status from progress, and saves. If the set
        /// is missing, a warning is logged and both the write and the flag refresh are skipped.
        /// </summary>
        private async Task updateAnalysisRecord(ITorridorRepository repo, PlacementAnalysisProgress progress)
        {
            var record = await repo
                .Get<PlacementAnalysisSet>()
                .FirstOrDefaultAsync(a => a.Id == progress.PlacementAnalysisSetId);
            if (record is null)
            {
                Logger.LogWarning("PlacementAnalysisSet {0} not found while updating progress; skipping write.", progress.PlacementAnalysisSetId);
                return;
            }
            record.EndDate = progress.EndDate;
            record.StartDate = progress.StartDate;
            record.Status = progress.Status;
            await repo.SaveChangesAsync();

            // Refresh the staleness flags so the next notification reflects any mid-run project edits.
            var fresh = await repo
                .Get<PlacementAnalysisSet>()
                .AsNoTracking()
                .Where(s => s.Id == progress.PlacementAnalysisSetId)
                .Select(s => new { s.IsStale, s.LastProjectEditTimestamp })
                .FirstOrDefaultAsync();
            // If the set vanished between the save and this read, progress keeps its previous
            // staleness values.
            if (fresh is not null)
            {
                progress.IsStale = fresh.IsStale;
                progress.LastProjectEditTimestamp = fresh.LastProjectEditTimestamp;
            }
        }

        /// <summary>
        /// Executes the background queue processing task.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stopToken)
        {
            // Counting semaphore that caps how many entries run at once; with the default of 3, a
            // fourth dequeued entry waits here until one of the three finishes.
            var signal = new SemaphoreSlim(ConcurrentRequests, ConcurrentRequests);
            while (!stopToken.IsCancellationRequested)
            {
                var dequeued = Queue.Queue.TryDequeue(out var progress);
                if (dequeued)
                {
                    // The entry is listed as active before a slot is free, so the logged count
                    // includes entries still waiting for a slot.
                    Queue.ActiveAnalyses.TryAdd(progress!.PlacementAnalysisSetId, progress);
                    Logger.LogInformation("Processing placement analysis; Active: {Count}", Queue.ActiveAnalyses.Count);
                    // While all slots are busy, the loop stops dequeuing further entries.
                    await signal.WaitAsync();
                    // Runs the entry on a separate task. When it returns, the slot is released and
                    // the entry is removed from ActiveAnalyses.
                    _ = Task.Run(async () =>
                    {
                        await ProcessQueueEntry(progress!, stopToken);
                        signal.Release();
                        Queue.ActiveAnalyses.Remove(progress!.PlacementAnalysisSetId, out _);
                    });
                }
                else
                {
                    // Idle back-off so an empty queue is polled every QueueWait milliseconds
                    // instead of in a tight spin.
                    await Task.Delay(QueueWait);
                }
            }
        }
    }
}
