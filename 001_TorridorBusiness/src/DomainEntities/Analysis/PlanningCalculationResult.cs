/*
 * Carries the same value, units, violation, criteria and drawing fields as a PES/ES calculation
 * result. Instead of an encumbrance between two faces, it attaches to one PES face and a planning
 * ES.
 */
using System;
using NetTopologySuite.Geometries;
using System.ComponentModel.DataAnnotations.Schema;

namespace Torridor.Business.DomainEntities.Analysis
{
    public class PlanningCalculationResult : ICalculationResult
    {
        /// <summary>
        /// Stored as free text rather than an id, so no ES face or feature is linked.
        /// </summary>
        public string PlanningEs { get; set; }

        public Facilities.FeatureFace PesFace { get; set; }
        public Guid PesFaceId { get; set; }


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
        /// Excluded from the persistence mapping by NotMapped, so these arrays are lost when the
        /// entity is stored and read back.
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
