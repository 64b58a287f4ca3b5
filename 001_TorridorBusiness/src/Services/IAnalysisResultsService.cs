/*
 * Writes and reads a project's analysis results: applying calculation, encumbrance and error
 * results, clearing results for one feature, several features or a whole project, and fetching
 * results filtered by AnalysisResultTypes for features or a project. Every apply and clear call
 * returns an int.
 */
using Torridor.Business.DTO.Features;

namespace Torridor.Business.Services
{
    public interface IAnalysisResultsService
    {

        Task<int> ApplyCalculationResults(IEnumerable<CalculationInfo> results, string tableName, Guid projectId);
        Task<int> ApplyEncumberanceResults(IEnumerable<EncumberanceInfo> results, Guid projectId);
        Task<int> ApplyErrorResults(IEnumerable<AnalysisErrorInfo> results, Guid projectId);
        Task<int> ClearFeatureResults(IEnumerable<Guid> FeatureIds, Guid HostProjectId);
        Task<int> ClearProjectResults(Guid HostProjectId);
        Task<int> ClearSingleFeatureResults(Guid FeatureId, Guid HostProjectId);
        Task<AnalysisResults> GetResultsForFeatures(AnalysisResultTypes ResultTypes, IEnumerable<Guid> FeatureIds);
        Task<AnalysisResults> GetResultsForProject(AnalysisResultTypes ResultTypes, Guid HostProjectId);
    }
}
