/*
 * Bit flags that choose which parts of a feature to include; All (63) sets all six.
 */
namespace Torridor.Business.DTO.Features
{
    [Flags]
    public enum FeatureInclude
    {
        Cats = 1,
        Attributes = 2,
        Explosives = 4,
        Faces = 8,
        Relations = 16,
        OperatingLines = 32,
        None = 0,
        All = 63
    }
}
