using System.Collections.Concurrent;
using Torridor.Business.DTO.PlacementAnalysis;

namespace Torridor.Business.Services.PlacementAnalysis;

/// <summary>
/// Holds analyses waiting for a worker in Queue and those being computed in ActiveAnalyses, both
/// keyed by PlacementAnalysisSetId.
/// </summary>
public class PlacementAnalysisQueue : IDisposable
{
    private ConcurrentDictionary<Guid, PlacementAnalysisProgress> activeAnalyses;
    public ConcurrentQueue<PlacementAnalysisProgress> Queue { get => queue; }
    private ConcurrentQueue<PlacementAnalysisProgress> queue;

    public ConcurrentDictionary<Guid, PlacementAnalysisProgress> ActiveAnalyses { get => activeAnalyses; }

    public PlacementAnalysisQueue()
    {
        queue = new ConcurrentQueue<PlacementAnalysisProgress>();
        activeAnalyses = new ConcurrentDictionary<Guid, PlacementAnalysisProgress>();
    }
    public void Dispose()
    {
        queue = null;
    }
    public void AddAnalysis(PlacementAnalysisProgress progress)
    {
        queue.Enqueue(progress);
    }

    // A report is either waiting for a worker or being computed, and both have to answer "keep waiting" to the polling client. Queueing alone misreads every report the instant a worker picks it up, which is what rendered "cancelled" on an analysis that had in fact completed.
    public bool IsQueuedOrActive(Guid placementAnalysisSetId)
    {
        // Any() walks a snapshot of the queue, so an item moved between the two collections during
        // the call can be missed by both checks.
        return queue.Any(q => q.PlacementAnalysisSetId == placementAnalysisSetId)
            || activeAnalyses.ContainsKey(placementAnalysisSetId);
    }

    public PlacementAnalysisProgress GetAnalysis(Guid placementAnalysisSetId)
    {
        // A queued entry is returned before an active one with the same id.
        var analysis = queue.FirstOrDefault(q => q.PlacementAnalysisSetId == placementAnalysisSetId);
        if (analysis != null)
        {
            return analysis;
        }

        // This walks every active entry where a keyed lookup would do. The result is the same.
        analysis = activeAnalyses.Where(q => q.Key == placementAnalysisSetId).Select(q => q.Value).FirstOrDefault();
        if (analysis != null)
        {
            return analysis;
        }
        else
        {
            return null;
        }
    }
}
