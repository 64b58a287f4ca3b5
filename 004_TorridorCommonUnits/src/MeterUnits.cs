/*
 * Marks metres; UnitRegistry returns this shared instance for +units=m.
 */
namespace Torridor.Common.Units
{
    public class MeterUnits : IUnitOfMeasure
    {
        public static readonly MeterUnits Default = new();
    }
}
