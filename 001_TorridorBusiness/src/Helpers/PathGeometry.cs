using NetTopologySuite.Geometries;
using NetTopologySuite.Geometries.Prepared;
using NetTopologySuite.Operation.Distance;

namespace Torridor.Business.Helpers
{
    /// <summary>
    /// Validation and round-trip tolerances for path facilities.
    /// </summary>
    public static class PathGeometry
    {
        /// <summary>
        /// In metres; the messages below quote these limits and must change with them.
        /// </summary>
        public const double MinWidth = 0.5;
        public const double MaxWidth = 500.0;
        public const int MaxCenterlinePoints = 1000;
        public const double MinLength = 1.0;

        /// <summary>
        /// Caps a path shape before the round-trip check, which is quadratic in
        /// vertex count.
        /// </summary>
        public const int MaxShapeVertices = 20000;

        /// <summary>
        /// Ordinates beyond ±1e8 are refused, keeping distance arithmetic within sensible
        /// magnitudes.
        /// </summary>
        public const double MaxOrdinate = 1.0e8;

        /// <summary>
        /// Slack added around the shape when checking that it covers its
        /// centerline.
        /// </summary>
        public const double CoverBuffer = 0.01;

        public const string TooShortMessage = "A path needs at least two points, 1 m apart.";
        public const string TooManyPointsMessage = "A path can have at most 1,000 points.";
        public const string WidthMessage = "Width must be between 0.5 m and 500 m.";
        public const string SplitMessage = "This width splits the path near its end (a tight bend close to a flat end). Reduce the width or reshape the path.";
        public const string ShapeMessage = "A path facility's shape must be a single valid polygon.";
        public const string InvariantMessage = "A path facility's shape does not match its centerline and width. Rebuild the path and save again.";

        /// <summary>
        /// Round-trip distance tolerance, 0.01% of the width with a floor of
        /// half a centimetre.
        /// </summary>
        public static double Tolerance(double width) =>
            Math.Max(0.005, 0.0001 * width);

        public static bool IsValidWidth(double width) =>
            double.IsFinite(width) && width >= MinWidth && width <= MaxWidth;

        /// <summary>Returns the rule the centerline breaks, or null.</summary>
        public static string? CheckCenterline(Geometry centerline)
        {
            // Empty lines and non-LineStrings share the too-short message.
            if (centerline.GeometryType != "LineString" || centerline.IsEmpty)
                return TooShortMessage;

            // Count the raw vertices, before a buffer ever runs: this is the
            // input that drives the quadratic shape construction.
            if (centerline.NumPoints > MaxCenterlinePoints)
                return TooManyPointsMessage;

            // Out-of-range or non-finite ordinates are also reported as too short.
            if (!OrdinatesInRange(centerline))
                return TooShortMessage;

            var line = (LineString)centerline;

            // A closed ring repeats its first point as its last, so its
            // distinct-point count sits one below its vertex count.
            int required = line.IsClosed ? 3 : 2;
            // Z is ignored, so points differing only in height count once.
            int distinct = line.Coordinates.Select(c => (c.X, c.Y)).Distinct().Count();

            if (distinct < required || line.Length < MinLength)
                return TooShortMessage;

            return null;
        }

        /// <summary>Returns the rule the shape breaks, or null.</summary>
        public static string? CheckShape(Geometry? shape)
        {
            // MultiPolygon is named first: a shape whose flat end falls off the
            // centerline comes back as two polygons, and that is the diagnosis
            // to give.
            if (shape?.GeometryType == "MultiPolygon")
                return SplitMessage;

            if (shape == null || shape.GeometryType != "Polygon" || shape.IsEmpty)
                return ShapeMessage;

            // The vertex cap is applied before IsValid, which is expensive on large inputs.
            if (shape.NumPoints > MaxShapeVertices || !OrdinatesInRange(shape) || !shape.IsValid)
                return ShapeMessage;

            return null;
        }

        /// <summary>
        /// Returns the invariant's message, or null: the farthest shape vertex
        /// lies half the width from the centerline, and the shape covers the
        /// centerline.
        /// </summary>
        public static string? CheckInvariant(Geometry shape, Geometry centerline, double width)
        {
            // An indexed distance keeps the per-vertex centerline distance cheap.
            var indexed = new IndexedFacetDistance(centerline);

            double max = shape.Coordinates
                .Max(c => indexed.Distance(shape.Factory!.CreatePoint(c)));

            // Only the farthest vertex is tested: for a width of 10 it must lie 5 ± 0.005 from the
            // line.
            if (Math.Abs(max - width / 2.0) > Tolerance(width))
                return InvariantMessage;

            // The small buffer absorbs rounding so a centerline lying on the boundary still counts
            // as covered.
            var prepared = PreparedGeometryFactory.Prepare(shape.Buffer(CoverBuffer));

            if (!prepared.Covers(centerline))
                return InvariantMessage;

            return null;
        }

        private static bool OrdinatesInRange(Geometry geometry) =>
            geometry.Coordinates.All(c =>
                double.IsFinite(c.X) && double.IsFinite(c.Y) &&
                Math.Abs(c.X) <= MaxOrdinate && Math.Abs(c.Y) <= MaxOrdinate);
    }
}
