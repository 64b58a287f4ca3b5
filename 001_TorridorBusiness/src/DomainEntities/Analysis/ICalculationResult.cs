/*
 * Adds the fields of one calculation result to its dimension and result interfaces: when it ran,
 * the feature and sited item it concerns, a name, value and units, a violation flag, and the
 * analysis codes, criteria and paths behind it.
 */
using Torridor.Business.DomainEntities.Facilities;
using NetTopologySuite.Geometries;

namespace Torridor.Business.DomainEntities.Analysis
{
    /// <summary>
    /// Both base interfaces declare int Id, so one public Id property on an implementing class
    /// serves both.
    /// </summary>
    public interface ICalculationResult : IDimensionable, IAnalysisResult
    {
        #region TableProperties
        DateTime AnalysisTimestamp { get;  set; }
        AnalysisFeature? Feature { get; set; }
        Guid SitedHzdId { get;  set; }
        SitedExplosive? SitedHzd { get; set; }

        string? Name { get;  set; }
        string? Value { get;  set; }
        string? Units { get;  set; }
        bool IsViolation { get;  set; }
        string? ExposureType { get;  set; }

        string? PesAnalysisCode { get;  set; }
        string? EsAnalysisCode { get;  set; }
        string? GoverningCriteria { get;  set; }
        string? CriteriaVersion { get;  set; }
        string[]? AnalysisPath { get;  set; }
        string[]? CriteriaPath { get;  set; }
        
        string[]? PESAnalysisPath { get;  set; }
        string[]? ESAnalysisPath { get;  set; }
        #endregion
    }
}
