using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Torridor.Business.DTO.PlacementAnalysis;

namespace Torridor.Business.Analysis;

/// <summary>
/// Coordinates placement-analysis execution and detail retrieval.
/// </summary>
public interface IPlacementFeatureAnalyzer : IDisposable
{
    /// <summary>
    /// Runs placement analysis across selected criteria and writes grouped results to the placement analysis set.
    /// </summary>
    /// <param name="placementAnalysisSetId">The placement analysis record identifier.</param>
    /// <param name="projectId">The active project identifier.</param>
    /// <param name="criteria">The criteria names to evaluate.</param>
    /// <param name="progress">An optional callback reporting how many of the total features have been processed so far.</param>
    /// <param name="ct">The cancellation token.</param>
    /// <returns>The consolidated set timestamp, or null when no summaries were persisted.</returns>
    Task<DateTime?> AnalyzeAsync(Guid placementAnalysisSetId, Guid projectId, List<string> criteria, IProgress<(int processed, int total)>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Gets detailed calculations for one persisted placement batch.
    /// </summary>
    /// <param name="placementAnalysisSetId">The placement analysis record identifier.</param>
    /// <param name="calcId">The calculation identifier.</param>
    /// <param name="ct">The cancellation token.</param>
    /// <returns>The persisted placement calculation details.</returns>
    Task<PlacementCalculationDetails> GetCalculationDetailsAsync(Guid placementAnalysisSetId, int calcId, CancellationToken ct = default);
}
