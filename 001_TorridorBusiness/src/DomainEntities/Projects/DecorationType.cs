/*
 * Decoration kinds as bits: Measurement (15) covers the four measurement kinds, and All (63)
 * covers every kind.
 */
namespace Torridor.Business.DomainEntities.Projects
{
    public enum DecorationType
    {
        DistanceMeasurement = 1,
        AreaMeasurement = 2,
        BufferMeasurement = 4,
        BetweenMeasurement = 8,
        Bookmark = 16,
        Gps = 32,
        All = 63,
        None = 0,
        Measurement = 1|2|4|8
    }
}
