using System.Net;
using System.Net.Http;
using Serilog;
using Velopack.Sources;

namespace Torridor.Launcher.Services;

/// <summary>
/// Velopack's downloader with the license gateway's cookies on every request. When the download
/// host answers 401 or 403 (the signed cookies expired), it authorises again once and repeats the
/// request with the fresh cookies.
/// </summary>
public sealed class AuthenticatedFileDownloader : HttpClientFileDownloader
{
    private readonly Func<CancellationToken, Task<string?>>? _reauthorize;
    private string _cookieHeader;

    public AuthenticatedFileDownloader(string cookieHeader, Func<CancellationToken, Task<string?>>? reauthorize)
    {
        _cookieHeader = cookieHeader;
        _reauthorize = reauthorize;
    }

    public void SetCookieHeader(string cookieHeader) => _cookieHeader = cookieHeader;

    public override Task DownloadFile(string url, string targetFile, Action<int> progress,
        IDictionary<string, string>? headers = null, double timeout = 30, CancellationToken cancelToken = default) =>
        WithReauthorization(async () => { await base.DownloadFile(url, targetFile, progress, headers, timeout, cancelToken); return true; }, cancelToken);

    public override Task<byte[]> DownloadBytes(string url, IDictionary<string, string>? headers = null, double timeout = 30) =>
        WithReauthorization(() => base.DownloadBytes(url, headers, timeout), CancellationToken.None);

    public override Task<string> DownloadString(string url, IDictionary<string, string>? headers = null, double timeout = 30) =>
        WithReauthorization(() => base.DownloadString(url, headers, timeout), CancellationToken.None);

    /// <summary>
    /// Cookies off in the handler, so the Cookie header set below is the one sent.
    /// </summary>
    protected override HttpClientHandler CreateHttpClientHandler()
    {
        var handler = base.CreateHttpClientHandler();
        handler.UseCookies = false;
        return handler;
    }

    protected override HttpClient CreateHttpClient(IDictionary<string, string>? headers, double timeout)
    {
        var client = base.CreateHttpClient(headers, timeout);
        client.DefaultRequestHeaders.TryAddWithoutValidation("Cookie", _cookieHeader);
        return client;
    }

    private async Task<T> WithReauthorization<T>(Func<Task<T>> download, CancellationToken ct)
    {
        try
        {
            return await download();
        }
        catch (HttpRequestException ex) when (_reauthorize != null
            && ex.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            Log.Information("Download refused ({Status}); authorising again", (int)ex.StatusCode!);
            var cookieHeader = await _reauthorize(ct);
            if (string.IsNullOrEmpty(cookieHeader))
                throw;
            _cookieHeader = cookieHeader;
            return await download();
        }
    }
}
