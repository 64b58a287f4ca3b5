namespace Torridor.Launcher.Services;

public static class AppHelper
{
    /// <summary>
    /// Per-user folder of the launcher (%LOCALAPPDATA%\Torridor): the license cache, update
    /// preferences, migration status, logs and, by default, the database. It lies outside the
    /// install folder, which updates replace.
    /// </summary>
    public static string AppDataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Torridor");
}
