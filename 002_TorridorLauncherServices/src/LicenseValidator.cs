using System.Text.Json.Nodes;
using Torridor.Business.Services.Licensing;

namespace Torridor.Launcher.Services;

/// <summary>
/// What one license blob says, as checked by <see cref="LicenseValidator"/>. IsValid is true only
/// for a license signed by the trusted key and not expired.
/// </summary>
public sealed record LicenseInfo(
    bool IsValid,
    DateTime? ExpiresAtUtc,
    string? LicenseeName,
    bool IsTrial,
    string NormalizedXml);

/// <summary>
/// Checks license blobs against the public key the bundled API trusts, through the business
/// layer's LicenseCreationService, so the launcher never seeds a license the API would refuse.
/// </summary>
public sealed class LicenseValidator
{
    private static readonly LicenseCreationService Licenses = new();
    private readonly string _publicKey;

    private LicenseValidator(string publicKey) => _publicKey = publicKey;

    /// <summary>
    /// Reads the key as the API does: Licensing:PublicKey in &lt;base&gt;/Torridor.Api/appsettings.json,
    /// else TORRIDOR_LICENSE_PUBLIC_KEY. Null when neither holds a key.
    /// </summary>
    public static LicenseValidator? TryCreate(string basePath)
    {
        var settings = Path.Combine(basePath, "Torridor.Api", "appsettings.json");
        var key = File.Exists(settings)
            ? JsonNode.Parse(File.ReadAllText(settings))?["Licensing"]?["PublicKey"]?.GetValue<string>()
            : null;
        key ??= Environment.GetEnvironmentVariable("TORRIDOR_LICENSE_PUBLIC_KEY");
        return string.IsNullOrWhiteSpace(key) ? null : new LicenseValidator(key);
    }

    /// <summary>
    /// Throws when the blob is neither XML nor Base64; a blob that does not parse as a license
    /// comes back invalid.
    /// </summary>
    public LicenseInfo Validate(string blob)
    {
        var xml = NormalizeLicenseXml(blob);
        var result = Licenses.ValidateLicense(xml, _publicKey);
        return new LicenseInfo(result.IsValid, result.ExpiresAtUtc, result.LicenseeName, result.IsTrial, xml);
    }

    /// <summary>Raw XML is trimmed; anything else is decoded as Base64 (throws when it is not).</summary>
    public static string NormalizeLicenseXml(string blob) => Licenses.NormalizeLicenseXml(blob);
}
