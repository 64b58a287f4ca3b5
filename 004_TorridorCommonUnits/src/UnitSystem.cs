/*
 * Lists the US and SI unit systems; the default value zero matches neither.
 */
namespace Torridor.Common.Units
{
    public enum UnitSystem
    {
        US = 1,
        SI = 2
    }
}
