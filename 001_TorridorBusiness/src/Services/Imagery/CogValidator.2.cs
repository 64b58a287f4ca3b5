using Torridor.Business.Services.Imagery;

namespace Torridor.Business.Services.Imagery
{
    /// <summary>
    /// Only Ok means a usable EPSG-coded CRS was read; the other values separate no georeference,
    /// no EPSG code and unreadable input.
    /// </summary>
    public enum GeoTiffCrsStatus { Ok, NotGeoreferenced, NoEpsgCode, Unreadable }
    /// <summary>
    /// UploadedIsCog and CrsStatus are independent, so a valid COG can still lack a CRS.
    /// </summary>
    public record struct CogValidationResult(bool UploadedIsCog, GeoTiffCrsStatus CrsStatus);

    public interface ICogValidator
    {
        Task<CogValidationResult> ValidateAsync(Stream stream, CancellationToken ct = default);
    }
}
