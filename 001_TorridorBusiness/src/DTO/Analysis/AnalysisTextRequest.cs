/*
 * Pairs a request naming one project's PesEs and planning analysis ids with a result holding the
 * matching AnalysisTextDetails lists from the features DTOs.
 */
using Torridor.Business.DTO.Features;

namespace Torridor.Business.DTO.Analysis;

public class AnalysisTextRequest
{
    public Guid ProjectId { get; set; }
    public List<int>? PesEsAnalysisIds { get; set; }
    public List<int>? PlanningAnalysisIds { get; set; }
}

public class AnalysisTextResult
{
    public Guid ProjectId { get; set; }
    public List<AnalysisTextDetails>? PesEsAnalysisTexts { get; set; }
    public List<AnalysisTextDetails>? PlanningAnalysisTexts { get; set; }
}
