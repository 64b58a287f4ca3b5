using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Torridor.Api.Services;

/// <summary>
/// Describes a finished request by its matched route for logging. A raw path can embed client-controlled
/// values, which would let forged request lines forge log entries; the matched route pattern has no such problem.
/// </summary>
public static class RequestLogRoute
{
    /// <summary>Returns the matched route pattern, or a short bounded description for an unrouted 404.</summary>
    public static string Describe(HttpContext context)
    {
        // Route patterns come from endpoint definitions, not the request, so they are logged
        // verbatim.
        if (context.GetEndpoint() is RouteEndpoint routed && routed.RoutePattern.RawText != null)
        {
            return routed.RoutePattern.RawText;
        }

        return UnroutedPath(context.Request.Path);
    }

    private static string UnroutedPath(PathString path)
    {
        var raw = path.Value ?? string.Empty;
        // Only the first segment is kept; for "/foo/bar/baz" it is "foo".
        var firstSegment = raw.TrimStart('/').Split('/', 2)[0];

        // Caps the logged segment at 32 characters so long paths cannot bloat log lines.
        if (firstSegment.Length > 32)
        {
            firstSegment = firstSegment[..32];
        }

        // Replace control characters so the logged value cannot contain line breaks.
        firstSegment = string.Concat(firstSegment.Select(c => char.IsControl(c) ? '?' : c));

        // Marks dropped segments with "/..."; "/foo/bar" becomes "(unrouted) /foo/..." and "/foo"
        // stays "(unrouted) /foo".
        return raw.Length > firstSegment.Length + 1 ? $"(unrouted) /{firstSegment}/..." : $"(unrouted) /{firstSegment}";
    }
}
