/*
 * Converts feet to metres; UnitRegistry returns this shared instance for ft and us-ft.
 */
namespace Torridor.Common.Units
{
    /// <summary>
    /// International feet (0.3048 m).
    /// </summary>
    public class FeetUnits : IUnitOfMeasure
    {
        public static readonly FeetUnits Default = new();

        public double ToMeters(double feet) => feet * 0.3048;
    }
}
