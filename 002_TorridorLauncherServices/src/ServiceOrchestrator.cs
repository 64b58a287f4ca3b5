/*
 * Drives the launcher's whole run: an optional update check, cleanup of leftover processes, a
 * parallel start of PostgreSQL and Pufferfish, migration and license resolution, then the API
 * server, a browser and a health-monitor loop. Services go into `_services` in start order and are
 * disposed in reverse. `_shutdownCts` is the one shutdown signal; Ctrl+C, health-failure handling
 * and the final cleanup all cancel it, and that ends both the browser wait and the monitor. An
 * update check that ends in `Restarting`, whether at startup or re-run after a license change,
 * makes `RunAsync` return 0 before the browser opens. Every dialog goes through an optional
 * callback set by the host.
 */
using System.Diagnostics;
using System.Windows.Forms;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;
using Serilog;
using Torridor.Launcher.Configuration;

namespace Torridor.Launcher.Services;

public class ServiceOrchestrator
{
    /// <summary>
    /// `Restarting` means `ApplyUpdatesAndRestart` was already called, so callers must return
    /// without starting anything more; `Failed` is the only outcome that allows the one retry after
    /// a license change.
    /// </summary>
    private enum UpdateCheckOutcome { NoUpdate, Restarting, Failed }
    /// <summary>
    /// Produced from the TaskDialog buttons by way of `DialogResult`, because the dialog callback
    /// can only carry a `DialogResult` back.
    /// </summary>
    private enum UpdateChoice { UpdateNow, NotNow, Skip }

    private readonly LauncherConfig _config;
    private readonly string _basePath;
    /// <summary>
    /// Filled in start order (PostgreSQL, Pufferfish, then the API server), so the reverse loop in
    /// `StopServicesAsync` stops the API first and PostgreSQL last.
    /// </summary>
    private readonly List<IManagedService> _services = [];
    /// <summary>
    /// `MonitorServicesAsync` takes its failure-count keys from this list when it starts, so every
    /// service must be added before monitoring begins. A later addition would have no key, and its
    /// first failed check would throw inside the loop.
    /// </summary>
    private readonly List<IMonitoredService> _monitoredServices = [];
    private Action<string>? _onStatusUpdate;
    /// <summary>
    /// When set, every dialog here and in `MigrationService` is routed through it. It receives the
    /// function that shows the dialog and returns that function's result. When unset, the dialog is
    /// shown directly on the calling thread.
    /// </summary>
    private Func<Func<DialogResult>, DialogResult>? _showDialog;
    /// <summary>
    /// Created at the start of `RunAsync` and disposed in its `finally`; cancelling it is how every
    /// path, including "restart" and "declined" choices in the health dialogs, asks the launcher to
    /// stop.
    /// </summary>
    private CancellationTokenSource? _shutdownCts;
    private PostgresService? _postgresService;
    private readonly LicenseService _licenseService;
    /// <summary>
    /// Stays null when the startup check is disabled or has no URL; `StartServicesAsync` re-checks
    /// only when this is `Failed`.
    /// </summary>
    private UpdateCheckOutcome? _earlyUpdateCheckOutcome;

    /// <summary>
    /// With a 5 s interval and 3 strikes, a service that stops answering is reported after about 15
    /// s plus the time its checks take.
    /// </summary>
    private const int HealthCheckIntervalMs = 5000;
    private const int MaxConsecutiveFailures = 3;

    public ServiceOrchestrator(LauncherConfig config)
    {
        _config = config;
        _basePath = AppContext.BaseDirectory;
        // The license service is rooted at the application's base directory, the same root used
        // for the service executables and for orphan detection.
        _licenseService = new LicenseService(_basePath);
    }

    public void SetStatusCallback(Action<string> callback)
    {
        _onStatusUpdate = callback;
    }

    public void SetDialogCallback(Func<Func<DialogResult>, DialogResult> callback)
    {
        _showDialog = callback;
    }

    private DialogResult ShowDialog(Func<DialogResult> showFunc)
    {
        // With no callback, the dialog is shown directly.
        if (_showDialog != null)
            return _showDialog(showFunc);
        return showFunc();
    }

    private void UpdateStatus(string status)
    {
        // Every status line is also logged at Information level, so the log holds the same
        // progress trail the UI shows.
        Log.Information(status);
        _onStatusUpdate?.Invoke(status);
    }

    /// <summary>
    /// Returns the process exit code. It is 0 on a normal exit, on cancellation and when restarting
    /// for an update, and 1 when startup or runtime throws anything else; the `finally` block stops
    /// services in every case.
    /// </summary>
    public async Task<int> RunAsync()
    {
        BrowserService? browser = null;
        Exception? caughtException = null;
        _shutdownCts = new CancellationTokenSource();

        Console.CancelKeyPress += (_, e) =>
        {
            // Setting `e.Cancel` keeps the process alive after Ctrl+C, so the cancellation can
            // flow through the `finally` block and stop the child services.
            e.Cancel = true;
            _shutdownCts.Cancel();
        };

        try
        {
            // The early check runs before any service starts, so an accepted update is applied
            // while no service files are in use.
            if (_config.CheckForUpdatesOnStartup
                && !string.IsNullOrEmpty(_config.UpdateUrl))
            {
                _earlyUpdateCheckOutcome = await RunUpdateCheckAsync(_shutdownCts.Token);
                if (_earlyUpdateCheckOutcome == UpdateCheckOutcome.Restarting)
                    return 0;
            }

            // True only when the license-triggered re-check started an update restart; services
            // were already stopped inside that check.
            if (await StartServicesAsync(_shutdownCts.Token))
                return 0; // Restarting (e.g. a mid-startup license refresh triggered an update)

            UpdateStatus("Launching browser...");
            browser = new BrowserService(_config.AppUrl);
            await browser.StartAsync(_shutdownCts.Token);

            // Fire-and-forget: the loop catches its own exceptions and ends when the token is
            // cancelled.
            _ = MonitorServicesAsync(_shutdownCts.Token);

            // A fallback browser gives no process to wait on, so the launcher waits only for
            // cancellation.
            if (!browser.UsedFallback)
            {
                Log.Information("Application running. Close the browser window to exit.");
                await browser.WaitForExitAsync(_shutdownCts.Token);
            }
            else
            {
                Log.Information("Application running in default browser. Press Ctrl+C to exit.");
                // Never completes on its own; cancellation throws `OperationCanceledException`,
                // which is caught below and yields exit code 0.
                await Task.Delay(Timeout.Infinite, _shutdownCts.Token);
            }
        }
        catch (FileNotFoundException ex) when (ex.FileName?.Contains("PostgreSQL") == true)
        {
            Log.Error(ex.Message);
            ShowError("PostgreSQL Not Found", ex.Message);
            return 1;
        }
        catch (OperationCanceledException)
        {
            // Also catches the `OperationCanceledException` thrown for a failed LocalDB start in
            // `StartServicesAsync`, so that case exits with 0 and shows no error dialog.
            Log.Information("Shutdown requested");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Application error");
            ShowError("Application Error", ex.Message);
            return 1;
        }
        finally
        {
            // Cancelling before stopping lets the monitor loop exit rather than health-check
            // services while they are being disposed. The source is disposed only after every
            // service has stopped.
            _shutdownCts?.Cancel();
            await StopServicesAsync();
            _shutdownCts?.Dispose();
        }

        return 0;
    }

    /// <summary>
    /// Returns true only when an update restart is in progress and the caller must exit. Otherwise
    /// it returns false once the API server reports ready; any startup failure is thrown.
    /// </summary>
    private async Task<bool> StartServicesAsync(CancellationToken cancellationToken)
    {
        UpdateStatus("Cleaning up...");
        // Runs first so processes left over from an earlier run do not keep holding ports or the
        // data directory when the new instances start.
        await KillOrphanedProcessesAsync();

        UpdateStatus("Starting database and services...");

        _postgresService = new PostgresService(_basePath, _config.PostgresPort, _config.PostgresDataDir);

        _services.Add(_postgresService);
        _monitoredServices.Add(_postgresService);
        var pufferfishService = new PufferfishService(_basePath, _config.PufferfishPort);
        _services.Add(pufferfishService);
        _monitoredServices.Add(pufferfishService);

        Log.Debug("Starting parallel service initialization...");
        // Both services start on pool threads at the same time. Each helper logs its own failure
        // and rethrows, so the fault lands on its task.
        var postgresTask = Task.Run(() => StartPostgresAsync(_postgresService, cancellationToken), cancellationToken);
        var pufferfishTask = Task.Run(() => StartPufferfishAsync(pufferfishService, cancellationToken), cancellationToken);

        Log.Debug("Waiting for services to be ready...");
        try
        {
            // `WhenAll` rethrows only the first exception. Both tasks are inspected below so that
            // a double failure is logged twice before the exception propagates.
            await Task.WhenAll(postgresTask, pufferfishTask);
        }
        catch (Exception)
        {
            Log.Error("One or more services failed to start");
            if (postgresTask.IsFaulted)
                Log.Error(postgresTask.Exception, "PostgreSQL startup failed");
            if (pufferfishTask.IsFaulted)
                Log.Error(pufferfishTask.Exception, "Pufferfish startup failed");
            throw;
        }

        Log.Information("All services started successfully");
        UpdateStatus("Services started");

        // Runs only after both services are ready, because migration works through the PostgreSQL
        // instance. Its LocalDB failure result is turned into a cancellation, so `RunAsync` exits
        // quietly.
        var migrationService = new MigrationService(_postgresService, _config.SupportEmail, UpdateStatus, _showDialog);
        if (await migrationService.MigrateIfNeededAsync(cancellationToken) == MigrationResult.LocalDbStartFailed)
            throw new OperationCanceledException("LocalDB troubleshooting required");

        LicenseResolution? license = null;
        if (_postgresService != null)
        {
            // `CacheChanged` on the result decides whether the update check is worth one more try.
            license = await _licenseService.ResolveAsync(_postgresService, cancellationToken);

            // The retry runs at most once, and only when the early check actually ran and failed.
            // If the early check never ran, its outcome is null and this block is skipped.
            if (license.CacheChanged
                && _earlyUpdateCheckOutcome == UpdateCheckOutcome.Failed
                && _config.CheckForUpdatesOnStartup
                && !string.IsNullOrEmpty(_config.UpdateUrl))
            {
                Log.Information("License changed mid-startup; re-running the update check once");
                if (await RunUpdateCheckAsync(cancellationToken) == UpdateCheckOutcome.Restarting)
                    return true;
            }
        }

        UpdateStatus("Starting Torridor API...");
        // The resolved license's seed blob is handed to the API server; `license` stays null only
        // if `_postgresService` were null.
        var blob = license?.SeedBlob;
        // The API gets the "siterdb" connection string from the running PostgreSQL instance and
        // the Pufferfish port. It is added to `_services` last, so it is the first service
        // stopped.
        var serverService = new TorridorServerService(_basePath, _config.AppUrl, _config.PufferfishPort,
            _postgresService.GetConnectionString("siterdb"), blob);

        _services.Add(serverService);
        _monitoredServices.Add(serverService);

        await serverService.StartAsync(cancellationToken);
        // Waiting for readiness here means the browser is launched only after the API answers.
        await serverService.WaitForReadyAsync(cancellationToken);

        return false;
    }

    private async Task StopServicesAsync()
    {
        Log.Information("Shutting down services...");

        // Disposing in reverse start order stops dependents before what they depend on. Each
        // failure is logged and skipped, so one faulty service cannot keep the rest running.
        for (int i = _services.Count - 1; i >= 0; i--)
        {
            try
            {
                await _services[i].DisposeAsync();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Error stopping {Service}", _services[i].Name);
            }
        }

        Log.Information("All services stopped");
    }

    /// <summary>
    /// Start and readiness wait for PostgreSQL, run as one pool task. The failure is logged with a
    /// task tag and rethrown, so `StartServicesAsync` sees the fault.
    /// </summary>
    private static async Task StartPostgresAsync(PostgresService service, CancellationToken ct)
    {
        try
        {
            Log.Debug("[PostgresTask] Starting...");
            await service.StartAsync(ct);
            Log.Debug("[PostgresTask] StartAsync completed, calling WaitForReadyAsync...");
            await service.WaitForReadyAsync(ct);
            Log.Debug("[PostgresTask] WaitForReadyAsync completed");
            Log.Information("PostgreSQL ready");
            Log.Debug("[PostgresTask] Task completing normally");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[PostgresTask] Failed");
            throw;
        }
    }

    /// <summary>
    /// The same start-then-wait sequence as for PostgreSQL, for Pufferfish.
    /// </summary>
    private static async Task StartPufferfishAsync(PufferfishService service, CancellationToken ct)
    {
        try
        {
            Log.Debug("[PufferfishTask] Starting...");
            await service.StartAsync(ct);
            Log.Debug("[PufferfishTask] StartAsync completed, calling WaitForReadyAsync...");
            await service.WaitForReadyAsync(ct);
            Log.Debug("[PufferfishTask] WaitForReadyAsync completed");
            Log.Information("Pufferfish ready");
            Log.Debug("[PufferfishTask] Task completing normally");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[PufferfishTask] Failed");
            throw;
        }
    }

    /// <summary>
    /// Kills processes with known names only when their executable sits under this launcher's base
    /// directory. For example, a "postgres" process running from another install does not match the
    /// path prefix and is left alone.
    /// </summary>
    private async Task KillOrphanedProcessesAsync()
    {
        var processesToCheck = new[]
        {
            ("postgres", Path.Combine(_basePath, "PostgreSQL")),
            ("pg_ctl", Path.Combine(_basePath, "PostgreSQL")),
            ("Torridor.Api", Path.Combine(_basePath, "Torridor.Api")),
            ("pufferfish", Path.Combine(_basePath, "Pufferfish"))
        };

        int killedCount = 0;

        foreach (var (processName, expectedPath) in processesToCheck)
        {
            try
            {
                var processes = Process.GetProcessesByName(processName);
                foreach (var process in processes)
                {
                    try
                    {
                        // Reading `MainModule` can throw for processes of other users or higher
                        // privilege. The per-process catch logs this at Debug level and moves on
                        // to the next process.
                        var processPath = process.MainModule?.FileName;
                        if (processPath != null && processPath.StartsWith(expectedPath, StringComparison.OrdinalIgnoreCase))
                        {
                            Log.Warning("Killing orphaned process: {Name} (PID: {Pid})", processName, process.Id);
                            // The whole tree is killed, so child workers of a leftover server do
                            // not survive their parent.
                            process.Kill(entireProcessTree: true);
                            await process.WaitForExitAsync();
                            killedCount++;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Debug(ex, "Could not check/kill process {Name} (PID: {Pid})", processName, process.Id);
                    }
                    finally
                    {
                        process.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Error looking for orphaned {Name} processes", processName);
            }
        }

        if (killedCount > 0)
        {
            Log.Information("Killed {Count} orphaned process(es)", killedCount);
            // The one-second pause after any kill gives the operating system time to release ports
            // and file handles before new instances start.
            await Task.Delay(1000);
        }
    }

    /// <summary>
    /// Keeps a consecutive-failure count per service. A healthy check resets it to 0, and the third
    /// failure in a row triggers `HandleServiceFailureAsync` and a reset. For example, fail, fail,
    /// healthy leaves the count at 0, while fail, fail, fail raises the dialog.
    /// </summary>
    private async Task MonitorServicesAsync(CancellationToken cancellationToken)
    {
        var failureCounts = new Dictionary<IMonitoredService, int>();
        foreach (var service in _monitoredServices)
            failureCounts[service] = 0;

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // The delay comes first, so the first checks run five seconds after monitoring
                // starts.
                await Task.Delay(HealthCheckIntervalMs, cancellationToken);

                foreach (var service in _monitoredServices)
                {
                    if (cancellationToken.IsCancellationRequested)
                        break;

                    var isHealthy = await service.CheckHealthAsync(cancellationToken);

                    if (isHealthy)
                    {
                        failureCounts[service] = 0;
                    }
                    else
                    {
                        failureCounts[service]++;
                        Log.Warning("{Service} health check failed ({Count}/{Max})",
                            service.Name, failureCounts[service], MaxConsecutiveFailures);

                        if (failureCounts[service] >= MaxConsecutiveFailures)
                        {
                            Log.Error("{Service} has failed {Count} consecutive health checks",
                                service.Name, MaxConsecutiveFailures);

                            await HandleServiceFailureAsync(service, cancellationToken);
                            failureCounts[service] = 0;
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Error during service monitoring");
            }
        }
    }

    /// <summary>
    /// Runs on the monitor loop and blocks it while a dialog is open. PostgreSQL gets an extra
    /// prompt first: "Yes" there only cancels `_shutdownCts`, which ends `RunAsync`, and "No" falls
    /// through to the generic restart prompt.
    /// </summary>
    private async Task HandleServiceFailureAsync(IMonitoredService service, CancellationToken cancellationToken)
    {
        if (service is PostgresService)
        {
            var result = ShowDialog(() => MessageBox.Show(
                "PostgreSQL database has stopped responding.\n\n" +
                "The application needs to be restarted to reconnect.\n\n" +
                "Would you like to restart now?",
                "Database Error",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Error));

            if (result == DialogResult.Yes)
            {
                Log.Information("User requested application restart due to PostgreSQL failure");
                _shutdownCts?.Cancel();
                return;
            }
        }

        var restartResult = ShowDialog(() => MessageBox.Show(
            $"{service.Name} has stopped responding.\n\n" +
            "Would you like to restart it?",
            "Service Error",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Error));

        if (restartResult == DialogResult.Yes)
        {
            Log.Information("User requested restart of {Service}", service.Name);

            try
            {
                // Stop, start and wait run in sequence. Any exception, including a readiness
                // timeout, leads to the error dialog and a shutdown instead of a retry.
                await service.StopAsync(cancellationToken);
                await service.StartAsync(cancellationToken);
                await service.WaitForReadyAsync(cancellationToken);

                Log.Information("{Service} restarted successfully", service.Name);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to restart {Service}", service.Name);

                ShowDialog(() => MessageBox.Show(
                    $"Failed to restart {service.Name}.\n\n{ex.Message}\n\nThe application will now close.",
                    "Restart Failed",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error));

                _shutdownCts?.Cancel();
            }
        }
        else
        {
            Log.Information("User declined to restart {Service}, shutting down", service.Name);
            _shutdownCts?.Cancel();
        }
    }

    /// <summary>
    /// Shows a three-button TaskDialog with no cancel option. Each button becomes a `DialogResult`
    /// so the choice can pass through `ShowDialog`: Yes becomes update now, Ignore becomes skip,
    /// and anything else counts as "not now".
    /// </summary>
    private UpdateChoice PromptForUpdateChoice(string version)
    {
        var result = ShowDialog(() =>
        {
            var page = new TaskDialogPage
            {
                Caption = "Update Available",
                Heading = $"A new version of Torridor ({version}) is available.",
                Text = "Would you like to download and install it now? You can keep using your current version and update later if now isn't a good time.",
                Icon = TaskDialogIcon.Information,
                AllowCancel = false
            };

            var updateNow = new TaskDialogButton("Update now", enabled: true, allowCloseDialog: true);
            var notNow = new TaskDialogButton("Not now", enabled: true, allowCloseDialog: true);
            var skip = new TaskDialogButton($"Skip version {version}", enabled: true, allowCloseDialog: true);

            page.Buttons.Add(updateNow);
            page.Buttons.Add(notNow);
            page.Buttons.Add(skip);
            page.DefaultButton = updateNow;

            var chosen = TaskDialog.ShowDialog(page, TaskDialogStartupLocation.CenterOwner);
            if (chosen == updateNow) return DialogResult.Yes;
            if (chosen == skip) return DialogResult.Ignore;
            return DialogResult.No;
        });

        return result switch
        {
            DialogResult.Yes => UpdateChoice.UpdateNow,
            DialogResult.Ignore => UpdateChoice.Skip,
            _ => UpdateChoice.NotNow
        };
    }

    /// <summary>
    /// Builds an authenticated download source from the stored license blob when one exists. Any
    /// failure while preparing it, including the 5 s authorization timeout, falls back to the
    /// unauthenticated source.
    /// </summary>
    private async Task<UpdateCheckOutcome> RunUpdateCheckAsync(CancellationToken cancellationToken)
    {
        AuthenticatedFileDownloader? downloader = null;
        Func<CancellationToken, Task<string?>>? reauthorize = null;

        try
        {
            var licenseBlob = _licenseService.TryReadLicenseBlob();
            if (!string.IsNullOrEmpty(licenseBlob))
            {
                var gateway = new LicenseGatewayClient(_config.UpdateUrl);
                // The closure captures the blob and the gateway. It is used for the first cookie,
                // kept by the downloader and used again for a fresh cookie just before download.
                reauthorize = ct => gateway.AuthorizeForCookieHeaderAsync(licenseBlob, ct);

                using var authCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // The timeout limits how long startup can stall on the license gateway. Its
                // cancellation is caught below as an ordinary failure.
                authCts.CancelAfter(TimeSpan.FromSeconds(5));
                var cookieHeader = await reauthorize(authCts.Token);

                // An empty cookie leaves `downloader` null, so the plain URL source is used;
                // `reauthorize` stays set but is ignored without a downloader.
                if (!string.IsNullOrEmpty(cookieHeader))
                    downloader = new AuthenticatedFileDownloader(cookieHeader, reauthorize);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Preparing an authenticated update source failed; falling back to unauthenticated");
            downloader = null;
        }

        return await CheckAndPromptForUpdateAsync(downloader, reauthorize, cancellationToken);
    }

    /// <summary>
    /// Any exception, whether from checking, prompting, downloading or applying, ends in `Failed`.
    /// "Skip" and "not now" both count as `NoUpdate`.
    /// </summary>
    private async Task<UpdateCheckOutcome> CheckAndPromptForUpdateAsync(
        AuthenticatedFileDownloader? downloader,
        Func<CancellationToken, Task<string?>>? reauthorize,
        CancellationToken cancellationToken)
    {
        // Only used in log lines. When the launcher is not running from an installed copy, the
        // version shows as "(unknown)".
        var installedVersion = VelopackLocator.Current?.CurrentlyInstalledVersion?.ToString() ?? "(unknown)";
        Log.Information("Currently installed version: {Version}", installedVersion);

        try
        {
            UpdateStatus("Checking for updates...");

            // With a downloader, the feed is read through `SimpleWebSource` so requests carry the
            // license cookie. Without one, `UpdateManager` reads the URL directly.
            var mgr = downloader != null
                ? new UpdateManager(new SimpleWebSource(_config.UpdateUrl, downloader))
                : new UpdateManager(_config.UpdateUrl);
            var update = await mgr.CheckForUpdatesAsync();

            if (update == null)
            {
                Log.Information("No update available (installed: {Installed})", installedVersion);
                return UpdateCheckOutcome.NoUpdate;
            }

            var version = update.TargetFullRelease.Version.ToString();
            Log.Information("Update available: {Installed} -> {Target}", installedVersion, version);

            // A version skipped earlier is stored through `UpdatePreferences`, so the user is not
            // asked again about that same version; a newer version is prompted again.
            if (UpdatePreferences.IsVersionSkipped(version))
            {
                Log.Information("Update {Version} was skipped by the user; not prompting", version);
                return UpdateCheckOutcome.NoUpdate;
            }

            var choice = PromptForUpdateChoice(version);

            if (choice == UpdateChoice.Skip)
            {
                UpdatePreferences.SkipVersion(version);
                Log.Information("User chose to skip update {Version}", version);
                return UpdateCheckOutcome.NoUpdate;
            }

            if (choice == UpdateChoice.NotNow)
            {
                Log.Information("User deferred update {Version}", version);
                return UpdateCheckOutcome.NoUpdate;
            }

            Log.Information("User accepted update {Version}, downloading", version);

            // A fresh cookie for the download too
            if (downloader != null && reauthorize != null)
            {
                var freshCookie = await reauthorize(cancellationToken);
                if (!string.IsNullOrEmpty(freshCookie))
                    downloader.SetCookieHeader(freshCookie);
            }

            // Delta updates switch to a generic, percent-free status from 70% on,
            // since rebuilding the full package takes a while.
            var isDelta = update.DeltasToTarget.Length > 0;
            UpdateStatus($"Downloading update {version}... 0%");
            await mgr.DownloadUpdatesAsync(update, percent =>
            {
                // For example, for a delta update at 65 % the status reads "Downloading update
                // X... 65%", and at 70 % it switches to the generic preparing message. A full
                // package shows percentages up to the end.
                UpdateStatus(isDelta && percent >= 70
                    ? "Preparing update... (this can take a minute)"
                    : $"Downloading update {version}... {percent}%");
            });

            Log.Information("Applying update {Version} and restarting", version);
            UpdateStatus("Applying update...");

            // Apply only stops/restarts this launcher process; the sibling service
            // processes (API, Postgres, Pufferfish) are stopped here first so their
            // files are not locked.
            await StopServicesAsync();
            // Stopping services first, then applying, keeps the update from meeting files that are
            // still in use. The launcher process then restarts into the new version.
            mgr.ApplyUpdatesAndRestart(update);
            return UpdateCheckOutcome.Restarting;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Update check failed");
            return UpdateCheckOutcome.Failed;
        }
    }

    private void ShowError(string title, string message)
    {
        // Used for the fatal-error paths in `RunAsync`; it goes through the same dialog routing as
        // every other prompt.
        ShowDialog(() => MessageBox.Show(message, title, MessageBoxButtons.OK, MessageBoxIcon.Error));
    }
}
