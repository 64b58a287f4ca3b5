/*
 * Carries the inputs of an analysis request (a project, optional feature and criteria filters, and
 * a spatial-only flag) and the progress snapshot for one batch. The snapshot holds request, start
 * and end dates, per-feature timing details and counts, and derives its runtime from the dates.
 */
using Torridor.Business.DomainEntities.Analysis;

namespace Torridor.Business.DTO.Analysis;

public class AnalysisParams
{
    public Guid ProjectId { get; set; }
    public List<Guid>? FeatureIds { get; set; }
    public List<string>? Criteria { get; set; }
    public bool SpatialOnly { get; set; }
}

public class AnalysisProgress
{
    public Guid ProjectId { get; set; }
    public int BatchId { get; set; }
    public AnalysisSet.AnalysisStatus Status { get; set; }
    public DateTime? RequestDate { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public List<AnalysisProgressDetail>? Features { get; set; }
    public List<string>? Criteria { get; set; }
    public int? CompletedAnalyses { get; set; }
    public int? ErrorCount { get; set; }
    public bool SpatialOnly { get; set; }
    /// <summary>
    /// Derived rather than stored: the seconds from StartDate to EndDate, or null until both are
    /// set. For example, a start at 10:00:00 and an end at 10:01:30 give 90.
    /// </summary>
    public double? Runtime
    { get
        {
            if (StartDate.HasValue && EndDate.HasValue)
            {
                var time = EndDate - StartDate;
                return time.Value.TotalSeconds;
            }

            return null;
        } 
    }

    public class AnalysisProgressDetail
    {
        public Guid FacilityId { get; set; }
        public int AnalysisId { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
    }
}
