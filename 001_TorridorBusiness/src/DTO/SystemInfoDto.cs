namespace Torridor.Business.DTO;

/// <summary>
/// Application metadata served at GET api/system (no claims required; visible when logged out so
/// the UI can distinguish production from test sandboxes — mirrors "a system message, like logged
/// in or out"; reachable through the existing swagger document). <see cref="SwaggerEnabled"/>
/// mirrors the SWAGGER_ENABLED flag, because the spec is served UNUSABLE when the flag turns the
/// UI off and a flashing red banner on a working sandbox is worse than the bare differ it was
/// filed against. The spec endpoint itself now 404s, so the differ cannot fetch at all — this
/// flag is what dismisses the banner it left.
/// </summary>
public class SystemInfoDto
{
    public bool SwaggerEnabled { get; set; }
    /// <summary>
    /// Nullable, so a response may omit the imagery section and clients must handle that.
    /// </summary>
    public ImageryInfo? Imagery { get; set; }

    /// <summary>
    /// Section 8: whether server-side DEM conversion can run, and why not when it cannot — one
    /// source for the editor overlay (disable + say why) and the sandbox upload gate.
    /// </summary>
    public class ImageryInfo
    {
        public bool AutoConvertSupported { get; set; }
        public string? GdalVersion { get; set; }
        /// <summary>
        /// Read together with AutoConvertSupported. This type itself does not tie the two fields
        /// together.
        /// </summary>
        public string? UnavailabilityReason { get; set; }
    }
}
