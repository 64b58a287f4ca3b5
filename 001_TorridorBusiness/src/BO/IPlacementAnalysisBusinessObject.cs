using Torridor.Business.DTO.PlacementAnalysis;

namespace Torridor.Business.BO
{
    /// <summary>
    /// Placement analyses belong to a project and are addressed by their set id.
    /// </summary>
    public interface IPlacementAnalysisBusinessObject
    {
        Task<List<PlacementAnalysisInfo>> List(Guid projectId);
        Task<PlacementAnalysisInfo?> GetInfo(Guid placementAnalysisSetId);
        Task<PlacementFeatureInfo?> GetFeature(Guid placementAnalysisSetId);
        Task<PlacementResults?> GetResults(Guid placementAnalysisSetId);

        Task<PlacementAnalysisInfo> Create(Guid projectId, PlacementAnalysisCreateRequest request);
        Task<PlacementAnalysisInfo> Update(Guid placementAnalysisSetId, PlacementAnalysisUpdateRequest request);
        /// <summary>
        /// Returns an int count rather than the updated results.
        /// </summary>
        Task<int> UpdateResults(Guid placementAnalysisSetId, PlacementResultsUpdateRequest request);
        Task<PlacementCalculationDetails> GetCalculationDetails(Guid placementAnalysisSetId, int calcId);

        /// <summary>
        /// Run and Cancel both return a progress snapshot so callers can poll the same shape.
        /// </summary>
        Task<PlacementAnalysisProgress> Run(Guid placementAnalysisSetId, PlacementRunRequest request);
        Task<PlacementAnalysisProgress> Cancel(Guid placementAnalysisSetId);

        /// <summary>
        /// Rebuilds operating-line relationships for the analysis's feature.
        /// </summary>
        Task<PlacementFeatureInfo> BuildRelationships(Guid placementAnalysisSetId);

        Task Delete(Guid placementAnalysisSetId);

        // Invalidate results against the project's current geometry. When staledSetIds is supplied (e.g., from a
        // specific edit), only those analyses are marked; otherwise all analyses in the project are marked.
        Task MarkProjectAnalysesStaleAsync(Guid projectId, IReadOnlyCollection<Guid>? staledSetIds = null);

        // Push a list-level update notification to clients for the given analyses (CollaborationHub).
        Task NotifyAnalysesUpdatedAsync(IReadOnlyCollection<Guid> setIds);
    }
}
