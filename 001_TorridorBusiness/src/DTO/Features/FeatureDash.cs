/*
 * Shapes the dashboard view of one feature as its FeatureDetails plus an AnalysisResults block.
 * That block groups encumbrances, PesEs and planning calculation results, analysis errors and the
 * time of the last spatial analysis. Each row type repeats the PES and ES ids, names, layer names
 * and face names, so a client can show a row without looking up the features. Shapes travel as
 * strings.
 */
using Torridor.Business.DomainEntities.Analysis;

namespace Torridor.Business.DTO.Features;

public class FeatureDash
{
    public FeatureDetails Details { get; set; }
    public AnalysisResults Analysis { get; set; }
}

public class AnalysisResults
{
    /// <summary>
    /// Each collection may be null as well as empty, so readers must handle both.
    /// </summary>
    public IEnumerable<EncumberanceInfo>? Encumberances { get; set; }
    public IEnumerable<CalculationInfo>? PesEsCalculationResults { get; set; }
    public IEnumerable<CalculationInfo>? PlanningCalculationResults { get; set; }
    public IEnumerable<AnalysisErrorInfo>? AnalysisErrors { get; set; }
    public DateTime? LastSpatialAnalysisAt { get; set; }
}

public class AnalysisErrorInfo
{
    public int Id { get; set; }
    public Guid PesId { get; set; }
    public string? PesName { get; set; }
    /// <summary>
    /// EsId is nullable, so an error can belong to a PES alone; AffectedEsIds can still list
    /// several ES ids that the error touches.
    /// </summary>
    public Guid? EsId { get; set; }
    public string? EsName { get; set; }
    public Guid[]? AffectedEsIds { get; set; }
    public string? Error { get; set; }
    public string? Criteria { get; set; }
    public bool Checked { get; set; }
    /// <summary>
    /// Checked and Occurrences are plain values, and nothing here ties Occurrences to the length of
    /// AffectedEsIds.
    /// </summary>
    public int Occurrences { get; set; }
}

public class EncumberanceInfo
{
    public int Id { get; set; }
    public Guid PesId { get; set; }
    public Guid EsId { get; set; }
    public string? Criteria { get; set; }
    public string? PesName { get; set; }
    public string? EsName { get; set; }
    public string? PesLayerName { get; set; }
    public string? EsLayerName { get; set; }
    public string? PesFaceName { get; set; }
    public string? EsFaceName { get; set; }
    /// <summary>
    /// Face ids here are non-nullable, so an unset face reads as Guid.Empty, whereas
    /// CalculationInfo uses null.
    /// </summary>
    public Guid PesFaceId { get; set; }
    public Guid EsFaceId { get; set; }
    public bool PesFaceBarricaded { get; set; }
    public bool EsFaceBarricaded { get; set; }
    public float PesEsDistance { get; set; }
    public bool Selected { get; set; }
    public string? MeasurementShape { get; set; }
    public string? PesFaceShape { get; set; }
    public string? EsFaceShape { get; set; }
}

public class CalculationInfo
{
    public int Id { get; set; }
    public Guid PesId { get; set; }
    public Guid EsId { get; set; }
    public string? Criteria { get; set; }
    public string? Explosive { get; set; }
    public string? ExplosiveDisplayName { get; set; }
    public string? PesFaceShape { get; set; }
    public string? EsFaceShape { get; set; }
    public string? PesLayerName { get; set; }
    public string? EsLayerName { get; set; }
    public string? PesFaceName { get; set; }
    public string? EsFaceName { get; set; }
    public string? PesName { get; set; }
    public string? EsName { get; set; }
    /// <summary>
    /// When set, this links the calculation to an EncumberanceInfo row by that row's Id; null means
    /// no link.
    /// </summary>
    public int? EncumberanceId { get; set; }
    public Guid? PesFaceId { get; set; }
    public Guid? EsFaceId { get; set; }
    public string? ExposureType { get; set; }
    public bool IsViolation { get; set; }
    public string? MeasurementShape { get; set; }
    public float? ActualDistance { get; set; }
    public string? ResultName { get; set; }
    /// <summary>
    /// The value is a string with units kept separately, so numeric comparison needs parsing first.
    /// </summary>
    public string? ResultValue { get; set; }
    public string? ResultUnits { get; set; }
    public string? ArcShape { get; set; }
    public bool Selected { get; set; }
    public string? GoverningCriteria { get; set; }
    public string? CriteriaVersion { get; set; }
    public string? PesAnalysisCode { get; set; }
    public string? EsAnalysisCode { get; set; }
    /// <summary>
    /// Optional path text for the calculation; null when no text details were attached.
    /// </summary>
    public AnalysisTextDetails? TextDetails { get; set; }
    public string? DimensionLineShape { get; set; }
    public string? DimensionText { get; set; }
    public int? DimensionLinePosition { get; set; }
    public int? DimensionTextPosition { get; set; }
}

public class AnalysisTextDetails
{
    public int Id { get; set; }
    public string[]? AnalysisPath { get; set; }
    public string[]? CriteriaPath { get; set; }
    public string[]? PESAnalysisPath { get; set; }
    public string[]? ESAnalysisPath { get; set; }
}
