using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Serilog;
using Serilog.Core;
using Serilog.Events;

// The tests point HOME (Downloads, the app data folder) and Serilog's logger at their own places.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
// Debian's PostgreSQL binaries and Unix file modes: these tests run on Linux.
[assembly: System.Runtime.Versioning.SupportedOSPlatform("linux")]

namespace Torridor.Launcher.Tests;

/// <summary>
/// A temporary folder that is also HOME, so that Downloads and AppHelper.AppDataDir lie inside
/// it; both are put back and the folder is removed on dispose.
/// </summary>
public sealed class TempHome : IDisposable
{
    private readonly string? _home = Environment.GetEnvironmentVariable("HOME");
    private readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "launcher-test-" + Guid.NewGuid().ToString("N")[..12]);
    public string Downloads => Path.Combine(Dir, "Downloads");

    public TempHome()
    {
        Directory.CreateDirectory(Downloads);
        Directory.CreateDirectory(Path.Combine(Dir, ".local", "share"));
        Environment.SetEnvironmentVariable("HOME", Dir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("HOME", _home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        Directory.Delete(Dir, recursive: true);
    }
}

/// <summary>
/// Serilog's logger for as long as it lives, keeping the rendered messages to see what the
/// launcher logged.
/// </summary>
public sealed class LogCapture : ILogEventSink, IDisposable
{
    private readonly List<string> _messages = new();

    public LogCapture() => Log.Logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Sink(this).CreateLogger();

    public int Count(Func<string, bool> match)
    {
        lock (_messages) return _messages.Count(match);
    }

    public void Emit(LogEvent logEvent)
    {
        lock (_messages) _messages.Add(logEvent.RenderMessage());
    }

    public void Dispose() => Log.Logger = Logger.None;
}

public static class TestSupport
{
    private static readonly string TestOutput = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

    public static readonly string RepoRoot = FindRepoRoot();

    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// The build output folder of a project of the repository (built in this test run's
    /// configuration when it is not there yet).
    /// </summary>
    public static string Built(string projectFolder, string assemblyName)
    {
        var configuration = Path.GetFileName(Path.GetDirectoryName(TestOutput)!);
        var output = Path.Combine(RepoRoot, projectFolder, "bin", configuration, "net10.0");
        if (!File.Exists(Path.Combine(output, assemblyName + ".dll")))
            Run("dotnet", "build", Path.Combine(RepoRoot, projectFolder), "-c", configuration);
        return output;
    }

    /// <summary>
    /// A base folder's PostgreSQL/bin with Debian's initdb and pg_ctl. PostgreSQL refuses to run
    /// as root, so under root they run as the postgres user.
    /// </summary>
    public static void LayOutPostgres(string basePath)
    {
        var bin = Directory.CreateDirectory(Path.Combine(basePath, "PostgreSQL", "bin")).FullName;
        foreach (var tool in new[] { "initdb", "pg_ctl" })
        {
            var real = "/usr/lib/postgresql/15/bin/" + tool;
            var path = Path.Combine(bin, tool);
            File.WriteAllText(path,
                "#!/bin/sh\n" +
                $"if [ \"$(id -u)\" = 0 ]; then cd /tmp && exec runuser -u postgres -- {real} \"$@\"; fi\n" +
                $"exec {real} \"$@\"\n");
            File.SetUnixFileMode(path, (UnixFileMode)0b111_101_101);
        }
    }

    /// <summary>A folder for the data directory that the postgres user may write.</summary>
    public static string PostgresDataDir(string parent)
    {
        var dir = Directory.CreateDirectory(Path.Combine(parent, "pg")).FullName;
        File.SetUnixFileMode(dir, (UnixFileMode)0b111_111_111);
        return Path.Combine(dir, "data");
    }

    public static void CopyDirectory(string from, string to)
    {
        foreach (var dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(dir.Replace(from, to));
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            File.Copy(file, file.Replace(from, to));
    }

    private static void Run(string file, params string[] args)
    {
        var info = new ProcessStartInfo(file) { RedirectStandardOutput = true };
        foreach (var arg in args)
            info.ArgumentList.Add(arg);
        using var process = Process.Start(info)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"{file} {string.Join(' ', args)} failed:\n{output}");
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(TestOutput);
        while (!File.Exists(Path.Combine(dir.FullName, "Torridor.slnx")))
            dir = dir.Parent ?? throw new InvalidOperationException("Torridor.slnx not found above " + TestOutput);
        return dir.FullName;
    }
}
