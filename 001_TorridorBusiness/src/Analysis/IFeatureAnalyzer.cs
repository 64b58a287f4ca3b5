// Ignore Spelling: PES IDs

using System;
using System.Threading.Tasks;
using Torridor.Business.DTO.Analysis;
using Torridor.Business.DTO.Commands;

namespace Torridor.Business.Analysis;

/// <summary>
/// Defines the contract for performing and managing feature analysis within a project.
/// </summary>
/// <remarks>
/// Implementations of this interface coordinate the asynchronous analysis of project features.
/// The interface extends <see cref="IDisposable"/> to ensure that implementations
/// can clean up resources associated with analysis operations.
/// </remarks>
public interface IFeatureAnalyzer : IDisposable
{
    /// <summary>
    /// Asynchronously analyzes a feature and its associated data within a specified project.
    /// </summary>
    /// <remarks>Callers should handle <see cref="Exception"/> for failures that arise during the asynchronous operation.</remarks>
    /// <param name="AnalysisFeatureId">The unique identifier of the feature to be analyzed.</param>
    /// <param name="projectId">The unique identifier of the project containing the feature.</param>
    /// <param name="spatialOnly">When true, performs spatial-only checking (generates CSR icons and X's) without loading or calculating features.</param>
    /// <returns>
    /// A task that represents the asynchronous operation. The task result contains the timestamp
    /// of when the analysis was performed, or <see langword="null"/> if no analysis was completed.
    /// </returns>
    Task<DateTime?> AnalyzeFeature(int AnalysisFeatureId, Guid projectId, bool spatialOnly = false);

    /// <summary>
    /// Retrieves detailed analysis text results based on the specified request parameters.
    /// </summary>
    /// <remarks>The returned result may be null if no analysis text is found for the given feature and
    /// criteria. The method is asynchronous and should be awaited.</remarks>
    /// <param name="Request">The request object that specifies the identifiers and scope for which analysis text details are to be
    /// retrieved. Cannot be null.</param>
    /// <returns>An <see cref="AnalysisTextResult"/> containing the detailed analysis text and related data for the requested
    /// feature and criteria; returns null if no matching analysis text ids are available.</returns>
    Task<AnalysisTextResult> GetAnalysisTextDetails(AnalysisTextRequest Request);
}
