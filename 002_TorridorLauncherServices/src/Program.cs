using System.Text.Json;
using System.Windows.Forms;
using Serilog;
using Torridor.Launcher.Configuration;
using Torridor.Launcher.Services;
using Velopack;

namespace Torridor.Launcher;

public static class Program
{
    public static async Task<int> Main()
    {
        // Must stay the first call: Velopack handles its install and update hook runs here and can
        // end the process before logging or any service starts.
        VelopackApp.Build().Run();

        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.File(Path.Combine(AppHelper.AppDataDir, "logs", "launcher-.log"), rollingInterval: RollingInterval.Day)
            .CreateLogger();

        var settingsPath = Path.Combine(AppContext.BaseDirectory, "launchersettings.json");
        // A missing file or one holding JSON null gives the defaults; malformed JSON throws and
        // ends the launcher.
        var config = File.Exists(settingsPath)
            ? JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(settingsPath)) ?? new LauncherConfig()
            : new LauncherConfig();

        var orchestrator = new ServiceOrchestrator(config);
        orchestrator.SetStatusCallback(Console.WriteLine);
        // Dialogs run on an STA thread with visual styles, which TaskDialog requires.
        orchestrator.SetDialogCallback(show =>
        {
            var result = DialogResult.None;
            var thread = new Thread(() =>
            {
                Application.EnableVisualStyles();
                result = show();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            return result;
        });

        var exitCode = await orchestrator.RunAsync();
        // Flushes the file log before the exit code is returned, so the last lines are not lost.
        await Log.CloseAndFlushAsync();
        return exitCode;
    }
}
