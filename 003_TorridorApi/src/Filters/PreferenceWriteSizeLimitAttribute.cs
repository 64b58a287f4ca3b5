using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Torridor.Api.Filters;

/// <summary>
/// Caps the decorated action's request body at a fixed size before model binding, unless the limit
/// feature is missing or read-only.
/// </summary>
public class PreferenceWriteSizeLimitAttribute : Attribute, IResourceFilter
{
    /// <summary>
    /// 128 × 1024 = 131,072 bytes.
    /// </summary>
    public const int MaxRequestBytes = 128 * 1024;

    public void OnResourceExecuting(ResourceExecutingContext context)
    {
        var feature = context.HttpContext.Features.Get<IHttpMaxRequestBodySizeFeature>();
        if (feature != null && !feature.IsReadOnly)
        {
            feature.MaxRequestBodySize = MaxRequestBytes;
        }
    }

    public void OnResourceExecuted(ResourceExecutedContext context) { }
}
