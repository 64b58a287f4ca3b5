using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Torridor.Business.Analysis;
using Torridor.Business.Commands;
using Torridor.Business.DomainEntities;
using Torridor.Business.DomainEntities.Projects;
using Torridor.Business.DTO.Analysis;
using Torridor.Business.DTO.Commands;
using Torridor.Business.DTO.Features;
using Torridor.Business.Services;
using Attribute = Torridor.Business.DTO.Criteria.Attribute;

namespace Torridor.Business.BO;

/// <summary>
/// Defines analysis business object operations.
/// </summary>
public interface IAnalysisBusinessObject
{
    /// <summary>
    /// Analyzes Event Segments within the project
    /// </summary>
    /// <param name="analysisParams">The DTO containing the project id and analysis criteria.</param>
    /// <returns>A task containing an analysis progress structure.</returns>
    Task<AnalysisProgress> Analyze(AnalysisParams analysisParams);

    /// <summary>
    /// Retrieves the scoring distance for a given criteria name.
    /// </summary>
    /// <param name="criteria">The name of the criteria for which to retrieve the scoring distance.</param>
    /// <param name="neq">The base distance value to use in the calculation.</param>
    /// <returns>The scoring distance associated with the specified criteria.</returns>
    Task<float> GetSearchDistance(string criteria, float neq);

    /// <summary>
    /// Upserts analysis results within the project.
    /// </summary>
    /// <param name="HostProjectId">The project identification key.</param>
    /// <param name="Results">A structure containing the analysis results.</param>
    /// <returns>A task containing an affirmation count when awaited. </returns>
    Task<int> UpdateResults(Guid HostProjectId, AnalysisResults Results);

    /// <summary>
    /// Gets a results package according to the given parameters.
    /// </summary>
    /// <param name="ResultTypes">An enumerated value indicating which results types to include.</param>
    /// <param name="HostProjectId">The project identification key.</param>
    /// <param name="FeatureIds">An enumerable collection of feature identifiers to include in the results.</param>
    /// <returns>A structure containing the collected results.</returns>
    Task<AnalysisResults> GetResults ( AnalysisResultTypes ResultTypes, Guid HostProjectId, IEnumerable<Guid> FeatureIds );

    /// <summary>
    /// Clears analysis results within the project.
    /// </summary>
    /// <param name="HostProjectId">The project identification key.</param>
    /// <param name="FeatureIds">Enumerable of feature identifiers to explicitly target for feature clearing.</param>
    /// <returns>The number of results removed.</returns>
    Task<int> ClearResults ( Guid HostProjectId, IEnumerable<Guid>? FeatureIds );

    /// <summary>
    /// Cancels an analysis.
    /// </summary>
    /// <param name="BatchId">the database key of the save batch.</param>
    /// <returns>The progress structure.</returns>
    Task<AnalysisProgress> Cancel ( int BatchId );

    /// <summary>
    /// Get the list of analysis text ids and the count of them for a feature.
    /// </summary>
    /// <param name="Request">The request object which contains FeatureID, TextLocationID and Criteria</param>
    /// <returns>the analysis text structure.</returns>
    Task<AnalysisTextResult> GetAnalysisTextDetails(AnalysisTextRequest Request);
}
