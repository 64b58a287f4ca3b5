/*
 * Result kinds as bit values, where All (15) is 1 + 2 + 4 + 8.
 */
namespace Torridor.Business.DTO.Features
{
    public enum AnalysisResultTypes
    {
        None = 0,
        Spatial = 1,
        PesEs = 2,
        Planning = 4,
        Errors = 8,
        All = 15
    }
}
