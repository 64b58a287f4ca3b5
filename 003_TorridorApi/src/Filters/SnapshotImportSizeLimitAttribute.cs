/*
 * Resolves ImportOptions from request services on each request, so the cap follows configuration,
 * and sets it as the request body limit before model binding. GetRequiredService throws if the
 * options are not registered, which fails the request.
 */
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Options;
using Torridor.Business.Services;

namespace Torridor.Api.Filters;

/// <summary>
/// Applies a request-body size cap from <see cref="ImportOptions.MaxSnapshotBytes"/>.
/// </summary>
public class SnapshotImportSizeLimitAttribute : Attribute, IResourceFilter
{
    public void OnResourceExecuting(ResourceExecutingContext context)
    {
        var options = context.HttpContext.RequestServices
            .GetRequiredService<IOptions<ImportOptions>>();
        var limit = options.Value.MaxSnapshotBytes;

        var feature = context.HttpContext.Features.Get<IHttpMaxRequestBodySizeFeature>();
        if (feature != null && !feature.IsReadOnly)
        {
            feature.MaxRequestBodySize = limit;
        }
    }

    public void OnResourceExecuted(ResourceExecutedContext context) { }
}
