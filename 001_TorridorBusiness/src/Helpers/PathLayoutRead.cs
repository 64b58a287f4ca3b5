using System.Text.Json;

namespace Torridor.Business.Helpers;

/// <summary>
/// What a path placement CALCULATION carries: the projection-target id and the layer's cats, plus the
/// centerline and width of a legacy (v1) spec. One shape for the v2 and legacy readers, so the calculation
/// dispatch is a single read whichever generation the frame was written by.
/// </summary>
public sealed record PathSpecRead(
    int Version,
    string TargetLayerId,
    IReadOnlyDictionary<string, string> Cats,
    string? V1CenterlineWkt = null,
    double V1WidthMetres = 0);

/// <summary>
/// An `EditDerivation` path hint, read leniently by the UNDO path only. `Legacy` (BOTH keys absent) is a PRE-PATH placement
/// analysis mid-edit: undo leaves its live spec untouched rather than destroying a derivation with no geometry left to apply.
/// Never classified from DEFINITION presence — `PathProfile` on a pre-path layer is ordinary pinned.
/// </summary>
public sealed record PathHintRead(bool Legacy, string CenterlineWkt, double WidthM)
{
    /// <summary>
    /// Shared instance: the record is immutable, so every pre-path hint can return this same value.
    /// Its empty WKT and zero width carry no geometry; Legacy is the field to test.
    /// </summary>
    public static readonly PathHintRead LegacyHint = new(Legacy: true, CenterlineWkt: "", WidthM: 0);
}

/// <summary>
/// Tolerant readers for path sources (docs/path-placement.md "The placement spec gains a third generation"): v2, v1 (readers
/// reach it, exports refuse it), legacy treatment (readers only — no writer), and null (the continuous convention's untouched
/// source). Every shape is VALIDATED, never cast: absent, non-string or ill-typed fields yield null, never a thrown
/// `InvalidCastException` — a hostile `layer_spec` or a corrupted `resolved_spec`/undo-range payload must degrade gracefully,
/// not 500. `cats` are canonicalised (trim + drop empty values — the writer's contract) before ANY comparison or persistence.
/// Size caps: a live spec 16 KB, a stored spec 64 KB, a hint 64 KB (docs/path-placement.md "Bounds").
/// </summary>
public static class PathLayoutRead
{
    /// <summary>
    /// Caps are compared against string.Length, so they count UTF-16 characters, not bytes.
    /// </summary>
    public const int MaxSpecLength = 16 * 1024;
    public const int MaxStoredSpecLength = 64 * 1024;
    public const int MaxHintLength = 64 * 1024;

    /// <summary>
    /// A LIVE `features.layer_spec` (the v2/v1 generation tag is `version`; an absent tag reads as the legacy generation). Null for anything
    /// that is not a genuine path spec with a string target. <paramref name="maxLength"/> is 16 KB for the live column and 64 KB for a
    /// `resolved_spec` write.
    /// </summary>
    public static PathSpecRead? ReadSpec(string? json, int maxLength = MaxSpecLength)
    {
        // Oversized or blank input is refused before parsing, so the parser never sees it.
        if (string.IsNullOrWhiteSpace(json) || json.Length > maxLength)
            return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // The kind match is ordinal and case-sensitive, so "Path" reads as null.
            if (root.ValueKind != JsonValueKind.Object || !IsString(root, "kind", out var kind) || kind != "path")
                return null;
            if (!IsString(root, "targetLayerId", out var target))
                return null;
            // ReadCats fails only on non-object cats or a non-string value. Absent or JSON-null
            // cats read as an empty map.
            if (!ReadCats(root, out var cats))
                return null;

            // The presence of the version key decides the generation. Any value other than 2, an
            // explicit 1 included, returns null rather than falling through to the v1 branch. A v1
            // spec therefore has no version key. 2.0 also passes, since it reads as the double 2.
            if (root.TryGetProperty("version", out var versionElement))
            {
                if (versionElement.ValueKind != JsonValueKind.Number ||
                    !versionElement.TryGetDouble(out var version) || version != 2)
                    return null;
                // IsString returned true, so target is non-null here. A v2 read carries no
                // centerline or width.
                return new PathSpecRead(2, target!, cats);
            }

            if (!IsString(root, "centerlineWkt", out var wkt) || string.IsNullOrWhiteSpace(wkt))
                return null;
            // NaN and infinities are refused. Only finiteness is checked here.
            if (!root.TryGetProperty("width", out var widthElement) || widthElement.ValueKind != JsonValueKind.Number ||
                !widthElement.TryGetDouble(out var width) || !double.IsFinite(width))
                return null;
            // The unit must be exactly "m" or "ft". Anything else, including a missing unit,
            // rejects the spec.
            if (!IsString(root, "unit", out var unit) || unit != "m" && unit != "ft")
                return null;
            // Width is always stored in metres. Feet are divided by 3.28084, so 10 ft becomes
            // 3.048 m.
            return new PathSpecRead(1, target!, cats, wkt, unit == "m" ? width : width / 3.28084);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// A `features.edit_derivation` path hint, undo-only. Null for anything that is not a path hint; <see cref="PathHintRead.Legacy"/>
    /// for the pre-path shape (both keys absent — see that record), never a shape that merely fails validation.
    /// </summary>
    public static PathHintRead? ReadHint(string? json)
    {
        if (string.IsNullOrWhiteSpace(json) || json.Length > MaxHintLength)
            return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !IsString(root, "kind", out var kind) || kind != "path")
                return null;
            // The hint's width key is "widthM", not the spec's "width", and no unit is read. The
            // value is taken as is.
            var hasWkt = root.TryGetProperty("centerlineWkt", out var wktElement);
            var hasWidth = root.TryGetProperty("widthM", out var widthElement);
            // Only when BOTH keys are absent is the hint legacy. One key alone falls through to
            // the validation below and returns null.
            if (!hasWkt && !hasWidth)
                return PathHintRead.LegacyHint;
            // Unlike ReadSpec, an empty WKT string passes here.
            if (!hasWkt || !hasWidth || wktElement.ValueKind != JsonValueKind.String ||
                widthElement.ValueKind != JsonValueKind.Number || !widthElement.TryGetDouble(out var width) ||
                !double.IsFinite(width))
                return null;
            return new PathHintRead(false, wktElement.GetString() ?? "", width);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Canonicalised cats (trimmed, non-empty, ordinally sorted) — the writer's serialised shape, the form `PlacementInputsSignature`
    /// digests, and the basis of <see cref="SameCats"/>.
    /// </summary>
    public static SortedDictionary<string, string> CanonicalCats(IReadOnlyDictionary<string, string>? cats)
    {
        var result = new SortedDictionary<string, string>(StringComparer.Ordinal);
        // Null cats give an empty result.
        foreach (var (key, value) in cats ?? new Dictionary<string, string>())
        {
            // A null value counts as empty and is dropped. Keys are not trimmed, so " a" and "a"
            // stay distinct.
            var trimmed = value?.Trim() ?? "";
            if (key.Length > 0 && trimmed.Length > 0)
                result[key] = trimmed;
        }
        return result;
    }

    /// <summary>
    /// The one cats comparison: trimmed, blank entries dropped, maps equal. Used by the calc-gate (a path calc is stale only when
    /// this FAILS against the STORED frame spec — the frame is engine-readable independently of the live source).
    /// </summary>
    public static bool SameCats(IReadOnlyDictionary<string, string>? x, IReadOnlyDictionary<string, string>? y)
    {
        var left = CanonicalCats(x);
        var right = CanonicalCats(y);
        // Equal counts plus every left pair found in right means equal maps. For example, {"a":" x
        // "} and {"a":"x","b":""} compare the same.
        return left.Count == right.Count && left.All(pair => right.TryGetValue(pair.Key, out var value) && value == pair.Value);
    }

    /// <summary>
    /// The v2 spec document, serialised exactly as the inline writers produce it: <c>{kind,version,targetLayerId,cats}</c> in that
    /// order, non-indented, cats in canonical (ordinal-sorted, trimmed) form — stable signature input.
    /// </summary>
    public static string WriteSpec(Guid targetLayerId, IReadOnlyDictionary<string, string>? cats)
        => JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["kind"] = "path",
            ["version"] = 2,
            ["targetLayerId"] = targetLayerId.ToString(),
            ["cats"] = CanonicalCats(cats),
        }, WriteOptions);

    /// <summary>
    /// Commas + 1, 0 for empty (geometry helpers guard empty WKT before counting).
    /// </summary>
    public static int VertexCount(string? wkt)
    {
        // Empty input gives 0, but whitespace-only text still counts as 1.
        if (string.IsNullOrEmpty(wkt))
            return 0;
        var count = 0;
        foreach (var c in wkt)
        {
            if (c == ',')
                count++;
        }
        // "LINESTRING(0 0, 1 1, 2 2)" has 2 commas, so 3. Commas between parts count too:
        // MULTILINESTRING((0 0,1 1),(2 2,3 3)) gives 4.
        return count + 1;
    }

    private static bool IsString(JsonElement node, string name, out string? value)
    {
        value = null;
        // GetString on a String element does not return null. The assignment inside the test sets
        // value before it is checked.
        return node.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String && (value = element.GetString()) != null;
    }

    private static bool ReadCats(JsonElement spec, out IReadOnlyDictionary<string, string> cats)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // The out parameter is assigned before any return. On false the partly filled map is still
        // handed out, and callers discard it.
        cats = result;
        if (!spec.TryGetProperty("cats", out var element) || element.ValueKind == JsonValueKind.Null)
            return true;
        if (element.ValueKind != JsonValueKind.Object)
            return false;
        foreach (var pair in element.EnumerateObject())
        {
            // One non-string value, a number included, rejects the whole spec. Values are not
            // coerced.
            if (pair.Value.ValueKind != JsonValueKind.String)
                return false;
            // A repeated JSON name keeps its last value. Values are trimmed later, by
            // CanonicalCats.
            result[pair.Name] = pair.Value.GetString() ?? "";
        }
        return true;
    }

    /// <summary>
    /// Non-indented output keeps the serialised text, and so the signature input, free of
    /// whitespace.
    /// </summary>
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = false };
}
