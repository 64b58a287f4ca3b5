/*
 * Kind of background data; Unspecified (0) is the default value.
 */
namespace Torridor.Business.DomainEntities.Projects
{
    public enum BackgroundDataType
    {
        Unspecified = 0,
        Features = 1,
        Analysis = 2,
    }
}
