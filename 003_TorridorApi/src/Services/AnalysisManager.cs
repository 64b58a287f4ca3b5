/*
 * Runs as a hosted background service that drains a shared AnalysisQueue of analysis batches. The
 * ExecuteAsync loop takes batches one at a time, records each in the shared ActiveBatches map, and
 * runs it on its own task, with a semaphore limiting how many batches run at once.
 * ProcessQueueEntry analyses a batch's unfinished features in parallel, sets the batch status and
 * counters, and saves status and dates through updateBatchRecord. It sends a progress notification
 * at each stage, and treats a canceled batch, host shutdown and an unexpected error each in its
 * own way.
 */
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Http.Features;
using Torridor.Business.Analysis;
using Torridor.Business.DomainEntities.Analysis;
using Torridor.Business.DTO.Analysis;
using Torridor.Business.Services;
using Torridor.Business.Services.Analysis;
using Torridor.Business.Services.NotificationHub;
using Torridor.Common;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace Torridor.Api.Services
{
    public class AnalysisManager : BackgroundService
    {
        /// <summary>
        /// Milliseconds the loop sleeps when the queue is empty before it checks again.
        /// </summary>
        public int QueueWait { get; set; } = 100;
        /// <summary>
        /// Maximum number of batches processed at the same time; it sizes the semaphore in
        /// ExecuteAsync.
        /// </summary>
        public int ConcurrentRequests { get; set; } = 3;
        /// <summary>
        /// Maximum number of features analysed in parallel inside one batch.
        /// </summary>
        public int ConcurrentPes { get; set; } = 10;

        AnalysisQueue AnalysisQueue;
        IServiceScopeFactory ScopeFactory;
        ILogger<AnalysisManager> Logger;

        public AnalysisManager(AnalysisQueue analysisQueue , IServiceScopeFactory scopeFactory, ILogger<AnalysisManager> logger)
        {
            AnalysisQueue = analysisQueue;
            ScopeFactory = scopeFactory;
            Logger = logger;
        }

        /// <summary>
        /// Clears the fields, which is why the batch tasks in ExecuteAsync reach Logger and
        /// AnalysisQueue through null-conditional access.
        /// </summary>
        public override void Dispose()
        {
            AnalysisQueue = null;
            ScopeFactory = null;
            Logger = null;
            base.Dispose();
        }

        private async Task ProcessQueueEntry(AnalysisProgress analysis, CancellationToken stopToken)
        {

            // One scope per batch holds the repository and notifier used for batch-level updates;
            // each feature gets its own scope further down.
            using (IServiceScope thisScope = ScopeFactory.CreateScope())
            using (ITorridorRepository scopedRepo = thisScope.ServiceProvider.GetService<ITorridorRepository>())
            {
                INotificationService notifier = thisScope.ServiceProvider.GetRequiredService<INotificationService>();
                try
                {
                    //Handle batch cancellations that have not yet been started
                    if (analysis.Status == AnalysisSet.AnalysisStatus.Canceling)
                    {
                        analysis.EndDate = DateTime.UtcNow;
                        analysis.Status = AnalysisSet.AnalysisStatus.Canceled;
                        await updateBatchRecord(scopedRepo, analysis);
                        await notifier.NotifyAnalysisProgress(analysis.ProjectId, analysis);

                        return;
                    }
                    // Features that already have an EndTime are skipped, so a re-run batch only
                    // analyses the rest. For example, with 10 features of which 4 are finished, 6
                    // are analysed and CompletedAnalyses ends at 6, because it is reset to 0
                    // below.
                    var analyzableFeatures = analysis.Features.Where(f => f.EndTime is null).ToList();

                    //Setup Analysis Batch
                    analysis.StartDate = DateTime.UtcNow;
                    analysis.CompletedAnalyses = 0;
                    analysis.Status = AnalysisSet.AnalysisStatus.Active;
                    await updateBatchRecord(scopedRepo, analysis);
                    await notifier.NotifyAnalysisProgress(analysis.ProjectId, analysis); //batch started

                    //Analyze feature in parallel threads
                    // Each batch runs at most ConcurrentPes features at once. With the defaults, 3
                    // batches × 10 features gives up to 30 analyses at a time.
                    await Parallel.ForEachAsync(analyzableFeatures, new ParallelOptions()
                    {
                        MaxDegreeOfParallelism = ConcurrentPes,
                        CancellationToken = stopToken
                    }, async (feat, token) =>
                    {
                        // Checked before each feature starts, so a batch switched to Canceling
                        // stops starting new features while features already in progress finish.
                        if (analysis.Status == AnalysisSet.AnalysisStatus.Canceling)
                        {
                            return;
                        }
                        feat.StartTime = DateTime.UtcNow;
                        // A separate scope per feature keeps parallel workers from sharing one
                        // scoped analyzer instance.
                        using (IServiceScope pesScope = ScopeFactory.CreateScope())
                        using (IFeatureAnalyzer analyzer = pesScope.ServiceProvider.GetService<IFeatureAnalyzer>())
                        {
                            feat.EndTime = await analyzer.AnalyzeFeature(feat.AnalysisId, analysis.ProjectId, analysis.SpatialOnly);
                            // Several workers increment this counter at once; without the lock,
                            // concurrent += updates could be lost.
                            lock (analysis)
                            {
                                analysis.CompletedAnalyses += 1;
                            }
                            await notifier.NotifyAnalysisProgress(analysis.ProjectId, analysis); //feature completed
                        }
                    });

                    // If cancellation was request exit now
                    if (stopToken.IsCancellationRequested)
                    {
                        return;
                    }
                    //Handle batch cancellations that have already been started
                    else if (analysis.Status == AnalysisSet.AnalysisStatus.Canceling)
                    {
                        analysis.EndDate = DateTime.UtcNow;
                        analysis.Status = AnalysisSet.AnalysisStatus.Canceled;
                        await updateBatchRecord(scopedRepo, analysis);
                        await notifier.NotifyAnalysisProgress(analysis.ProjectId, analysis);

                        return;
                    }
                    else
                    {
                        //Complete Analysis Batch
                        analysis.EndDate = DateTime.UtcNow;
                        analysis.Status = AnalysisSet.AnalysisStatus.Succeeded;

                        //count resulting errors for this batch
                        List<int> analysisFeatureIds = analysis.Features.Select(f => f.AnalysisId).ToList();
                        // Counts errors for every feature in the batch, including features
                        // finished in an earlier run that were skipped above.
                        analysis.ErrorCount = scopedRepo.Get<AnalysisError>().Where(e => analysisFeatureIds.Contains(e.FeatureId)).Count();
                    }
                    await updateBatchRecord(scopedRepo, analysis);
                    await notifier.NotifyAnalysisProgress(analysis.ProjectId, analysis); //batch completed
                    // If either date is null the subtraction yields null and the runtime prints as
                    // 0.
                    Console.WriteLine($"Batch Analysis Runtime: {(analysis.EndDate - analysis.StartDate)?.TotalSeconds ?? 0}s for {analysis.Features.Count()} features.");
                }
                catch (OperationCanceledException) when (stopToken.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    analysis.Status = AnalysisSet.AnalysisStatus.Failed;
                    await updateBatchRecord(scopedRepo, analysis);
                    await notifier.NotifyAnalysisProgress(analysis.ProjectId, analysis);
                    Logger.LogError(ex, "Unexpected error processing analysis queue entry #{0}.", analysis.BatchId);
                }            
            }
        }

        async Task updateBatchRecord(ITorridorRepository repo,AnalysisProgress analysis)
        {
            // First throws if no AnalysisSet has this BatchId.
            AnalysisSet analysisBatch = repo.Get<AnalysisSet>().First(af => af.Id == analysis.BatchId);
            // Only the dates and status are copied; CompletedAnalyses and ErrorCount reach clients
            // only through notifications.
            analysisBatch.EndDate = analysis.EndDate;
            analysisBatch.StartDate = analysis.StartDate;
            analysisBatch.Status = analysis.Status;
            repo.Update(analysisBatch);
            await repo.SaveChangesAsync();
        }

        protected override async Task ExecuteAsync(CancellationToken stopToken)
        {
            // The initial and maximum counts are equal, so each running batch holds one slot and
            // at most ConcurrentRequests run together.
            SemaphoreSlim signal = new SemaphoreSlim(ConcurrentRequests, ConcurrentRequests);
            while (!stopToken.IsCancellationRequested)
            {
                // Process Sequentially
                if (AnalysisQueue.Queue.TryPeek(out var analysis))
                {
                    // The batch is registered as active and taken off the queue before waiting for
                    // a slot, so with all slots busy one extra batch already sits in ActiveBatches
                    // while it waits.
                    bool added = AnalysisQueue.ActiveBatches.TryAdd(analysis.BatchId, analysis);
                    AnalysisQueue.Queue.TryDequeue(out _);
                    Console.WriteLine("Processing, Analysis Active: " + AnalysisQueue.ActiveBatches.Count);
                    await signal.WaitAsync();

                    // Started without awaiting so the loop can pick up the next batch while this
                    // one runs.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await ProcessQueueEntry(analysis, stopToken);
                        }
                        catch (Exception ex)
                        {
                            Logger?.LogError(ex, "Analysis batch #{0} ended with an unhandled error.", analysis.BatchId);
                        }
                        finally
                        {
                            // Runs on success, failure or shutdown, so every batch frees its
                            // semaphore slot and leaves ActiveBatches.
                            AnalysisQueue?.ActiveBatches.TryRemove(analysis.BatchId, out _);
                            signal.Release();
                        }
                    });
                }
                else
                {
                    await Task.Delay(QueueWait);
                }
            }
        }
    }
}
