namespace Torridor.Common.Units
{
    /// <summary>
    /// Common base of the unit kinds (length, volume, weight).
    /// </summary>
    public interface IUnitOfMeasure
    {
    }
}
