using Torridor.Common.Units;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using System.Text.RegularExpressions;

namespace Torridor.Business.Helpers
{
    /// <summary>
    /// Validation for a path facility's centerline and width, and for its
    /// rendered shape.
    /// </summary>
    public static class PathLayoutCheck
    {
        public const string ProjectionMessage = "A path layout needs a map projection in metres.";
        public const string BoardMessage = "A path layout needs a centerline, a width, and a target layer.";
        public const string WktMessage = "A path facility's centerline or shape could not be read.";
        public static string? CheckHint(PathHintRead hint, out Geometry? centerline)
        {
            centerline = null;

            // Validated before the centerline is parsed, so a .25 m path gets
            // the width diagnosis rather than a distance invariant that blames
            // the geometry.
            if (!PathGeometry.IsValidWidth(hint.WidthM))
                return PathGeometry.WidthMessage;

            // The raw WKT is counted before it is parsed: a line with 200,000
            // vertices would otherwise be built in full and only then refused.
            if (PathLayoutRead.VertexCount(hint.CenterlineWkt) > PathGeometry.MaxCenterlinePoints)
                return PathGeometry.TooManyPointsMessage;

            try
            {
                // Parsing errors of any kind are mapped to the WKT message.
                centerline = ReadLine(new WKTReader().Read(hint.CenterlineWkt));
            }
            catch (Exception)
            {
                return WktMessage;
            }

            // A non-LineString passes through ReadLine and is then rejected here.
            return PathGeometry.CheckCenterline(centerline);
        }

        public static string? CheckShape(string? shapeWkt, Geometry centerline, double widthMetres)
        {
            Geometry? shape;
            try
            {
                shape = string.IsNullOrWhiteSpace(shapeWkt) ? null : new WKTReader().Read(shapeWkt);
            }
            catch (Exception) { return WktMessage; }

            // Structural checks go first. OverlayNG reports a corrupt shape as a
            // no-noding problem, which reads as a distance failure.
            try
            {
                // CheckInvariant runs only when the structural checks return null, so shape is
                // non-null at that point.
                return PathGeometry.CheckShape(shape) ?? PathGeometry.CheckInvariant(shape!, centerline, widthMetres);
            }
            catch (TopologyException)
            {
                return PathGeometry.InvariantMessage;
            }
        }
        public static bool SameLine(string? x, string? y)
        {
            // Two nulls are equal; a single null fails parsing below and returns false.
            if (string.Equals(x, y, StringComparison.Ordinal)) return true;

            // WKT is bounded before it is parsed, so an attacker-supplied line
            // with hundreds of thousands of points is rejected rather than
            // materialised as a Coordinate array.
            if (PathLayoutRead.VertexCount(x) > PathGeometry.MaxCenterlinePoints ||
                PathLayoutRead.VertexCount(y) > PathGeometry.MaxCenterlinePoints)
                return false;

            try
            {
                var a = new WKTReader().Read(x).Coordinates;
                var b = new WKTReader().Read(y!).Coordinates;
                // Each point is compared in order within 1e-6; a reversed line counts as
                // different.
                return a.Length == b.Length &&
                       a.Zip(b).All(p => Math.Abs(p.First.X - p.Second.X) <= 1e-6 &&
                                         Math.Abs(p.First.Y - p.Second.Y) <= 1e-6);
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// True when the projection's units are metres. EPSG:3857 is refused,
        /// and a definition must state "+units=m" as well.
        /// </summary>
        public static bool ProjectionIsMetres(int srid, string? projectionDef)
        {
            // Srid 3857 is refused outright, whatever the definition says.
            if (srid == 3857 || string.IsNullOrWhiteSpace(projectionDef)) return false;
            try
            {
                return UnitRegistry.GetMapProjectionUnits(projectionDef) is MeterUnits &&
                       Regex.IsMatch(projectionDef, @"\+units=m(\s|$)", RegexOptions.IgnoreCase);
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Rebuilds the line with a floating precision model and drops Z, so validation runs in 2D.
        /// </summary>
        private static Geometry ReadLine(Geometry read)
        {
            if (read is not LineString line) return read;
            var pm = new PrecisionModel();
            return new GeometryFactory(pm).CreateLineString(
                line.Coordinates.Select(c => new Coordinate(c.X, c.Y)).ToArray());
        }
    }
}
