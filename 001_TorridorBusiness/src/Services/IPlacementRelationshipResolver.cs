namespace Torridor.Business.Services
{
    /// <summary>
    /// Seam for placement-analysis finalisation: distributes the computed segments of a placement
    /// analysis as placement associations.
    /// </summary>
    public interface IPlacementRelationshipResolver
    {
        /// <summary>
        /// Recomputes the associations declared by a finalised placement analysis and merges them
        /// into the project index. Returns the count merged.
        /// </summary>
        Task<int> ResolveAsync(Guid placementAnalysisSetId, CancellationToken ct = default);
    }
}
