/*
 * Runs before model binding and sets the request body limit for the decorated action. When the
 * limit feature is absent or already read-only, the host's default limit stays.
 */
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Torridor.Api.Filters;

/// <summary>
/// Cap the inbound body on archive export to 512 KiB.
/// </summary>
public class ArchiveExportSizeLimitAttribute : Attribute, IResourceFilter
{
    /// <summary>
    /// 512 × 1024 = 524,288 bytes.
    /// </summary>
    private const long MaxBytes = 512L * 1024;

    public void OnResourceExecuting(ResourceExecutingContext context)
    {
        var feature = context.HttpContext.Features.Get<IHttpMaxRequestBodySizeFeature>();
        if (feature != null && !feature.IsReadOnly)
        {
            feature.MaxRequestBodySize = MaxBytes;
        }
    }

    public void OnResourceExecuted(ResourceExecutedContext context) { }
}
