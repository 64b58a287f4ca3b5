/*
 * Links a PES face to an ES face for one analysed feature. It holds the measurement line and
 * distance between the two faces, a Selected flag, an analysis timestamp and the calculation
 * results derived from this pair.
 */
using System;
using System.Collections.Generic;
using NetTopologySuite.Geometries;

namespace Torridor.Business.DomainEntities.Analysis
{
    public class EncumberanceResult : IAnalysisResult
    {
        public int Id { get; set; }
        public int FeatureId { get; set; }
        public AnalysisFeature Feature { get; set; }

        
        public Guid PesFaceId { get; set; }
        public Guid EsFaceId { get; set; }
        public Facilities.FeatureFace PesFace { get; set; }
        public Facilities.FeatureFace EsFace { get; set; }

        public Guid ProjectId { get; set; }
        public Guid PesId { get; set; }

        public virtual List<PesEsCalculationResult> CalculationResults { get; set; }

        
        public Geometry MeasurementLine { get; set; }
        public float PesEsDistance { get; set; }
        public bool Selected { get; set; }

        public DateTime AnalysisTimestamp { get; set; }
    }
}
