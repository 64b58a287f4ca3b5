using System.Text.RegularExpressions;

namespace Torridor.Common.Units
{
    /// <summary>
    /// Reads the linear units of a proj4 map projection definition.
    /// </summary>
    public static class UnitRegistry
    {
        /// <summary>
        /// The units named by "+units="; null when the definition names none that is known, as a
        /// geographic (degree) definition does.
        /// </summary>
        public static IUnitOfMeasure? GetMapProjectionUnits(string projDef)
        {
            var units = Regex.Match(projDef, @"\+units=(\S+)", RegexOptions.IgnoreCase);
            if (units.Success)
            {
                return units.Groups[1].Value.ToLowerInvariant() switch
                {
                    "m" => MeterUnits.Default,
                    "ft" or "us-ft" => FeetUnits.Default,
                    _ => null
                };
            }
            return null;
        }

        /// <summary>
        /// Why a projection is not usable as a metre projection, or null when it is.
        /// </summary>
        public static string? NonMetreProjectionReason(string? projectionDef, int srid)
        {
            if (srid == 3857) return "EPSG:3857 (Web Mercator) does not measure true metres";
            if (string.IsNullOrWhiteSpace(projectionDef)) return "the projection definition is missing";
            return GetMapProjectionUnits(projectionDef) is MeterUnits
                ? null
                : "its units are not metres (+units=m)";
        }

        public static string NonMetreProjectionMessage(string reason)
            => $"The map projection must be in metres: {reason}.";
    }
}
