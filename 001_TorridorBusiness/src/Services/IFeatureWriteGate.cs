using Torridor.Business.DTO.Features;

namespace Torridor.Business.Services
{
    /// <summary>Which part of a feature an edit merge covers.</summary>
    public enum MergeScope
    {
        /// <summary>
        /// Full merges every edited field; FacesOnly limits the merge to faces and leaves other
        /// fields as they are.
        /// </summary>
        Full,
        FacesOnly
    }

    /// <summary>
    /// LockReadMerge takes the project lock before it reads, so the merge sees state no concurrent
    /// writer can change until the caller's transaction ends. The resolutions list carries caller
    /// choices for conflicts already known.
    /// </summary>
    public interface IFeatureWriteGate
    {
        /// <summary>
        /// Locks the project, reads the current state and merges the edits, applying the given conflict resolutions.
        /// </summary>
        Task<GateResult> LockReadMerge(Guid projectId, IReadOnlyList<FeatureEdit> edits, MergeScope scope, IReadOnlyList<ConflictResolution> resolutions, bool layoutHintFollowsShape = false);
    }
}
