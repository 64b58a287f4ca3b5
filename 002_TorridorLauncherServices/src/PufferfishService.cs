using System.Diagnostics;
using Serilog;

namespace Torridor.Launcher.Services;

/// <summary>
/// Manages the Pufferfish analysis engine process (&lt;base&gt;/Pufferfish/pufferfish --port N)
/// </summary>
public class PufferfishService : IMonitoredService
{
    private readonly string _basePath;
    private readonly string _port;
    private Process? _process;

    public string Name => "Pufferfish";
    /// <summary>
    /// False both before StartAsync has run and after the process has exited.
    /// </summary>
    public bool IsRunning => _process?.HasExited == false;
    public string HealthCheckUrl => $"http://localhost:{_port}/health";

    public PufferfishService(string basePath, string port)
    {
        _basePath = basePath;
        _port = port;
    }

    public async Task<bool> CheckHealthAsync(CancellationToken cancellationToken = default)
    {
        if (!IsRunning) return false;

        // Any failure, cancellation included, counts as not healthy; WaitForReadyAsync then stops
        // at its own cancelled delay.
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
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
        var directory = Path.Combine(_basePath, "Pufferfish");
        var exePath = Path.Combine(directory, OperatingSystem.IsWindows() ? "pufferfish.exe" : "pufferfish");
        // Checked before _process is replaced, so a missing executable leaves the previous process
        // reference as it was.
        if (!File.Exists(exePath))
            throw new FileNotFoundException("Pufferfish executable not found. The application package may be corrupted.", exePath);

        Log.Information("Starting Pufferfish on port {Port}", _port);
        _process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = exePath,
                ArgumentList = { "--port", _port },
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = directory
            }
        };
        // Handlers are attached before Start so no line is missed once reading begins.
        _process.OutputDataReceived += (_, e) =>
        {
            if (!string.IsNullOrEmpty(e.Data))
                Log.Debug("[Pufferfish] {Output}", e.Data);
        };
        _process.ErrorDataReceived += (_, e) =>
        {
            if (!string.IsNullOrEmpty(e.Data))
                Log.Warning("[Pufferfish] {Error}", e.Data);
        };

        _process.Start();
        // Both streams are redirected, so both must be read; a pipe nobody drains can fill and
        // stall the engine.
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        return Task.CompletedTask;
    }

    public async Task WaitForReadyAsync(CancellationToken cancellationToken = default)
    {
        // 30 attempts with 1 s pauses: at least about 30 s, and up to about 180 s when every probe
        // waits its full 5 s timeout.
        for (var i = 0; i < 30; i++)
        {
            // Checked before probing, so a crash reports its exit code instead of running on to a
            // timeout.
            if (_process?.HasExited == true)
                throw new Exception($"Pufferfish process exited unexpectedly with code {_process.ExitCode}");
            if (await CheckHealthAsync(cancellationToken))
            {
                Log.Information("Pufferfish is ready");
                return;
            }
            await Task.Delay(1000, cancellationToken);
        }

        throw new TimeoutException("Pufferfish did not become ready in time");
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        if (_process == null || _process.HasExited) return;

        Log.Information("Stopping Pufferfish");
        try
        {
            // Kills the whole tree so processes the engine started do not outlive it. Failures are
            // only logged, so DisposeAsync still disposes.
            _process.Kill(entireProcessTree: true);
            await _process.WaitForExitAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Error stopping Pufferfish");
        }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        _process?.Dispose();
    }
}
