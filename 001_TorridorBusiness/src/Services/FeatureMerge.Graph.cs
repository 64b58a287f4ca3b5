using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Torridor.Business.DTO;
using Torridor.Business.DTO.Features;
using Torridor.Business.Exceptions;
using Torridor.Common.Extensions;

namespace Torridor.Business.Services;

internal sealed partial class FeatureMerge
{
    private enum Side
    {
        Mine,
        Theirs,
    }

    /// <summary>Fingerprint of a unit's theirs side: stale resolutions must repeat ("we observed this value").</summary>
    private static string Fingerprint(string key, string? canonical = null) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key + "\n" + (canonical ?? "\0absent")))).ToLowerInvariant();

    /// <summary>
    /// One unit's conflict: an explicit resolution answering this fingerprint
    /// decides, else a conflict is recorded and null is returned.
    /// </summary>
    private Side? Resolve(Guid featureId, string key, string label, string fingerprint,
        Side? forced = null, bool deleted = false, string? featureName = null)
    {
        Side? Record()
        {
            if (!Conflicts.TryGetValue(featureId, out var conflict))
            {
                // The feature name passed in (used for deletions) takes precedence over the
                // lookup.
                conflict = new FeatureConflict { FeatureId = featureId, FeatureName = featureName ?? (names.TryGetValue(featureId, out var n) ? n : "") };
                Conflicts[featureId] = conflict;
            }
            conflict.Deleted |= deleted;
            // A key is recorded once per feature.
            if (recordedKeys.Add((featureId, key)))
                conflict.Items.Add(new FeatureConflictItem
                {
                    Key = key,
                    Label = label,
                    Theirs = fingerprint,
                    Forced = forced is null ? null : forced == Side.Mine ? TakeMine : TakeTheirs,
                });
            // Null tells the caller to keep the stored value while the conflict is open.
            return null; // conflict recorded; stored value holds for this pass
        }
        ConflictResolution? resolution;
        if (key.StartsWith("relation:", StringComparison.Ordinal))
            relationResolutions.TryGetValue(key, out resolution);
        else
            resolutionsByUnit.TryGetValue((featureId, key), out resolution);
        // An answer counts only if it saw the same theirs value; once theirs changes again, the
        // stale answer records a new conflict.
        if (resolution is not null && string.Equals(resolution.Theirs, fingerprint, StringComparison.Ordinal))
            return deleted
                ? resolution.Take == TakeTheirs ? Side.Theirs : Record()
                : forced ?? (resolution.Take == TakeMine ? Side.Mine : Side.Theirs);
        return Record();
    }

    // Mine unchanged: theirs stands. Theirs unchanged, or both made the same
    // change: mine stands. Both changed differently: Resolve decides, and
    // theirs stands while the conflict is open.
    private Side Decide(bool mineSameAsBase, bool theirsSameAsBase, bool theirsSameAsMine,
        Guid featureId, string key, string label, string theirsCanonical)
    {
        if (mineSameAsBase) return Side.Theirs;
        if (theirsSameAsBase || theirsSameAsMine) return Side.Mine;
        return Resolve(featureId, key, label, Fingerprint(key, theirsCanonical)) ?? Side.Theirs;
    }

    /// <summary>Convenience for optional scalars whose canonical value is usually the string itself.</summary>
    private Side Decide(string? b, string? e, string? c, Guid featureId, string key, string label) =>
        Decide(e == b, c == b, c == e, featureId, key, label, c!);

    /// <summary>
    /// Serialization order follows the input, so callers sort before canonicalising anything
    /// unordered.
    /// </summary>
    private static string Canonical(object? value) => JsonSerializer.Serialize(value, CloneOptions);
}
