/*
 * Probes GDAL once, during construction, by running --version and then --formats through the
 * process factory and blocking on each result. Each failing step sets IsAvailable false, records a
 * reason, logs a warning and returns early, so later probes do not run. Only a version of at least
 * 3.1 with both the GTiff and COG drivers reported reaches IsAvailable true. The three properties
 * are get-only, so the outcome is fixed for the object's lifetime.
 */
using System;
using System.Text.RegularExpressions;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Torridor.Business.Services.Imagery;

/// <summary>
/// Probes the configured GDAL binary once at startup and exposes the result.
/// </summary>
public class GdalCapability : IGdalCapability
{
    /// <summary>
    /// Compared against the parsed version. new Version(3, 1) leaves Build unset, so a parsed 3.1.0
    /// is not below it and passes, while 3.0.4 is below it and fails.
    /// </summary>
    public static readonly Version MinVersion = new(3, 1);

    public bool IsAvailable { get; }
    public string? Version { get; }
    public string? UnavailabilityReason { get; }

    public GdalCapability(
        IOptions<ImageryOptions> opts,
        IGdalProcessFactory factory,
        ILogger<GdalCapability> logger)
    {
        // When GDAL is disabled, no process runs and Version stays null.
        if (!opts.Value.GdalEnabled)
        {
            IsAvailable = false;
            UnavailabilityReason = "GDAL disabled by configuration (Imagery:GdalEnabled = false).";
            logger.LogInformation(
                "GDAL capability skipped: {Reason} Server will run in strict-mode imagery validation.",
                UnavailabilityReason);
            return;
        }

        // Used only in reason and log messages; the default name applies when no path is
        // configured.
        var gdalPath = opts.Value.GdalPath ?? "gdal_translate";
        try
        {
            // Blocks the constructor for up to five seconds, and any exception thrown here is
            // handled by the catch below.
            var result = factory.RunAsync(new[] { "--version" }, TimeSpan.FromSeconds(5))
                .GetAwaiter().GetResult();

            if (result.ExitCode != 0)
            {
                IsAvailable = false;
                UnavailabilityReason =
                    $"'{gdalPath} --version' exited with code {result.ExitCode}: {result.StdErrTail.Trim()}";
                logger.LogWarning("GDAL capability disabled: {Reason}", UnavailabilityReason);
                return;
            }

            // Takes the first "GDAL x.y[.z]" in stdout, ignoring case. For example, "GDAL 3.4.1,
            // released ..." yields 3, 4 and 1.
            var match = Regex.Match(result.StdOut, @"GDAL\s+(\d+)\.(\d+)(?:\.(\d+))?", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                IsAvailable = false;
                UnavailabilityReason = $"Could not parse GDAL version from output: {result.StdOut.Trim()}";
                logger.LogWarning("GDAL capability disabled: {Reason}", UnavailabilityReason);
                return;
            }

            var major = int.Parse(match.Groups[1].Value);
            var minor = int.Parse(match.Groups[2].Value);
            // A missing patch becomes 0, so "GDAL 3.2" parses as 3.2.0.
            var patch = match.Groups[3].Success ? int.Parse(match.Groups[3].Value) : 0;
            var parsed = new Version(major, minor, patch);

            // From here on Version is recorded even on failure, so callers can see which too-old
            // or incomplete install was found.
            if (parsed < MinVersion)
            {
                IsAvailable = false;
                Version = parsed.ToString();
                UnavailabilityReason = $"GDAL {parsed} is below the minimum supported version {MinVersion}.";
                logger.LogWarning("GDAL capability disabled: {Reason}", UnavailabilityReason);
                return;
            }

            // `--formats` lists every GDAL driver. GTiff is the baseline GeoTIFF
            // driver; COG only exists in GDAL 3.1+. Checking the driver list keeps the
            // startup probe fast and needs no tempfile or real GeoTIFF.
            var formatsResult = factory.RunAsync(new[] { "--formats" }, TimeSpan.FromSeconds(10))
                .GetAwaiter().GetResult();

            if (formatsResult.ExitCode != 0)
            {
                IsAvailable = false;
                Version = parsed.ToString();
                UnavailabilityReason =
                    $"'{gdalPath} --formats' exited with code {formatsResult.ExitCode}: {formatsResult.StdErrTail.Trim()}";
                logger.LogWarning("GDAL capability disabled: {Reason}", UnavailabilityReason);
                return;
            }

            // Both drivers must appear; if either is missing, GDAL is disabled even though the
            // version check passed.
            if (!HasDriver(formatsResult.StdOut, "GTiff") || !HasDriver(formatsResult.StdOut, "COG"))
            {
                IsAvailable = false;
                Version = parsed.ToString();
                UnavailabilityReason =
                    "GDAL is present but required drivers (GTiff, COG) were not reported. Likely a missing or misconfigured GDAL_DATA / PROJ_LIB.";
                logger.LogWarning("GDAL capability disabled: {Reason}", UnavailabilityReason);
                return;
            }

            IsAvailable = true;
            Version = parsed.ToString();
            logger.LogInformation(
                "GDAL capability enabled at '{Path}' (version {Version}). Imagery uploads will auto-convert to COG.",
                gdalPath,
                parsed);
        }
        catch (Exception ex)
        {
            // Any exception ends up here, including an int.Parse overflow on an oversized version
            // number; this branch does not assign Version.
            IsAvailable = false;
            UnavailabilityReason = $"Failed to invoke '{gdalPath}': {ex.Message}";
            logger.LogWarning(ex, "GDAL capability disabled: {Reason}", UnavailabilityReason);
        }
    }

    /// <summary>
    /// Looks for a driver line in <c>--formats</c> output.
    /// The format is "  GTiff -raster- ..." (indent, driver name, dash-separated flags).
    /// </summary>
    private static bool HasDriver(string formatsOutput, string driverName)
    {
        // Match a driver line such as "  GTiff -raster-", anchored at line start with
        // optional whitespace; the driver name is matched case-insensitively.
        var pattern = @"^\s*" + Regex.Escape(driverName) + @"\s+-raster-";
        // Multiline makes ^ match at each line start, so "  GTiff -raster- (rw+vs)" matches GTiff.
        // "GTiffX -raster-" does not, because whitespace must follow the name.
        return Regex.IsMatch(formatsOutput, pattern, RegexOptions.Multiline | RegexOptions.IgnoreCase);
    }
}
