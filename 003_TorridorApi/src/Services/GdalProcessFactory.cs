using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.Options;
using Torridor.Business.Services;
using Torridor.Business.Services.Imagery;

namespace Torridor.Api.Services;

// Concrete IGdalProcessFactory. Wraps System.Diagnostics.Process around the
// gdal_translate binary plus optional data folders:
//
//   <binary dir>/gdal-data/   ← GDAL_DATA
//   <binary dir>/proj-share/  ← PROJ_LIB
//
// Env-var derivation order:
//   1. Explicit ImageryOptions.GdalDataPath / ProjLibPath (absolute, or relative to content root)
//   2. Subfolder of the binary's directory when present (normalised, .. resolved).
//   3. Otherwise omit env — rely on process PATH / compiled-in defaults only.
//
// `Path.GetDirectoryName` on a bare name (e.g. "gdal_translate" resolved via PATH) returns empty —
// in that case we skip env var injection and let the spawned process use its compiled-in defaults.
public class GdalProcessFactory : IGdalProcessFactory
{
    // Bound the error excerpt embedded in the result so a runaway stderr stream
    // can't balloon the result.
    private const int StdErrTailLimit = 4000;

    private readonly IOptions<ImageryOptions> _opts;
    private readonly IWebHostEnvironment _env;
    private readonly ILogger<GdalProcessFactory> _logger;
    private readonly string? _resolvedGdalData;
    private readonly string? _resolvedProjLib;

    public GdalProcessFactory(
        IOptions<ImageryOptions> opts,
        IWebHostEnvironment env,
        ILogger<GdalProcessFactory> logger)
    {
        _opts = opts;
        _env = env;
        _logger = logger;
        _resolvedGdalData = ResolveDataPath(opts.Value.GdalDataPath, "gdal-data");
        _resolvedProjLib = ResolveDataPath(opts.Value.ProjLibPath, "proj-share");
    }

    public ProcessStartInfo CreateStartInfo()
    {
        var info = new ProcessStartInfo
        {
            FileName = _opts.Value.GdalPath ?? "gdal_translate",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // Always set, unlike the data paths, so the spawned tool's cache size follows
        // configuration.
        info.Environment["GDAL_CACHEMAX"] = _opts.Value.GdalCacheMaxMB.ToString();
        if (_resolvedGdalData != null)
        {
            info.Environment["GDAL_DATA"] = _resolvedGdalData;
        }
        if (_resolvedProjLib != null)
        {
            info.Environment["PROJ_LIB"] = _resolvedProjLib;
        }
        return info;
    }

    public async Task<GdalRunResult> RunAsync(
        IEnumerable<string> arguments,
        TimeSpan timeout,
        CancellationToken ct = default)
    {
        var info = CreateStartInfo();
        // Discrete argv — the shell never parses these, so spaces and Windows
        // backslashes survive without any quoting.
        foreach (var a in arguments) info.ArgumentList.Add(a);

        // Disposed on every return path, including timeout and cancellation, after the kill and
        // wait have run.
        using var proc = Process.Start(info);
        if (proc == null)
        {
            // Exit code -1 marks a run that never produced a real exit code.
            return new GdalRunResult(-1, string.Empty, "Failed to start GDAL process.", GdalRunOutcome.StartFailed);
        }

        // Drain both redirected streams concurrently and asynchronously. Reading them only
        // after the process exited deadlocks once the OS pipe buffer fills.
        var stdoutBuf = new StringBuilder();
        var stderrBuf = new StringBuilder();
        // Callbacks run on pool threads while this method later reads the builders, so every
        // append and read goes through the same lock.
        proc.OutputDataReceived += (_, e) => { if (e.Data != null) lock (stdoutBuf) stdoutBuf.AppendLine(e.Data); };
        proc.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (stderrBuf) stderrBuf.AppendLine(e.Data); };
        proc.BeginOutputReadLine();
        proc.BeginErrorReadLine();

        // Link the caller's token to a separate timeout CTS so either source can cancel.
        using var timeoutCts = new CancellationTokenSource(timeout);
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
        try
        {
            // On normal exit this returns after the process ends and, with output redirected,
            // after the asynchronous readers reach end of stream, so the buffers read below are
            // complete.
            await proc.WaitForExitAsync(linkedCts.Token);
        }
        catch (OperationCanceledException)
        {
            // Kill so a timed-out / client-cancelled GDAL doesn't keep running unbounded in the background.
            try { proc.Kill(entireProcessTree: true); } catch { /* already exited / no permission */ }
            // Wait for the killed process to exit so it releases its file handles before the
            // caller cleans up.
            try { await proc.WaitForExitAsync(CancellationToken.None); } catch { /* never exited */ }
            // Checked after the wait so a caller cancel is told apart from a timeout; if both
            // fired, the timeout wins.
            var byTimeout = timeoutCts.IsCancellationRequested;
            var cancelMsg = byTimeout
                ? $"GDAL did not finish within {timeout.TotalSeconds:N0}s — process killed."
                : "Cancelled.";
            return new GdalRunResult(
                -1, string.Empty, Truncate(cancelMsg),
                byTimeout ? GdalRunOutcome.TimedOut : GdalRunOutcome.Cancelled);
        }

        string stdout, stderr;
        lock (stdoutBuf) stdout = stdoutBuf.ToString();
        lock (stderrBuf) stderr = stderrBuf.ToString();

        return new GdalRunResult(proc.ExitCode, stdout, Truncate(stderr));
    }

    // Three-tier resolution. Explicit config wins, else subfolder-of-binary if it exists,
    // else nothing. A configured path that doesn't exist on disk logs a warning and leaves
    // the variable unset so the compiled-in default applies.
    private string? ResolveDataPath(string? configured, string siblingName)
    {
        if (!string.IsNullOrWhiteSpace(configured))
        {
            var absolute = ToAbsolute(configured);
            if (Directory.Exists(absolute)) return absolute;
            _logger.LogWarning(
                "Configured GDAL data path not found on disk: {Path}. Falling back to compiled-in default.",
                absolute);
            return null;
        }

        // Same default as CreateStartInfo, so both resolve the same binary; for example
        // "/opt/gdal/bin/gdal_translate" gives "/opt/gdal/bin" and the candidate
        // "/opt/gdal/bin/gdal-data".
        var binaryDir = Path.GetDirectoryName(_opts.Value.GdalPath ?? "gdal_translate");
        if (string.IsNullOrEmpty(binaryDir))
        {
            _logger.LogDebug(
                "GdalPath has no directory component (PATH lookup); skipping sibling derivation for {Sibling}.",
                siblingName);
            return null;
        }

        var candidate = ToAbsolute(Path.Combine(binaryDir, siblingName));
        // A missing sibling folder is not logged, unlike a configured path that is missing.
        return Directory.Exists(candidate) ? candidate : null;
    }

    // Anchor a possibly-relative path under content root, then normalise (.. + /).
    private string ToAbsolute(string path)
    {
        // GetFullPath also resolves "..": for example "../gdal/data" under content root "/srv/app"
        // becomes "/srv/gdal/data".
        return Path.IsPathRooted(path)
            ? Path.GetFullPath(path)
            : Path.GetFullPath(Path.Combine(_env.ContentRootPath, path));
    }

    /// <summary>
    /// Keeps the first 4,000 characters, not the last, and appends "..." when anything was cut;
    /// null or short input comes back unchanged.
    /// </summary>
    private static string Truncate(string s)
    {
        return string.IsNullOrEmpty(s) || s.Length <= StdErrTailLimit
            ? s
            : s.Substring(0, StdErrTailLimit) + "...";
    }
}
