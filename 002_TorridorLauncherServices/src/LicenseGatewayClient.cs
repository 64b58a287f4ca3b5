using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Serilog;

namespace Torridor.Launcher.Services;

/// <summary>
/// Client side of the private-downloads license: posts the license to the license gateway and
/// receives the signed cookies that gate the downloads.
/// </summary>
public sealed class LicenseGatewayClient
{
    private static readonly HttpClient Http;
    private static readonly string UserAgent;

    private readonly Uri _authorizeUri;
    private readonly string _channel;

    /// <param name="updateUrl">
    /// The update URL. The channel is its last path segment and the gateway is same-origin at
    /// /api/authorize.
    /// </param>
    public LicenseGatewayClient(string updateUrl)
    {
        var update = new Uri(updateUrl, UriKind.Absolute);
        _channel = update.AbsolutePath.Trim('/').Split('/').LastOrDefault() ?? string.Empty;
        // Only scheme, host and port are kept, so any path or query in the update URL is dropped
        // before /api/authorize is appended.
        _authorizeUri = new Uri(update.GetLeftPart(UriPartial.Authority).TrimEnd('/') + "/api/authorize");
    }

    /// <summary>
    /// Posts the license to /api/authorize and returns the cookies joined for a Cookie header
    /// (e.g. "CloudFront-Policy=...; CloudFront-Signature=...; CloudFront-Key-Pair-Id=...").
    /// Returns null when the request fails, the gateway does not accept the license, or no
    /// cookies come back.
    /// </summary>
    public async Task<string?> AuthorizeForCookieHeaderAsync(string licenseBlob, CancellationToken ct)
    {
        try
        {
            var bodyJson = JsonSerializer.Serialize(new { license = licenseBlob, channel = _channel });
            // The hash header below must be computed over these exact bytes, so the body is sent
            // as a byte array rather than re-encoded by StringContent.
            var bodyBytes = System.Text.Encoding.UTF8.GetBytes(bodyJson);
            using var content = new ByteArrayContent(bodyBytes);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };

            // CloudFront in front of a Lambda function URL requires x-amz-content-sha256 to equal
            // the SHA-256 of the request body.
            using var req = new HttpRequestMessage(HttpMethod.Post, _authorizeUri) { Content = content };
            req.Headers.TryAddWithoutValidation(
                "x-amz-content-sha256",
                Convert.ToHexString(SHA256.HashData(bodyBytes)).ToLowerInvariant());
            // Added without validation so the fixed string is sent as is rather than parsed into
            // product tokens.
            req.Headers.TryAddWithoutValidation("User-Agent", UserAgent);

            using var response = await Http.SendAsync(req, ct);
            if (!response.IsSuccessStatusCode)
            {
                Log.Warning("License gateway returned {Status} for channel '{Channel}'", (int)response.StatusCode, _channel);
                return null;
            }

            // Keep only the cookie name=value pairs. Attributes (Path, Domain, Secure, HttpOnly,
            // SameSite, Priority) would corrupt a Cookie header.
            var parts = new List<string>();
            if (response.Headers.TryGetValues("Set-Cookie", out var setCookies))
            {
                foreach (var raw in setCookies)
                {
                    // Split with a limit of 2 keeps everything after the first ';' in one piece,
                    // so index 0 is always the name=value pair even when there are no attributes.
                    var nameValue = raw.Split(';', 2)[0].Trim();
                    // Only CloudFront and Torridor-License cookies are kept; any other cookie the
                    // gateway sets is dropped.
                    if (nameValue.StartsWith("CloudFront-", StringComparison.OrdinalIgnoreCase) ||
                        nameValue.StartsWith("Torridor-License=", StringComparison.OrdinalIgnoreCase))
                    {
                        parts.Add(nameValue);
                    }
                }
            }

            // A success status with no matching cookies is treated as a refusal, because the
            // downloads cannot be reached without them.
            if (parts.Count == 0)
            {
                Log.Warning("License gateway authorized but returned no CloudFront cookies");
                return null;
            }

            return string.Join("; ", parts);
        }
        catch (Exception ex)
        {
            // Timeouts, cancellation and bad URIs all land here, so callers only ever see null on
            // failure, never an exception.
            Log.Warning(ex, "License authorization request failed for channel '{Channel}'", _channel);
            return null;
        }
    }

    static LicenseGatewayClient()
    {
        // UseCookies=false so the Cookie header is under our control.
        Http = new HttpClient(new SocketsHttpHandler { UseCookies = false });
        // Shared static client, so this timeout applies to every gateway call in the process.
        Http.Timeout = TimeSpan.FromSeconds(15);

        var version = typeof(LicenseGatewayClient).Assembly.GetName().Version;
        UserAgent = "TorridorLauncher/" + (version?.ToString(3) ?? "0.0.0");
    }
}
