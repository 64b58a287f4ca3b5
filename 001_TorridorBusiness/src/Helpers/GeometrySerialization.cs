using NetTopologySuite.Geometries;
using NetTopologySuite.IO;

namespace Torridor.Business.Helpers
{
    /// <summary>
    /// 2D WKT/WKB serialization. These writers drop any Z the input carries,
    /// so they must not be used to round-trip 2.5D shapes.
    /// </summary>
    public static class GeometrySerialization
    {
        // WKT/WKB writers are not thread-safe, so each worker thread keeps its own.
        private static readonly ThreadLocal<WKTWriter> Wkt2D = new(() => new WKTWriter(2));
        /// <summary>
        /// Ordinates.XY drops Z and M, matching the WKT writer's two dimensions.
        /// </summary>
        private static readonly ThreadLocal<WKBWriter> Wkb2D = new(() => new WKBWriter { HandleOrdinates = Ordinates.XY });

        public static string? ToWkt2D(Geometry? geometry)
        {
            return geometry is null ? null : Wkt2D.Value!.Write(geometry);
        }

        public static string? ToWkbBase64_2D(Geometry? geometry)
        {
            return geometry is null ? null : Convert.ToBase64String(Wkb2D.Value!.Write(geometry));
        }
    }
}
