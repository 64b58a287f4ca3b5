/*
 * Manages hosted image files for the signed-in user and, on the admin routes, for a given
 * customer. Uploads arrive as multipart form data and are streamed to the imagery business object
 * together with the file's name and length. Other actions pass only ids or names on. Files are
 * served back from a path the business object resolves, so this controller never builds storage
 * paths itself.
 */
using System.ComponentModel.DataAnnotations;
using Torridor.Business.BO;
using Torridor.Business.DTO.Imagery;
using Torridor.Business.Exceptions;
using Microsoft.AspNetCore.Mvc;
using Torridor.Api.Filters;
using Torridor.Api.Services.auth;

namespace Torridor.Api.Controllers;

[Produces("application/json")]
[Route("api/imagery")]
[TorridorAuth]
public class ImageryController : Controller
{
    private IImageryBo BO { get; set; }

    public ImageryController(IImageryBo bo)
    {
        BO = bo;
    }

    [HttpPost("upload")]
    [ImageryUploadSizeLimit]
    [Consumes("multipart/form-data")]
    public async Task<HostedImageryInfo> Upload([FromForm] IFormFile file, [FromForm] string? name = null)
    {
        // A missing file part binds as null and an empty upload has length zero; both are rejected
        // before any stream is opened.
        if (file == null || file.Length == 0)
        {
            throw new TorridorValidationException("No file was provided.");
        }

        // The stream is disposed when the method ends, after UploadAsync has finished, so the
        // business object has to read it within that call.
        using var stream = file.OpenReadStream();
        return await BO.UploadAsync(stream, file.FileName, file.Length, name);
    }

    [HttpGet("list")]
    public async Task<IEnumerable<HostedImageryInfo>> List()
    {
        return await BO.ListForCurrentUserAsync();
    }

    [HttpGet("serve/{id:guid}")]
    public async Task<IActionResult> Serve(Guid id)
    {
        var absolutePath = await BO.GetAbsoluteFilePathAsync(id);
        // Range processing lets clients fetch byte ranges of a large file as partial responses;
        // the content type is always image/tiff.
        return PhysicalFile(absolutePath, "image/tiff", enableRangeProcessing: true);
    }

    [HttpPost("delete/{id:guid}")]
    public async Task Delete(Guid id)
    {
        await BO.DeleteAsync(id);
    }

    /// <summary>
    /// Admin routes have only TorridorAuth at this level; any wider access check happens in the
    /// business object.
    /// </summary>
    [HttpGet("admin/list/{customerId:guid}")]
    public async Task<IEnumerable<HostedImageryInfo>> AdminList(Guid customerId)
    {
        return await BO.ListForCustomerAsync(customerId);
    }

    [HttpPost("admin/rename/{id:guid}")]
    public async Task<HostedImageryInfo> AdminRename(Guid id, [FromBody] ImageryRenameRequest request)
    {
        return await BO.AdminRenameAsync(id, request.Name);
    }

    [HttpPost("admin/delete/{id:guid}")]
    public async Task AdminDelete(Guid id)
    {
        await BO.AdminDeleteAsync(id);
    }
}

public class ImageryRenameRequest
{
    /// <summary>
    /// Name must be 1 to 255 characters long; breaches are recorded in model state during binding.
    /// </summary>
    [Required]
    [StringLength(255, MinimumLength = 1)]
    public string Name { get; set; }
}
