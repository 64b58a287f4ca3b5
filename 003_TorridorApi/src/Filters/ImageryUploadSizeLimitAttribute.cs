using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Options;
using Torridor.Business.Services;

namespace Torridor.Api.Filters;

/// <summary>
/// Reads ImageryOptions from request services on each request and applies MaxFileSizeBytes in two
/// places: as the raw body cap when that feature is writable, and as the multipart limit.
/// </summary>
public class ImageryUploadSizeLimitAttribute : Attribute, IResourceFilter
{
    public void OnResourceExecuting(ResourceExecutingContext context)
    {
        var options = context.HttpContext.RequestServices
            .GetRequiredService<IOptions<ImageryOptions>>();
        var limit = options.Value.MaxFileSizeBytes;

        var feature = context.HttpContext.Features.Get<IHttpMaxRequestBodySizeFeature>();
        if (feature != null && !feature.IsReadOnly)
        {
            feature.MaxRequestBodySize = limit;
        }

        // Replacing the form feature makes later form reads parse with this limit, and it is
        // installed even when the body cap could not be set.
        var formOptions = new FormOptions { MultipartBodyLengthLimit = limit };
        context.HttpContext.Features.Set<IFormFeature>(
            new FormFeature(context.HttpContext.Request, formOptions));
    }

    public void OnResourceExecuted(ResourceExecutedContext context) { }
}
