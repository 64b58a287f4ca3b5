using Torridor.Business.DomainEntities.Analysis;
using Torridor.Business.DTO.Analysis;
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace Torridor.Business.Services.Analysis
{
    /// <summary>
    /// Holds analyses waiting to run plus running batches keyed by batch id; TryBeginSubmit keeps
    /// each project to one open batch at a time.
    /// </summary>
    public class AnalysisQueue : IDisposable
    {
        private ConcurrentQueue<AnalysisProgress> queue;
        public ConcurrentQueue<AnalysisProgress> Queue { get { return queue; } }

        private ConcurrentDictionary<int, AnalysisProgress> activeBatches;
        public ConcurrentDictionary<int, AnalysisProgress> ActiveBatches { get { return activeBatches; } }

        // Serialises the check-and-reserve in TryBeginSubmit.
        private readonly object submitLock = new object();

        // Projects whose submission is in flight.
        private readonly HashSet<Guid> submitting = new HashSet<Guid>();

        public AnalysisQueue()
        {
            queue = new ConcurrentQueue<AnalysisProgress>();
            activeBatches = new ConcurrentDictionary<int, AnalysisProgress>();
        }

        public void Dispose()
        {
            // Only the queue reference is dropped; any call after Dispose that touches the queue
            // throws NullReferenceException.
            queue = null;
        }

        public void AddAnalysis(AnalysisProgress analysis)
        {
            // No per-project check is made here; callers are expected to hold a TryBeginSubmit
            // claim.
            queue.Enqueue(analysis);
        }

        /// <summary>
        /// Atomically claims a project's submission, or returns false if one is
        /// already in flight or a batch is already queued/running for the
        /// project. The claim must be released with EndSubmit once the analysis
        /// has been enqueued (or its preparation has failed).
        /// </summary>
        public bool TryBeginSubmit(Guid projectId)
        {
            lock (submitLock)
            {
                if (submitting.Contains(projectId) || HasOpenBatch(projectId))
                {
                    return false;
                }

                // Every true return must be paired with an EndSubmit, or the project stays blocked
                // from submitting.
                submitting.Add(projectId);
                return true;
            }
        }

        public void EndSubmit(Guid projectId)
        {
            lock (submitLock)
            {
                submitting.Remove(projectId);
            }
        }

        /// <summary>
        /// Callers hold submitLock, but the queue and active batches can still change while this
        /// scans them.
        /// </summary>
        private bool HasOpenBatch(Guid projectId)
        {
            // A queued batch flagged Canceling must not hold up a new submission.
            return queue.Any(q => q.ProjectId == projectId
                               && q.Status != AnalysisSet.AnalysisStatus.Canceling)
                || activeBatches.Values.Any(a => a.ProjectId == projectId);
        }

        /// <summary>
        /// The queue is searched first, so a batch id present in both places resolves to the queued
        /// entry; returns null when neither holds it.
        /// </summary>
        public AnalysisProgress GetAnalysis(int batchId)
        {
            // First, try to find in the queue
            AnalysisProgress foundInQueue = queue.FirstOrDefault(q => q.BatchId == batchId);

            if (foundInQueue != null)
                return foundInQueue;

            // Then, try to find in the active batches
            AnalysisProgress foundInActive = activeBatches
                .Where(q => q.Key == batchId)
                .Select(q => q.Value)
                .FirstOrDefault();

            if (foundInActive != null)
                return foundInActive;

            return null;
        }


    }
}
