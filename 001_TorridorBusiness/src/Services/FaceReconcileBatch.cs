using Microsoft.EntityFrameworkCore;
using Torridor.Business.DomainEntities.Facilities;

namespace Torridor.Business.Services;

/// <summary>
/// Mutable accumulator for an offline-edit reconcile batch. Owns the before-snapshot captured on
/// first touch, the partner sets, the faces to purge and the features the client must refetch.
///
/// <para>Also owns the stamp dedup: <see cref="StampIds"/> carries faces whose
/// <c>ImportSessionId</c> must be re-stamped so each gets exactly one stamp write, and
/// <see cref="GainedFaces"/> collects the faces gained by features in this reconcile.</para>
/// </summary>
public sealed class FaceReconcileBatch
{
    /// <summary>
    /// Keyed by feature id. A feature already present here keeps its first snapshot.
    /// </summary>
    internal Dictionary<Guid, FeatureBefore> Before { get; } = [];
    /// <summary>
    /// Keyed by id, and each value is a set, so adding the same partner twice has no effect.
    /// </summary>
    internal Dictionary<Guid, HashSet<Guid>> PartnerPes { get; } = [];
    /// <summary>
    /// A List, so the same face id can appear more than once if it is added twice.
    /// </summary>
    internal List<Guid> PurgeFaceIds { get; } = [];
    /// <summary>Features whose face set changed — for the client delta.</summary>
    internal HashSet<Guid> StaleFeatureIds { get; } = [];
    /// <summary>Features whose attached barricade changed — client refetches that catalog.</summary>
    internal HashSet<Guid> BarricadeChangedIds { get; } = [];
    /// <summary>Faces whose ImportSessionId must be re-stamped to their final owner's session.</summary>
    internal HashSet<Guid> StampIds { get; } = [];

    /// <summary>Faces GAINED by features in this reconcile.</summary>
    internal Dictionary<Guid, List<FeatureFace>> GainedFaces { get; } = [];

    /// <param name="restoring">Replay = restoring this request's own stored edits.</param>
    /// <param name="storedState">True when one call accumulates a sequence of recompute
    /// batches over persisted state.</param>
    internal FaceReconcileBatch(bool restoring, bool storedState)
    {
        Restoring = restoring;
        StoredState = storedState;
    }

    /// <summary>
    /// Fixed at construction; the batch cannot switch between replay and live mode.
    /// </summary>
    internal bool Restoring { get; }
    internal bool StoredState { get; }

    /// <summary>
    /// Snapshot of one feature before this batch touched it. It is captured on first touch only, so
    /// later edits in the batch never overwrite the baseline.
    /// </summary>
    internal sealed record FeatureBefore(
        Dictionary<Guid, FeatureFace> Faces,
        List<FeatureCat> Cats,
        HashSet<Guid> Active);
}
