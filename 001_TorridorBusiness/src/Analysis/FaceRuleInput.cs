/*
 * Flattens a face into the fields a face-rule evaluation reads, so rules can run alike on a stored
 * FeatureFace or its FeatureFaceInfo DTO. Both From overloads copy the same fields and differ only
 * in how HasShape is found: the entity's geometry must be non-null and non-empty, while the DTO's
 * WKT text must parse to a non-empty geometry.
 */
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using Torridor.Business.DomainEntities.Facilities;
using static Torridor.Business.DTO.Features.FeatureDetails;

namespace Torridor.Business.Analysis
{
    /// <summary>
    /// The face data a face-rule evaluation works on, taken from a stored face or from its DTO.
    /// </summary>
    public record FaceRuleInput(
        Guid Id,
        FeatureFace.FacilityFaceType FaceType,
        string Criteria,
        int? Segment,
        bool? Included,
        bool HasShape)
    {
        public static FaceRuleInput From(FeatureFace face)
            => new(face.Id, face.FaceType, face.Criteria, face.Segment, face.Included,
                face.FaceShape is not null && !face.FaceShape.IsEmpty);

        public static FaceRuleInput From(FeatureFaceInfo face)
            => new(face.Id, face.FaceType, face.Criteria, face.Segment, face.Included, HasGeometry(face.FaceWkt));

        /// <summary>
        /// Blank text, unparsable text and empty geometry such as "POINT EMPTY" all count as no
        /// shape, since any parse exception is swallowed and returns false.
        /// </summary>
        private static bool HasGeometry(string wkt)
        {
            if (string.IsNullOrWhiteSpace(wkt))
            {
                return false;
            }

            try
            {
                return !new WKTReader().Read(wkt).IsEmpty;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
