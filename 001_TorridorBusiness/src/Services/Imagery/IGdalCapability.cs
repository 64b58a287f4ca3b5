/*
 * Reports whether GDAL is available, with its version or the reason it is not.
 */
namespace Torridor.Business.Services.Imagery
{
    public interface IGdalCapability
    {
        bool IsAvailable { get; }
        string? Version { get; }
        string? UnavailabilityReason { get; }
    }
}
