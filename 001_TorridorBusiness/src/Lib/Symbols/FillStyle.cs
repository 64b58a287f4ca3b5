/*
 * Fill patterns for shapes; max shares the value 8 with scallop, which makes it the highest
 * pattern value.
 */
namespace Torridor.Business.Lib.Symbols
{
    public enum FillStyle
    {
        none = 0,
        solid = 1,
        positiveDiagonal = 2,
        negaiveDiagonal = 3,
        horizontal = 4,
        vertical = 5,
        cross = 6,
        crossDiagonal = 7,
        scallop = 8,
        max = 8
    }
}
