using System;
using NetTopologySuite;
using NetTopologySuite.Geometries;
using NetTopologySuite.Operation.OverlayNG;

namespace Torridor.Business.Analysis.Helpers
{
    /// <summary>
    /// Shared helper that builds LFCF/UFCO arc geometry.
    /// Arc = shape.Buffer(distanceMeters), intersected with crownShape when provided.
    /// The buffer call is identical regardless of whether a hull exists — the overlay is applied
    /// only when crownShape is non-null.
    /// </summary>
    public static class ArcGeometryHelper
    {
        /// <summary>
        /// Creates an arc (Polygon or MultiPolygon) from the given shape and buffer distance.
        /// </summary>
        /// <param name="shape">
        /// MultiPoint or Polygon (already dissolved) for the explosive.
        /// </param>
        /// <param name="crownShape">
        /// Overhead attribute shape (Polygon or MultiPolygon) to intersect the arc with,
        /// or <c>null</c> if the explosive has no overhead attribute line.
        /// </param>
        /// <param name="distanceMeters">LFCF or UFCO buffer distance in metres.</param>
        /// <param name="factory">GeometryFactory used to create the result.</param>
        /// <returns>
        /// Intersection of the buffered shape with the crown, or the buffer alone when
        /// <paramref name="crownShape"/> is <c>null</c>.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="shape"/> is <c>null</c> or <paramref name="factory"/> is <c>null</c>.
        /// </exception>
        public static Geometry? CreateArc(
            Geometry shape,
            Geometry? crownShape,
            double distanceMeters,
            GeometryFactory factory)
        {
            if (shape == null) {
                throw new ArgumentNullException(nameof(shape));
            }

            if (factory == null) {
                throw new ArgumentNullException(nameof(factory));
            }

            // A zero or negative distance can yield an empty buffer, so an empty result is treated
            // the same as no arc at all.
            Geometry buffered = shape.Buffer(distanceMeters);

            if (buffered == null || buffered.IsEmpty) {
                return null;
            }

            // Without a crown the plain buffer is the arc, so no overlay is attempted.
            if (crownShape == null) {
                return buffered;
            }

            // OverlayNGRobust handles invalid polygons (self-touch, duplicate rings) that
            // arrive from PostGIS union results. OverlayNG.Overlay would throw
            // TopologyException on those inputs.
#pragma warning disable CS0618
            Geometry? crowned = OverlayNGRobust.Overlay(buffered, crownShape,
                                 NetTopologySuite.Operation.Overlay.SpatialFunction.Intersection);
#pragma warning restore CS0618

            // A crown that does not overlap the buffer gives an empty intersection; callers get
            // null rather than an empty geometry, matching the empty-buffer case above.
            if (crowned == null || crowned.IsEmpty) {
                return null;
            }

            return crowned;
        }
    }
}
