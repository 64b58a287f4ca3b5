/*
 * Holds one named calculated value, with its units and a violation flag, for a sited explosive
 * under an encumbrance between a PES face and an ES face. It records the analysis code for each
 * side, the governing criteria and its version, and the exposure type. Optional drawing data
 * covers a shape, a dimension line and dimension text, each with a position.
 */
using System;
using NetTopologySuite.Geometries;
using System.ComponentModel.DataAnnotations.Schema;

namespace Torridor.Business.DomainEntities.Analysis
{
    public class PesEsCalculationResult : ICalculationResult
    {

        public EncumberanceResult Encumberance { get; set; }
        public int EncumberanceiD { get; set; }

        public int Id { get; set; }
        public DateTime AnalysisTimestamp { get; set; }
        
        public bool Selected { get; set; }

        public int FeatureId { get; set; }
        public AnalysisFeature Feature { get; set; }

        public Guid ProjectId { get; set; }
        public Guid PesId { get; set; }
        public Guid SitedHzdId { get; set; }
        public Facilities.SitedExplosive SitedHzd { get; set; }

        public string Name { get; set; }
       
        public string Value { get; set; }
        public string Units { get; set; }
        
        public bool IsViolation { get; set; }
        public string ExposureType { get; set; }

        public string PesAnalysisCode { get; set; }
        public string EsAnalysisCode { get; set; }
        public string GoverningCriteria { get; set; }
        public string CriteriaVersion { get; set; }

        /// <summary>
        /// These path arrays are excluded from the persistence mapping by NotMapped, so an entity
        /// read back from storage does not carry them. They hold values only while the object lives
        /// in memory.
        /// </summary>
        [NotMapped]
        public string[] AnalysisPath { get; set; }
        [NotMapped]
        public string[] CriteriaPath { get; set; }
        [NotMapped]
        public string[] PESAnalysisPath { get; set; }
        [NotMapped]
        public string[] ESAnalysisPath { get; set; }


        public Geometry? Shape { get; set; }

        public Geometry? DimensionLine { get; set; }
        public int? DimensionLinePosition { get; set; }
        public string? DimensionText { get; set; }
        public int? DimensionTextPosition { get; set; }
    }
}
