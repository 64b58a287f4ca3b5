/*
 * Runs the Torridor.Api executable as a child process. It passes the app URL, the analysis engine
 * address, the database connection string and an optional seed license through environment
 * variables, and copies the child's output lines into Serilog. Callers call StartAsync first, then
 * WaitForReadyAsync, which polls the health route until it answers or the child dies.
 * CheckHealthAsync gives a one-shot probe for periodic monitoring. StopAsync and DisposeAsync kill
 * the whole process tree. The `_process` field is the only handle, so every other member does
 * nothing useful until StartAsync has run.
 */
using System.Diagnostics;
using Serilog;

namespace Torridor.Launcher.Services;

/// <summary>
/// Manages the Torridor.Api backend process
/// </summary>
public class TorridorServerService : IMonitoredService
{
    private readonly string _basePath;
    private readonly string _appUrl;
    private readonly string _pufferfishPort;
    private readonly string _connectionString;
    private readonly string? _seedLicenseBlob;
    private Process? _process;

    public string Name => "Torridor.Api";
    /// <summary>
    /// Comparing with `false` makes this false both when no process was ever started (null) and
    /// when it has exited.
    /// </summary>
    public bool IsRunning => _process?.HasExited == false;
    /// <summary>
    /// The API's anonymous status route, which answers whether or not the bundled client is served.
    /// </summary>
    public string HealthCheckUrl => _appUrl.TrimEnd('/') + "/api/health/status";

    public TorridorServerService(
        string basePath,
        string appUrl,
        string pufferfishPort,
        string connectionString,
        string? seedLicenseBlob = null)
    {
        _basePath = basePath;
        _appUrl = appUrl;
        _pufferfishPort = pufferfishPort;
        _connectionString = connectionString;
        _seedLicenseBlob = seedLicenseBlob;
    }

    public async Task<bool> CheckHealthAsync(CancellationToken cancellationToken = default)
    {
        // No request is made for a dead or unstarted process. Below, every exception, including
        // the 5-second timeout or caller cancellation, becomes false, so callers cannot tell
        // "unreachable" from "unhealthy".
        if (!IsRunning) return false;

        try
        {
            using var client = new HttpClient();
            client.Timeout = TimeSpan.FromSeconds(5);
            var response = await client.GetAsync(HealthCheckUrl, cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        // The executable sits in a Torridor.Api folder under the base path. That folder is also
        // the working directory, so relative paths inside the API resolve there.
        var apiPath = Path.Combine(_basePath, "Torridor.Api", OperatingSystem.IsWindows() ? "Torridor.Api.exe" : "Torridor.Api");

        if (!File.Exists(apiPath))
            throw new FileNotFoundException("Torridor.Api executable not found. The application package may be corrupted.", apiPath);

        Log.Information("Starting Torridor.Api at {Url}", _appUrl);

        // These entries override same-named inherited variables, but only for the child process.
        _process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = apiPath,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = Path.Combine(_basePath, "Torridor.Api"),
                Environment =
                {
                    ["ASPNETCORE_URLS"] = _appUrl,
                    // The API reads the engine's address from AnalysisOptions (criteria dictionary and
                    // analysis clients alike).
                    ["AnalysisOptions__AnalysisUrl"] = $"http://localhost:{_pufferfishPort}/",
                    ["AnalysisOptions__DictionaryUrl"] = $"http://localhost:{_pufferfishPort}/",
                    // The database the launcher's PostgreSQL runs, not the one appsettings.json names.
                    ["ConnectionStrings__TORRIDOR_DB"] = _connectionString,
                    ["ASPNETCORE_ENVIRONMENT"] = "Production"
                }
            }
        };

        // Set TORRIDOR_SYSTEM_LICENSE only when a seed license was supplied; otherwise remove
        // any inherited value so the in-app System-license screen is the sole source.
        try
        {
            // An empty string counts as no seed license and leads to removal below.
            if (!string.IsNullOrEmpty(_seedLicenseBlob))
            {
                _process.StartInfo.Environment["TORRIDOR_SYSTEM_LICENSE"] = _seedLicenseBlob;
                Log.Information("Seeding the System license into Torridor.Api for this launch");
            }
            else
            {
                // Removal is needed because the inherited environment may already carry
                // TORRIDOR_SYSTEM_LICENSE.
                _process.StartInfo.Environment.Remove("TORRIDOR_SYSTEM_LICENSE");
                Log.Information("System license is managed in-app (TORRIDOR_SYSTEM_LICENSE not set)");
            }
        }
        catch (Exception ex)
        {
            // A failure here does not stop the launch; the API starts without a seeded license.
            Log.Warning(ex, "Could not set up the System license for Torridor.Api; continuing without it");
        }

        // Handlers are attached before Start so no early line is missed. Stdout goes to Debug,
        // stderr to Warning, and blank lines are dropped.
        _process.OutputDataReceived += (_, e) =>
        {
            if (!string.IsNullOrEmpty(e.Data))
                Log.Debug("[Torridor.Api] {Output}", e.Data);
        };

        _process.ErrorDataReceived += (_, e) =>
        {
            if (!string.IsNullOrEmpty(e.Data))
                Log.Warning("[Torridor.Api] {Error}", e.Data);
        };

        _process.Start();
        // Asynchronous reading must begin after Start. It keeps the redirected pipes drained so
        // the child does not block on a full buffer.
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        // Returns as soon as the process is launched; readiness is left to WaitForReadyAsync.
        return Task.CompletedTask;
    }

    public async Task WaitForReadyAsync(CancellationToken cancellationToken = default)
    {
        // Each attempt takes up to 2 s for the request plus a 1 s pause. So 30 attempts span
        // roughly 30 s with fast failures, up to about 90 s with timeouts, before the
        // TimeoutException.
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        var maxAttempts = 30;

        for (var i = 0; i < maxAttempts; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Check if process died
            if (_process?.HasExited == true)
                throw new Exception($"Torridor.Api process exited unexpectedly with code {_process.ExitCode}");

            try
            {
                // A non-success status is not an error; it falls through to the pause and the next
                // attempt.
                var response = await client.GetAsync(HealthCheckUrl, cancellationToken);
                if (response.IsSuccessStatusCode)
                {
                    Log.Information("Torridor.Api is ready");
                    return;
                }
            }
            catch (HttpRequestException)
            {
                // Expected while starting up
            }
            catch (TaskCanceledException)
            {
                // Timeout, try again
            }

            // The pause honours the token, so cancellation ends the loop with an
            // OperationCanceledException.
            await Task.Delay(1000, cancellationToken);
        }

        throw new TimeoutException("Torridor.Api did not become ready in time");
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        // Returns at once if the process was never started or has already exited, so repeated Stop
        // or Dispose calls are harmless.
        if (_process == null || _process.HasExited) return;

        Log.Information("Stopping Torridor.Api");
        try
        {
            // Kills any processes the API spawned as well. Errors, such as the process exiting
            // between the check and the kill, or a cancelled wait, are logged, not thrown.
            _process.Kill(entireProcessTree: true);
            await _process.WaitForExitAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Error stopping Torridor.Api");
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Stops with no token, so disposal waits for the exit without a time limit.
        await StopAsync();
        _process?.Dispose();
    }
}
