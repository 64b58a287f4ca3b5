namespace Torridor.Api.Services;

using Microsoft.Extensions.Configuration;

/// <summary>
/// Runtime configuration for Swagger, bound from the "EnableSwagger" key.
/// Defaults to disabled — a missing or invalid value never exposes the API docs.
/// </summary>
public class SwaggerSettings
{
    /// <summary>Configuration key holding the operator's switch.</summary>
    public const string ConfigKey = "EnableSwagger";

    /// <summary>Whether Swagger UI should be served. False unless explicitly enabled.</summary>
    public bool Enabled { get; init; }

    /// <summary>
    /// The raw value from configuration when it could not be parsed as a boolean,
    /// so startup can warn the operator. Null when the value was absent or valid.
    /// </summary>
    public string? InvalidValue { get; init; }

    /// <summary>
    /// Reads the operator's configuration and resolves it to settings.
    /// Any value that is not an explicit boolean of "true" disables Swagger.
    /// </summary>
    public static SwaggerSettings FromConfiguration(IConfiguration config)
    {
        // A missing key gives null, which is treated the same as blank.
        var raw = config[ConfigKey];

        if (string.IsNullOrWhiteSpace(raw))
        {
            // Not configured at all — stay silent and keep the safe default (disabled).
            return new SwaggerSettings { Enabled = false };
        }

        // bool.TryParse ignores case and surrounding whitespace, so "True" and " false " are
        // valid, while "1", "yes" and "on" are not.
        if (bool.TryParse(raw, out var enabled))
        {
            // An explicit "false" is valid, so InvalidValue stays null and startup gives no
            // warning.
            return new SwaggerSettings { Enabled = enabled };
        }

        // Present but not a valid boolean — refuse to guess; report it so the operator notices.
        return new SwaggerSettings { Enabled = false, InvalidValue = raw };
    }
}
