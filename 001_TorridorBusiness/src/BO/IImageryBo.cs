using Torridor.Business.DTO.Imagery;

namespace Torridor.Business.BO;

/// <summary>
/// Business operations for hosted imagery uploads; attach checks here are the server-side
/// authority, whatever the client has already shown.
/// </summary>
public interface IImageryBo
{
    Task<HostedImageryInfo> UploadAsync(Stream fileStream, string fileName, long fileSize, string? displayName = null);
    Task<IEnumerable<HostedImageryInfo>> ListForCurrentUserAsync();
    Task<string?> GetAbsoluteFilePathAsync(Guid imageryId);
    Task DeleteAsync(Guid imageryId);

    // Admin surface
    Task<IEnumerable<HostedImageryInfo>> ListForCustomerAsync(Guid customerId);
    Task<HostedImageryInfo> AdminRenameAsync(Guid imageryId, string newName);
    Task AdminDeleteAsync(Guid imageryId);

    // Server-side attach authorization: caller must be Admin, upload owner, or share the upload's customer.
    Task EnsureUserCanAttachAsync(Guid imageryId);

    /// <summary>
    /// Server-side attach decision. HostedImageryDataSource maps this to an HTTP status code.
    /// </summary>
    Task<ImageryAttachDecision> GetAttachDecisionAsync(Guid imageryId);
}

/// <summary>
/// Outcome of an attach check; the trailing notes give the HTTP status each non-allowed value maps
/// to.
/// </summary>
public enum ImageryAttachDecision
{
    Allowed,
    NotFound,   // 404
    Forbidden   // 403
}
