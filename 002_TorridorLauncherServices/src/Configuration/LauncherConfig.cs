namespace Torridor.Launcher.Configuration;

public class LauncherConfig
{
    /// <summary>
    /// URL for accessing the application (default: http://localhost:5000).
    /// </summary>
    public string AppUrl { get; set; } = "http://localhost:5000";

    /// <summary>
    /// Not read by WaitForReadyAsync, which uses its own fixed attempt count.
    /// </summary>
    public int StartupTimeoutSeconds { get; set; } = 60;

    /// <summary>
    /// Port for Pufferfish HTTP server (default: 26667).
    /// </summary>
    public string PufferfishPort { get; set; } = "26667";

    /// <summary>
    /// Optional direct URL for update checks. Empty by default.
    /// </summary>
    public string UpdateUrl { get; set; } = "";

    /// <summary>
    /// Whether to check for Launcher updates on startup (default: true)
    /// </summary>
    public bool CheckForUpdatesOnStartup { get; set; } = true;

    /// <summary>
    /// GitHub repo (owner/repo) hosting Pufferfish releases.
    /// </summary>
    public string PufferfishGitHubRepo { get; set; } = "example-org/Pufferfish";

    /// <summary>
    /// Port for embedded PostgreSQL database (default: 5433)
    /// </summary>
    public string PostgresPort { get; set; } = "5433";

    /// <summary>
    /// Data directory for PostgreSQL. Empty by default.
    /// </summary>
    public string PostgresDataDir { get; set; } = "";

    /// <summary>
    /// Support/help email shown on activation and license screens (default: support@vendor.example).
    /// </summary>
    public string SupportEmail { get; set; } = "support@vendor.example";
}
