using System;
using System.Buffers.Binary;
using System.IO;

namespace Torridor.Business.Services.Imagery;

/// <summary>
/// Outcome of checking whether a GeoTIFF carries a usable coordinate reference system.
/// </summary>
public enum GeoTiffCrsStatus
{
    /// <summary>The file has a geotransform and an EPSG-coded coordinate system.</summary>
    Ok,
    /// <summary>No georeferencing — no usable geotransform or no GeoKey directory.</summary>
    NotGeoreferenced,
    /// <summary>Georeferenced, but the coordinate system has no EPSG code Torridor can resolve.</summary>
    NoEpsgCode,
    /// <summary>The file isn't a readable TIFF/GeoTIFF structure at all.</summary>
    Unreadable,
}

/// <summary>
/// Immutable outcome. The non-Ok results are shared singletons, so compare Status rather than
/// relying on instance identity.
/// </summary>
public sealed class GeoTiffCrsResult
{
    // A raster carrying ground control points alone is a valid thing to upload but
    // isn't georeferenced yet as far as Torridor is concerned, so the message explains
    // how to georeference it rather than just reporting what's missing.
    private const string NotGeoreferencedMessage = "This GeoTIFF has no georeferencing Torridor can use: it needs both an embedded coordinate system and a geotransform (ground control points alone aren't enough). If it isn't georeferenced yet, georeference it first, for example with the QGIS Georeferencer. Then warp it to WGS 84 (EPSG:4326), Web Mercator (EPSG:3857) or a WGS 84 UTM zone, for example with gdalwarp.";
    private const string ReprojectAdvice = "Reproject it to WGS 84 (EPSG:4326), Web Mercator (EPSG:3857) or a WGS 84 UTM zone, for example with gdalwarp or QGIS.";

    public GeoTiffCrsStatus Status { get; }

    /// <summary>The embedded EPSG code, when <see cref="Status"/> is <see cref="GeoTiffCrsStatus.Ok"/>.</summary>
    public int? EpsgCode { get; }

    private GeoTiffCrsResult(GeoTiffCrsStatus status, int? epsgCode = null)
    {
        Status = status;
        EpsgCode = epsgCode;
    }

    /// <summary>
    /// Only Ok carries an EPSG code; the shared instances leave it null.
    /// </summary>
    public static GeoTiffCrsResult Ok(int epsgCode) => new(GeoTiffCrsStatus.Ok, epsgCode);

    public static readonly GeoTiffCrsResult NotGeoreferenced = new(GeoTiffCrsStatus.NotGeoreferenced);

    public static readonly GeoTiffCrsResult NoEpsgCode = new(GeoTiffCrsStatus.NoEpsgCode);

    public static readonly GeoTiffCrsResult Unreadable = new(GeoTiffCrsStatus.Unreadable);

    /// <summary>A user-facing message for this outcome, or <c>null</c> when <see cref="GeoTiffCrsStatus.Ok"/>.</summary>
    public string? Message => Status switch
    {
        GeoTiffCrsStatus.NotGeoreferenced => NotGeoreferencedMessage,
        GeoTiffCrsStatus.NoEpsgCode => "This GeoTIFF's coordinate system has no EPSG code, so Torridor can't place it. " + ReprojectAdvice,
        GeoTiffCrsStatus.Unreadable => "This file couldn't be read as a GeoTIFF. Check that it isn't damaged, then export it again as a GeoTIFF.",
        _ => null,
    };
}

/// <summary>
/// Reads a GeoTIFF's coordinate reference system straight out of its own bytes.
///
/// Deliberately a small, self-contained parser rather than GDAL/PROJ: the question it
/// has to answer — "does this raster carry an EPSG-coded CRS?" — is a fixed, narrow
/// question that doesn't need a warping library to answer.
///
/// The format details relied on here are GeoTIFF 1.0 (Design Spec, 1995): the three
/// georeferencing tags, GeoKeyDirectoryTag's own layout, and which GeoKeys name a CRS.
/// </summary>
public static class GeoTiffCrsInspector
{
    // GeoTIFF-specific tags. Only the georeferencing tags and GeoKeyDirectoryTag are
    // consumed; every other IFD entry is skipped unread, as CogValidator skips tags it doesn't need.
    private const ushort TagModelPixelScale = 33550; // Double[3]: scale x, y, z
    private const ushort TagModelTiepoint = 33922;   // Double[6*n]: i, j, k, x, y, z per tiepoint
    private const ushort TagModelTransformation = 34264; // Double[16]: 4x4 affine i,j,k -> x,y,z
    private const ushort TagGeoKeyDirectory = 34735;  // Short[]
    private const ushort TypeShort = 3; // TIFF SHORT — the type GeoKeyDirectoryTag (34735) is defined with.

    // GeoKey IDs. ProjectedCSTypeGeoKey (3072) holds the EPSG code of the CRS when the
    // CRS is projected; GeographicTypeGeoKey (2048) when it is geographic.
    // GTModelTypeGeoKey (1024) says which of the two. A TIFFTagLocation of 0 means the
    // key's value is stored inline in the directory itself.
    private const ushort KeyModelType = 1024;
    private const ushort KeyGeographicType = 2048;
    private const ushort KeyProjectedCsType = 3072;

    // GTModelType values that mean "projected coordinate system" / "geographic", per the 1995 GeoTIFF spec.
    private const ushort ModelTypeProjected = 1;
    private const ushort ModelTypeGeographic = 2;

    // The spec's value for "user-defined". A code of 32767 means the CRS is not a known EPSG one.
    private const ushort UserDefined = 32767;

    // Caps, like CogValidator's MaxIfds, against malformed files.
    private const long MaxIfdEntries = 65_535;
    private const int MaxGeoKeys = 256;

    /// <summary>
    /// Reads the stream's CRS state. Leaves <paramref name="stream"/> where it was.
    /// </summary>
    public static GeoTiffCrsResult Inspect(Stream stream)
    {
        // Seekability is not optional: the IFD entries can live anywhere in the file,
        // not in a linear run after the header, so a forward-only pass can't reach them.
        if (!stream.CanSeek)
            return GeoTiffCrsResult.Unreadable;

        long startPos = stream.Position;
        try
        {
            // Only parse and IO failures become Unreadable; other exception types still propagate.
            return InspectCore(stream);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or OverflowException or InvalidDataException)
        {
            // A truncated or hostile file can run off the end of the stream or produce a nonsense IFD.
            return GeoTiffCrsResult.Unreadable;
        }
        finally
        {
            // Runs on every path, including the early exits, so the caller's position is always
            // restored.
            stream.Seek(startPos, SeekOrigin.Begin);
        }
    }

    private static GeoTiffCrsResult InspectCore(Stream stream)
    {
        long streamLength = stream.Length;
        var header = new byte[16];

        // Shorter streams cannot hold the 8-byte header, and ReadExactly would otherwise throw.
        if (streamLength < 8)
            return GeoTiffCrsResult.Unreadable;

        // The first 8 bytes — byte-order marker, version/magic and the next fields — are
        // readable without knowing whether this is classic or BigTIFF. The version field
        // alone distinguishes them (42 vs 43), so one shared 8-byte read serves both.
        stream.Seek(0, SeekOrigin.Begin);
        stream.ReadExactly(header, 0, 8);

        bool littleEndian;
        if (header[0] == 0x49 && header[1] == 0x49)
            littleEndian = true;        // 'II'
        else if (header[0] == 0x4D && header[1] == 0x4D)
            littleEndian = false;       // 'MM'
        else
            return GeoTiffCrsResult.Unreadable;

        ushort version = ReadUInt16(header, 2, littleEndian);

        bool isBigTiff;
        ulong firstIfdOffset;
        if (version == 0x002A) // 42, classic
        {
            isBigTiff = false;
            firstIfdOffset = ReadUInt32(header, 4, littleEndian);
        }
        else if (version == 0x002B) // 43, BigTIFF
        {
            isBigTiff = true;
            // In BigTIFF, bytes 4-7 hold the offset byte size (8) and a reserved 0;
            // the first-IFD offset follows as 8 more bytes.
            if (ReadUInt16(header, 4, littleEndian) != 8 || ReadUInt16(header, 6, littleEndian) != 0 || streamLength < 16)
                return GeoTiffCrsResult.Unreadable;
            // Reuses the upper half of the 16-byte header buffer for the BigTIFF first-IFD offset.
            stream.ReadExactly(header, 8, 8);
            firstIfdOffset = ReadUInt64(header, 8, littleEndian);
        }
        else
        {
            return GeoTiffCrsResult.Unreadable;
        }

        // Per-format sizes for the IFD section.
        int countFieldWidth = isBigTiff ? 8 : 2;   // entry-count field: ULONG8 (BigTIFF) vs SHORT (classic)
        int entrySize = isBigTiff ? 20 : 12;       // TAG(2) TYPE(2) COUNT(4|8) VALUE-or-OFFSET(4|8)
        int valueFieldWidth = isBigTiff ? 8 : 4;   // value-or-offset field width
        // Inline value position: after tag(2) + type(2) + count(4) = 8 in classic TIFF, or
        // count(8) = 12 in BigTIFF.
        int valueOffsetWithinEntry = isBigTiff ? 12 : 8;

        // Only the first IFD is inspected; georeferencing tags in later IFDs are never seen.
        if (!IsInRange(firstIfdOffset, countFieldWidth, streamLength))
            return GeoTiffCrsResult.Unreadable;

        stream.Seek((long)firstIfdOffset, SeekOrigin.Begin);
        var countField = new byte[countFieldWidth];
        stream.ReadExactly(countField);
        ulong entryCount = isBigTiff ? ReadUInt64(countField, 0, littleEndian) : ReadUInt16(countField, 0, littleEndian);

        // Also keeps entryCount * entrySize well inside long range for the check below.
        if (entryCount > MaxIfdEntries)
            return GeoTiffCrsResult.Unreadable;

        // The entries follow the count field, entrySize bytes each.
        if (!IsInRange(firstIfdOffset + (ulong)countFieldWidth, (long)entryCount * entrySize, streamLength))
            return GeoTiffCrsResult.Unreadable;

        bool hasModelPixelScale = false, hasModelTiepoint = false, hasModelTransformation = false;
        byte[]? geoKeyEntry = null;
        var entryBuf = new byte[entrySize];

        for (ulong entry = 0; entry < entryCount; entry++)
        {
            stream.ReadExactly(entryBuf, 0, entrySize);
            ushort tag = ReadUInt16(entryBuf, 0, littleEndian);

            switch (tag)
            {
                case TagModelPixelScale:
                    hasModelPixelScale = true;
                    break;
                case TagModelTiepoint:
                    hasModelTiepoint = true;
                    break;
                case TagModelTransformation:
                    hasModelTransformation = true;
                    break;
                case TagGeoKeyDirectory:
                    // Keep the entry; its type, count and value-or-offset are read below.
                    geoKeyEntry = (byte[])entryBuf.Clone();
                    break;
            }
        }

        // Example: a file with only a tiepoint and no pixel scale counts as not georeferenced.
        bool hasGeoreferencing = hasModelTransformation || (hasModelPixelScale && hasModelTiepoint);

        // Without a GeoKey directory or a complete geotransform (a transformation, or
        // pixel scale plus tiepoint) the file isn't georeferenced.
        if (geoKeyEntry is null || !hasGeoreferencing)
            return GeoTiffCrsResult.NotGeoreferenced;

        // GeoKeyDirectoryTag must be SHORT; anything else is a malformed file, not a missing concept.
        if (ReadUInt16(geoKeyEntry, 2, littleEndian) != TypeShort)
            return GeoTiffCrsResult.Unreadable;

        // For this tag the count is a number of SHORTs, not bytes.
        ulong geoKeyCountRaw = isBigTiff
            ? ReadUInt64(geoKeyEntry, 4, littleEndian)
            : ReadUInt32(geoKeyEntry, 4, littleEndian);

        // Header is 4 SHORTs (KeyDirectoryVersion, KeyRevision, MinorRevision, NumberOfKeys),
        // then 4 SHORTs per key. A count below the header size is malformed.
        if (geoKeyCountRaw < 4)
            return GeoTiffCrsResult.Unreadable;

        // Capped so a forged huge count can't force a huge allocation; only the header
        // and at most MaxGeoKeys keys are ever read.
        var geoKeyBytes = new byte[(int)Math.Min(geoKeyCountRaw, (ulong)(4 + MaxGeoKeys * 4)) * 2];

        // The directory is read from the entry's value-or-offset field when it fits there,
        // otherwise from wherever that field points.
        if (geoKeyBytes.Length <= valueFieldWidth)
        {
            Array.Copy(geoKeyEntry, valueOffsetWithinEntry, geoKeyBytes, 0, geoKeyBytes.Length);
        }
        else
        {
            var keyDirectoryOffset = isBigTiff
                ? ReadUInt64(geoKeyEntry, valueOffsetWithinEntry, littleEndian)
                : ReadUInt32(geoKeyEntry, valueOffsetWithinEntry, littleEndian);

            if (!IsInRange(keyDirectoryOffset, geoKeyBytes.Length, streamLength))
                return GeoTiffCrsResult.Unreadable;

            stream.Seek((long)keyDirectoryOffset, SeekOrigin.Begin);
            stream.ReadExactly(geoKeyBytes);
        }

        // NumberOfKeys is the fourth SHORT of the header, at byte 6.
        int totalKeys = ReadUInt16(geoKeyBytes, 6, littleEndian);
        // The key count must fit both the cap and the declared tag count; this also guarantees
        // that every key index below falls inside geoKeyBytes.
        if (totalKeys > MaxGeoKeys || (ulong)(4 + 4 * totalKeys) > geoKeyCountRaw)
            return GeoTiffCrsResult.Unreadable;

        ushort? modelType = null, geographicType = null, projectedCsType = null;

        for (int i = 0; i < totalKeys; i++)
        {
            int off = (4 + i * 4) * 2; // skip the 4-SHORT header, 4 SHORTs per key, 2 bytes per SHORT
            ushort keyId = ReadUInt16(geoKeyBytes, off, littleEndian);
            ushort tiffTagLocation = ReadUInt16(geoKeyBytes, off + 2, littleEndian);
            ushort count = ReadUInt16(geoKeyBytes, off + 4, littleEndian);
            ushort valueOrIndex = ReadUInt16(geoKeyBytes, off + 6, littleEndian);

            // Only keys whose value is stored inline (count 1 in the directory itself) can
            // name a CRS here — a value living in another TIFF tag is not a code we read.
            if (tiffTagLocation != 0 || count != 1)
                continue;

            switch (keyId)
            {
                case KeyModelType:
                    modelType = valueOrIndex;
                    break;
                case KeyGeographicType:
                    geographicType = valueOrIndex;
                    break;
                case KeyProjectedCsType:
                    projectedCsType = valueOrIndex;
                    break;
            }
        }

        // When GTModelType says the CRS is projected the code lives under
        // ProjectedCSTypeGeoKey; when it says geographic, under GeographicTypeGeoKey. Any
        // other model type names no usable code. When GTModelType is unset, prefer the
        // projected code and fall back to the geographic one.
        var epsgCode = modelType switch
        {
            ModelTypeProjected => projectedCsType,
            ModelTypeGeographic => geographicType,
            null => projectedCsType ?? geographicType,
            _ => null,
        };

        // Missing code, 0 or user-defined (32767) — none of these name a code we can resolve.
        if (epsgCode is null or 0 or UserDefined)
            return GeoTiffCrsResult.NoEpsgCode;

        return GeoTiffCrsResult.Ok(epsgCode.Value);
    }

    // All offsets here are unsigned 32- or 64-bit TIFF values (UInt64 covers both), so the
    // check compares the size against the remaining length instead of summing
    // offset + size, which a hostile file could make overflow.
    private static bool IsInRange(ulong offset, long size, long length) =>
        size >= 0 && offset >= 8 && offset <= (ulong)length && (ulong)size <= (ulong)length - offset;

    private static ushort ReadUInt16(byte[] bytes, int offset, bool le)
        => le ? BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(offset, 2))
              : BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(offset, 2));

    private static uint ReadUInt32(byte[] bytes, int offset, bool le)
        => le ? BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(offset, 4))
              : BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(offset, 4));

    private static ulong ReadUInt64(byte[] bytes, int offset, bool le)
        => le ? BinaryPrimitives.ReadUInt64LittleEndian(bytes.AsSpan(offset, 8))
              : BinaryPrimitives.ReadUInt64BigEndian(bytes.AsSpan(offset, 8));
}
