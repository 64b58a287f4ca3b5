using System;

namespace Torridor.Business.DomainEntities.Reference;

/// <summary>
/// General facts and small pure helpers about <see cref="BaseMapType"/> that several
/// layers need but that aren't properties of any one call site.
/// </summary>
public static class BaseMapTypes
{
    /// <summary>
    /// Bootstrap-seeded map types that are not real, usable map sources: the custom types.
    /// These can be shown in admin listings but never count as "the" default.
    /// </summary>
    public static bool IsCustom(BaseMapType type) => type is
        BaseMapType.customWms or
        BaseMapType.customArcgisRest or
        BaseMapType.customGeotiff or
        BaseMapType.customXyz;

    /// <summary>True for map types whose BaseMapUrl is a hosted imagery UUID rather than a URL or file path.</summary>
    public static bool IsHosted(BaseMapType type) => type == BaseMapType.hosted;

    /// <summary>
    /// True when a map type may be promoted to (or remain) the single default map: not one
    /// of the custom types or the hosted facility, whose BaseMapUrl isn't a usable URL.
    /// </summary>
    public static bool IsUsableAsDefault(BaseMapType type) => !IsCustom(type) && !IsHosted(type);

    /// <summary>
    /// True when a project's BaseMapId refers to the hosted-imagery facility.
    /// </summary>
    public static bool IsHostedReference(int? basemapId) => basemapId == (int)BaseMapType.hosted;

    /// <summary>
    /// Tries to interpret a project's BaseMapUrl as an Imageryservice GetMap UUID.
    /// Empty/whitespace returns false (no hosted basemap configured).
    /// </summary>
    public static bool TryParseHostedImageryId(string? baseMapUrl, out Guid imageryId)
    {
        // Set before the check so the out value is Guid.Empty whenever false is returned,
        // including for null or blank input.
        imageryId = Guid.Empty;
        return !string.IsNullOrWhiteSpace(baseMapUrl) && Guid.TryParse(baseMapUrl, out imageryId);
    }
}
