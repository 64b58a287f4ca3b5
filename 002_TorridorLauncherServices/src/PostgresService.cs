using System.Diagnostics;
using Npgsql;
using Serilog;

namespace Torridor.Launcher.Services;

/// <summary>
/// Manages the bundled PostgreSQL server in &lt;base&gt;/PostgreSQL: initialises the data directory on
/// first run, starts the server with pg_ctl on the configured port (trust authentication, local
/// connections only), and makes sure the application database and PostGIS exist.
/// </summary>
public class PostgresService : IMonitoredService
{
    private const string Database = "siterdb";
    private readonly string _binPath;
    private readonly string _port;
    private readonly string _dataDir;

    public string Name => "PostgreSQL";
    public string HealthCheckUrl => $"postgresql://localhost:{_port}/{Database}";

    /// <summary>
    /// pg_ctl leaves no process of ours behind, so this reads the server's pid from postmaster.pid.
    /// </summary>
    public bool IsRunning
    {
        get
        {
            try
            {
                var pid = int.Parse(File.ReadLines(Path.Combine(_dataDir, "postmaster.pid")).First());
                using var process = Process.GetProcessById(pid);
                return !process.HasExited;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <param name="dataDir">Empty: the data lives in the app data folder, which updates keep.</param>
    public PostgresService(string basePath, string port, string dataDir)
    {
        _binPath = Path.Combine(basePath, "PostgreSQL", "bin");
        _port = port;
        _dataDir = string.IsNullOrEmpty(dataDir) ? Path.Combine(AppHelper.AppDataDir, "PostgreSQL", "data") : dataDir;
    }

    public string GetConnectionString(string database) =>
        $"Host=localhost;Port={_port};Database={database};Username=postgres";

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(Path.Combine(_dataDir, "PG_VERSION")))
        {
            Log.Information("Initialising the PostgreSQL data directory {Dir}", _dataDir);
            await RunToolAsync("initdb", cancellationToken, "-D", _dataDir, "-U", "postgres", "-A", "trust", "-E", "UTF8");
        }

        Log.Information("Starting PostgreSQL on port {Port}", _port);
        // -W: pg_ctl returns once the server is launched; WaitForReadyAsync waits for connections.
        await RunToolAsync("pg_ctl", cancellationToken, "start", "-W", "-D", _dataDir,
            "-l", Path.Combine(_dataDir, "postgres.log"), "-o", $"-p {_port}");
    }

    public async Task WaitForReadyAsync(CancellationToken cancellationToken = default)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                await using var probe = new NpgsqlConnection(GetConnectionString("postgres"));
                await probe.OpenAsync(cancellationToken);
                break;
            }
            catch (NpgsqlException) when (attempt < 60)
            {
                // Refused or "starting up" until the server accepts connections.
                await Task.Delay(500, cancellationToken);
            }
        }

        await using (var conn = new NpgsqlConnection(GetConnectionString("postgres")))
        {
            await conn.OpenAsync(cancellationToken);
            await using var exists = new NpgsqlCommand($"SELECT 1 FROM pg_database WHERE datname = '{Database}'", conn);
            if (await exists.ExecuteScalarAsync(cancellationToken) is null)
            {
                Log.Information("Creating database {Database}", Database);
                await using var create = new NpgsqlCommand($"CREATE DATABASE \"{Database}\"", conn);
                await create.ExecuteNonQueryAsync(cancellationToken);
            }
        }

        await using var db = new NpgsqlConnection(GetConnectionString(Database));
        await db.OpenAsync(cancellationToken);
        await using var postgis = new NpgsqlCommand("CREATE EXTENSION IF NOT EXISTS postgis", db);
        await postgis.ExecuteNonQueryAsync(cancellationToken);
        Log.Information("PostgreSQL is ready");
    }

    public async Task<bool> CheckHealthAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await using var conn = new NpgsqlConnection(GetConnectionString(Database));
            await conn.OpenAsync(cancellationToken);
            await using var cmd = new NpgsqlCommand("SELECT 1", conn);
            await cmd.ExecuteScalarAsync(cancellationToken);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        if (!IsRunning) return;

        Log.Information("Stopping PostgreSQL");
        try
        {
            await RunToolAsync("pg_ctl", cancellationToken, "stop", "-D", _dataDir, "-m", "fast", "-w");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Error stopping PostgreSQL");
        }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
    }

    /// <summary>
    /// Output is not redirected: the server started by pg_ctl would inherit the pipes and hold them
    /// open. The server writes to postgres.log in the data directory.
    /// </summary>
    private async Task RunToolAsync(string tool, CancellationToken cancellationToken, params string[] args)
    {
        var exePath = Path.Combine(_binPath, OperatingSystem.IsWindows() ? tool + ".exe" : tool);
        if (!File.Exists(exePath))
            throw new FileNotFoundException($"PostgreSQL not found ({exePath}). The application package may be corrupted.", exePath);

        var startInfo = new ProcessStartInfo(exePath) { UseShellExecute = false, CreateNoWindow = true };
        foreach (var arg in args)
            startInfo.ArgumentList.Add(arg);

        using var process = Process.Start(startInfo)!;
        await process.WaitForExitAsync(cancellationToken);
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"{tool} {args[0]} failed with exit code {process.ExitCode} (see {Path.Combine(_dataDir, "postgres.log")})");
    }
}
