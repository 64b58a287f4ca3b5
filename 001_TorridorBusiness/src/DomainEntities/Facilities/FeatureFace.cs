/*
 * Describes one face of a map feature: its kind, the segment or point it sits on, and its angles,
 * insets and offsets. It also holds computed geometries for the face, the crown and the PES/ES
 * search zones, along with barricade and inclusion flags. A face is an endpoint of encumbrance
 * results, either as PES or as ES, and of planning calculation results.
 */
using System;
using System.Collections.Generic;
using Torridor.Business.DomainEntities.Analysis;
using Torridor.Business.DomainEntities.Facilities;
using NetTopologySuite.Geometries;

namespace Torridor.Business.DomainEntities.Facilities
{
    public class FeatureFace : Versionable
    {

        public FeatureFace()
        {
            
        }

        public enum FacilityFaceType
        {
            Default,
            CustomSegment,
            CustomPerimeter,
            CustomPoint
        }


        /// <summary>
        /// Es and Pes are single bits, so PesEs (3) means both at once. Test membership bitwise:
        /// PesEs &amp; Pes equals Pes, while Es &amp; Pes equals None.
        /// </summary>
        [Flags]
        public enum SegmentExposure
        {
            None = 0x00000000,
            Es = 0x00000001,
            Pes = 0x00000002,
            PesEs = 0x00000003
        }


        public string Name { get; set; }

        public FacilityFaceType FaceType { get; set; }
        public string? Criteria { get; set;}
        public int? Segment { get; set; }
        
        public float? LeftAngle { get; set; }
        public float? RightAngle { get; set; }
        public float? LeftInset { get; set; }
        public float? RightInset { get; set; }

        public int? SegmentIndex { get; set; }
        public float? XOffset { get; set; }
        public float? YOffset{ get; set; }

        public Geometry? FaceShape { get; set; }
        public Geometry? CrownShape { get; set; }
        public Geometry? PesSearchZoneShape { get; set; }
        public Geometry? EsSearchZoneShape { get; set; }

        public bool? Barricaded { get; set; }
        public bool? Included { get; set; }
        public SegmentExposure Exposure { get; set; }

       
        public MapFeature ParentFeature { get; set; }
        public Guid ParentFeatureId { get; set; }

        public virtual List<EncumberanceResult> EncumberancesAsPes { get; set; }
        public virtual List<EncumberanceResult> EncumberancesAsEs { get; set; }

        public virtual List<PlanningCalculationResult> PlanningCalculationResults { get; set; }
    }
}
