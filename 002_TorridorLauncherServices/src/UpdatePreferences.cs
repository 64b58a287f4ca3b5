using System.Text.Json;
using Serilog;

namespace Torridor.Launcher.Services;

/// <summary>
/// User preferences for update notifications, persisted as update-preferences.json in the app data directory.
/// Currently tracks a specific Pufferfish version the user has chosen to skip.
/// </summary>
public class UpdatePreferences
{
    private const string FileName = "update-preferences.json";

    /// <summary>
    /// Pufferfish version the user has chosen to skip. Empty/null = nothing skipped.
    /// </summary>
    public string? SkippedVersion { get; set; }

    /// <summary>
    /// Resolved on each access from AppHelper.AppDataDir.
    /// </summary>
    private static string FilePath => Path.Combine(AppHelper.AppDataDir, FileName);

    /// <summary>
    /// Never throws: a missing, unreadable or malformed file, or a JSON null, all yield defaults
    /// with nothing skipped.
    /// </summary>
    public static UpdatePreferences Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var json = File.ReadAllText(FilePath);
                return JsonSerializer.Deserialize<UpdatePreferences>(json) ?? new UpdatePreferences();
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to read update preferences; using defaults");
        }

        return new UpdatePreferences();
    }

    public void Save()
    {
        try
        {
            // Creates the directory first so a first-run save does not fail; write errors are
            // logged and swallowed.
            Directory.CreateDirectory(AppHelper.AppDataDir);
            var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(FilePath, json);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to write update preferences");
        }
    }

    /// <summary>
    /// Rereads the file on every call; comparison ignores case, so "V1.2" matches "v1.2". An empty
    /// stored value never matches.
    /// </summary>
    public static bool IsVersionSkipped(string version)
    {
        var prefs = Load();
        return !string.IsNullOrEmpty(prefs.SkippedVersion)
               && string.Equals(prefs.SkippedVersion, version, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only one skipped version is kept, so skipping a new one replaces the previous choice.
    /// </summary>
    public static void SkipVersion(string version)
    {
        var prefs = Load();
        prefs.SkippedVersion = version;
        prefs.Save();
    }
}
