using System;
using System.Buffers.Binary;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Torridor.Business.Services.Imagery;

/// <summary>
/// Checks for cloud-optimized GeoTIFF layout by walking the IFD chain: every IFD must be tiled,
/// widths must not grow, and there must be at least two IFDs.
/// </summary>
public class CogValidator : ICogValidator
{
    // Tag IDs we consume during TIFF / BigTIFF IFD traversal.
    private const ushort TagImageWidth    = 256;
    private const ushort TagImageLength   = 257;
    private const ushort TagTileWidth     = 322;
    private const ushort TagTileLength    = 323;
    private const ushort TagStripOffsets  = 273;

    // Cap IFD count as a defence against malformed files spinning forever.
    private const int MaxIfds = 64;

    public async Task<CogValidationResult> ValidateAsync(Stream stream, CancellationToken ct = default)
    {
        // The walk seeks to arbitrary offsets, so a forward-only stream cannot be checked.
        if (!stream.CanSeek)
            return CogValidationResult.Invalid("Stream is not seekable.");

        long startPos = stream.Position;
        try
        {
            stream.Seek(0, SeekOrigin.Begin);
            // Parsing is synchronous, so it runs on the thread pool; the token only cancels before
            // the work starts.
            return await Task.Run(() => Validate(stream), ct);
        }
        finally
        {
            // Always leave the stream where the caller expects it.
            stream.Seek(startPos, SeekOrigin.Begin);
        }
    }

    private static CogValidationResult Validate(Stream stream)
    {
        // Header is 8 bytes (classic) or 16 bytes (BigTIFF)
        byte[] header = new byte[8];
        if (stream.Read(header, 0, 8) < 8)
            return CogValidationResult.Invalid("File is too short to be a TIFF.");

        bool littleEndian;
        if (header[0] == 0x49 && header[1] == 0x49) littleEndian = true;        // 'II'
        else if (header[0] == 0x4D && header[1] == 0x4D) littleEndian = false;  // 'MM'
        else return CogValidationResult.Invalid("Not a TIFF: invalid byte-order marker.");

        ushort version = ReadUInt16(header, 2, littleEndian);
        bool isBigTiff;
        if (version == 0x002A) isBigTiff = false;       // 42
        else if (version == 0x002B) isBigTiff = true;   // 43 (BigTIFF)
        else return CogValidationResult.Invalid($"Not a TIFF: unexpected version {version}.");

        long firstIfdOffset;
        int ifdEntrySize;       // 12 for classic, 20 for BigTIFF
        int countWidth;         // 2 bytes for classic, 8 for BigTIFF
        int nextOffsetWidth;    // 4 for classic, 8 for BigTIFF

        if (isBigTiff)
        {
            // bytes 4-5: offset-bytesize (must be 8); bytes 6-7: reserved (must be 0)
            ushort offsetByteSize = ReadUInt16(header, 4, littleEndian);
            ushort reserved = ReadUInt16(header, 6, littleEndian);
            if (offsetByteSize != 8 || reserved != 0)
                return CogValidationResult.Invalid("BigTIFF header is malformed.");
            byte[] firstOffsetBuf = new byte[8];
            if (stream.Read(firstOffsetBuf, 0, 8) < 8)
                return CogValidationResult.Invalid("BigTIFF header truncated.");
            firstIfdOffset = ReadInt64(firstOffsetBuf, 0, littleEndian);
            ifdEntrySize = 20;
            countWidth = 8;
            nextOffsetWidth = 8;
        }
        else
        {
            firstIfdOffset = ReadUInt32(header, 4, littleEndian);
            ifdEntrySize = 12;
            countWidth = 2;
            nextOffsetWidth = 4;
        }

        // Offsets below 8 would point back into the header.
        if (firstIfdOffset < 8 || firstIfdOffset >= stream.Length)
            return CogValidationResult.Invalid("First IFD offset is out of range.");

        int ifdIndex = 0;
        // Despite its name, this holds the last seen image width; the starting value of
        // long.MaxValue lets the first IFD pass.
        long prevOverviewArea = long.MaxValue;  // largest IFD wins as the "base"; each subsequent IFD must be smaller
        long currentIfdOffset = firstIfdOffset;
        byte[] entryBuf = new byte[ifdEntrySize];
        byte[] countBuf = new byte[countWidth];
        byte[] nextBuf = new byte[nextOffsetWidth];

        while (currentIfdOffset != 0)
        {
            // Also stops an IFD chain that loops back on itself.
            if (ifdIndex >= MaxIfds)
                return CogValidationResult.Invalid($"More than {MaxIfds} IFDs — refusing to walk further.");

            stream.Seek(currentIfdOffset, SeekOrigin.Begin);
            if (stream.Read(countBuf, 0, countBuf.Length) < countBuf.Length)
                return CogValidationResult.Invalid($"IFD #{ifdIndex} is truncated.");

            long entryCount = isBigTiff
                ? ReadInt64(countBuf, 0, littleEndian)
                : ReadUInt16(countBuf, 0, littleEndian);

            if (entryCount < 0 || entryCount > 65535)
                return CogValidationResult.Invalid($"IFD #{ifdIndex} reports an unreasonable entry count ({entryCount}).");

            bool hasTileWidth = false;
            bool hasTileLength = false;
            bool hasStripOffsets = false;
            long imageWidth = -1;

            for (long e = 0; e < entryCount; e++)
            {
                if (stream.Read(entryBuf, 0, ifdEntrySize) < ifdEntrySize)
                    return CogValidationResult.Invalid($"IFD #{ifdIndex} entry {e} is truncated.");

                ushort tag = ReadUInt16(entryBuf, 0, littleEndian);
                // type and count fields exist in the entry but we don't validate
                // their sizes here — for the tags we check, the values are scalars.
                ushort type = ReadUInt16(entryBuf, 2, littleEndian);
                // Inline value lives at offset 8 (classic) or 12 (BigTIFF).
                int inlineOffset = isBigTiff ? 12 : 8;

                // only checking the tags we need for the COG check. Everything else is skipped.
                switch (tag)
                {
                    case TagTileWidth: hasTileWidth = true; break;
                    case TagTileLength: hasTileLength = true; break;
                    case TagStripOffsets: hasStripOffsets = true; break;
                    case TagImageWidth:
                        // Only ImageWidth is read for its value; the other tags count as present
                        // whatever their value.
                        imageWidth = ReadInlineScalarAsLong(type, entryBuf, inlineOffset, littleEndian);
                        break;
                }
            }

            if (hasStripOffsets)
                return CogValidationResult.Invalid($"IFD #{ifdIndex} is strip-based — COGs must be tiled.");
            if (!hasTileWidth || !hasTileLength)
                return CogValidationResult.Invalid($"IFD #{ifdIndex} is missing tile tags — not a tiled GeoTIFF.");

            // width should shrink from the previous IFD if it's an overview
            if (imageWidth > 0 && imageWidth > prevOverviewArea)
                return CogValidationResult.Invalid("IFDs are not in size-decreasing order — overviews must follow the full-resolution image.");
            if (imageWidth > 0)
                prevOverviewArea = imageWidth;

            // After reading all the entries, the stream sits exactly on the next-IFD pointer.
            if (stream.Read(nextBuf, 0, nextBuf.Length) < nextBuf.Length)
                return CogValidationResult.Invalid($"IFD #{ifdIndex} next-pointer is truncated.");

            currentIfdOffset = isBigTiff
                ? ReadInt64(nextBuf, 0, littleEndian)
                : ReadUInt32(nextBuf, 0, littleEndian);

            ifdIndex++;
        }

        // One IFD means there are no overviews.
        if (ifdIndex < 2)
            return CogValidationResult.Invalid("No overview IFDs — COGs require at least one downsampled overview.");

        return CogValidationResult.Valid();
    }

    /// <summary>
    /// Some TIFF tags can store a value inline as a small scalar (SHORT or LONG).
    /// We only call this for ImageWidth, which is the only inline-friendly value
    /// we care about. If the type isn't a simple integer, return -1 (treat as unknown).
    /// </summary>
    private static long ReadInlineScalarAsLong(ushort type, byte[] entry, int offset, bool littleEndian)
    {
        // Only integer types are decoded; anything else returns -1, which callers treat as
        // unknown.
        return type switch
        {
            1  => entry[offset],                                 // BYTE
            3  => ReadUInt16(entry, offset, littleEndian),       // SHORT
            4  => ReadUInt32(entry, offset, littleEndian),       // LONG
            16 => ReadInt64(entry, offset, littleEndian),        // LONG8 (BigTIFF)
            _  => -1
        };
    }

    private static ushort ReadUInt16(byte[] bytes, int offset, bool le)
        => le ? BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(offset, 2))
              : BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(offset, 2));

    private static long ReadUInt32(byte[] bytes, int offset, bool le)
        => le ? BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(offset, 4))
              : BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(offset, 4));

    private static long ReadInt64(byte[] bytes, int offset, bool le)
        => le ? BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(offset, 8))
              : BinaryPrimitives.ReadInt64BigEndian(bytes.AsSpan(offset, 8));
}
