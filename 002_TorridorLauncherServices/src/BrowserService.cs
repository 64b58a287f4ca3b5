using System.Diagnostics;
using Serilog;

namespace Torridor.Launcher.Services;

/// <summary>
/// Opens the application in a browser window of its own (Edge or Chrome in app mode with the
/// launcher's own profile), whose exit ends the launcher; without one, in the default browser.
/// </summary>
public class BrowserService
{
    private readonly string _url;
    private Process? _process;

    /// <summary>
    /// True when the URL went to the default browser, so there is no process to wait on.
    /// </summary>
    public bool UsedFallback { get; private set; }

    public BrowserService(string url) => _url = url;

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        var programFiles = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)
        };
        var browser = programFiles
            .SelectMany(dir => new[]
            {
                Path.Combine(dir, "Microsoft", "Edge", "Application", "msedge.exe"),
                Path.Combine(dir, "Google", "Chrome", "Application", "chrome.exe")
            })
            .FirstOrDefault(File.Exists);

        if (browser != null)
        {
            try
            {
                // A profile of its own: with the user's profile an already open browser would take
                // the window over and the started process would end at once.
                _process = Process.Start(new ProcessStartInfo(browser)
                {
                    ArgumentList =
                    {
                        $"--app={_url}",
                        $"--user-data-dir={Path.Combine(AppHelper.AppDataDir, "Browser")}",
                        "--no-first-run"
                    }
                });
                if (_process != null) return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not start {Browser}; using the default browser", browser);
            }
        }

        Log.Information("Opening {Url} in the default browser", _url);
        Process.Start(new ProcessStartInfo(_url) { UseShellExecute = true });
        UsedFallback = true;
        return Task.CompletedTask;
    }

    public Task WaitForExitAsync(CancellationToken cancellationToken = default) =>
        _process?.WaitForExitAsync(cancellationToken) ?? Task.CompletedTask;
}
