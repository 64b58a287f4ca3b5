/*
 * Drives a three-way merge of posted features against their current copies, one feature at a time
 * in the given order, and then merges their relations across the batch. Each feature's current
 * copy is cloned and used as the accumulator, so any field the merge leaves alone keeps its
 * current value. Conflicts collect in Conflicts, one entry per feature, unless a resolution passed
 * to the constructor answers them by fingerprint. Shape-group outcomes recorded during the merge
 * are returned with the result. A reflection check compares the field classification with
 * FeatureDetails and runs each scalar through MergeFeature.
 */
using System.Text.Json;
using static Torridor.Business.DomainEntities.Facilities.FeatureFace;
using Torridor.Business.DTO.Features;
using Torridor.Business.Exceptions;
using Torridor.Common.Extensions;

namespace Torridor.Business.Services;

/// <summary>
/// Merges a posted <c>FeatureDetails</c> into the stored one, unit by unit.
/// The stored copy is the accumulator: where a side changed an input that no
/// longer holds (or one only the other side changed) that side's value is
/// applied to the stored copy; where both sides changed the same input and
/// disagree, the user gets a <see cref="FeatureConflict"/>, unless
/// <see cref="ConflictResolution"/> entries resolve it. The shape travels as a
/// group because its inputs are interdependent. docs/design/concurrent-feature-saves.md §4.
/// </summary>
internal sealed partial class FeatureMerge
{
    /// <summary>
    /// These values are compared with a resolution's Take and written to a recorded item's Forced;
    /// outside the deleted-feature case, any other Take value counts as theirs once the fingerprint
    /// matches.
    /// </summary>
    public const string TakeMine = "mine";
    public const string TakeTheirs = "theirs";
    /// <summary>
    /// The unit key under which a feature missing from the current set is reported.
    /// </summary>
    public const string DeletedKey = "deleted";

    /// <summary>
    /// Built with ToDictionary, so two resolutions for the same feature and key make the
    /// constructor throw.
    /// </summary>
    private readonly Dictionary<(Guid FeatureId, string Key), ConflictResolution> resolutionsByUnit;
    /// <summary>
    /// Relation keys are looked up by key alone, so a relation resolution applies whichever
    /// endpoint it was posted under; of duplicates, the first is kept.
    /// </summary>
    private readonly Dictionary<string, ConflictResolution> relationResolutions;
    private readonly IReadOnlyDictionary<Guid, string> names;
    private readonly bool layoutHintFollowsShape;
    /// <summary>
    /// A parse cache keyed by exact WKT text; a string that failed to parse is cached as well, so
    /// it is not read again.
    /// </summary>
    private readonly Dictionary<string, NetTopologySuite.Geometries.Geometry> geometries =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Written by MergeShapeGroup, read by MergePathLayoutHint for the same feature, and copied
    /// into the result by Run.
    /// </summary>
    private readonly Dictionary<Guid, ShapeGroupOutcome> shapeGroups = [];

    // Keyed by feature id: every conflict of one feature lands on its one entry.
    public Dictionary<Guid, FeatureConflict> Conflicts { get; } = [];

    /// <summary>
    /// Stops a second item with the same key being added to one feature's conflict when Resolve is
    /// reached twice for a unit.
    /// </summary>
    private readonly HashSet<(Guid FeatureId, string Key)> recordedKeys = [];

    public FeatureMerge(
        IReadOnlyList<ConflictResolution> resolutions,
        IReadOnlyDictionary<Guid, string> names,
        bool layoutHintFollowsShape = false)
    {
        this.layoutHintFollowsShape = layoutHintFollowsShape;
        resolutionsByUnit = resolutions.ToDictionary(r => (r.FeatureId, r.Key));
        relationResolutions = new Dictionary<string, ConflictResolution>(StringComparer.Ordinal);
        foreach (var rel in resolutions.Where(r => r.Key.StartsWith("relation:", StringComparison.Ordinal)))
            relationResolutions.TryAdd(rel.Key, rel);
        this.names = names;
    }

    /// <summary>
    /// bases and edited must hold every id in order, and stored must hold every survivor; a missing
    /// id throws KeyNotFoundException from the indexer.
    /// </summary>
    public GateResult Run(List<Guid> order, Dictionary<Guid, FeatureDetails> bases,
        Dictionary<Guid, FeatureDetails> edited, Dictionary<Guid, FeatureDetails> current,
        Dictionary<Guid, FeatureDetails> stored, MergeScope scope)
    {
        var merged = new Dictionary<Guid, FeatureDetails>();
        foreach (var id in order)
        {
            var b = bases[id];
            var e = edited[id];
            // A feature gone from current gets a deleted conflict under its posted name, and is
            // left out of merged and of the result whatever Resolve answers.
            if (!current.TryGetValue(id, out var c))
            {
                Resolve(id, DeletedKey, "Deleted elsewhere", Fingerprint(DeletedKey, id.ToString()),
                    deleted: true, featureName: b.Name ?? e.Name ?? "");
                continue;
            }
            // Cloning leaves current untouched, so later features and the relation pass still read
            // the current values.
            var m = Clone(c);
            if (scope == MergeScope.FacesOnly)
                MergeFacesOnly(b, e, c, m);
            else
                MergeFeature(b, e, c, m);
            merged[id] = m;
        }
        // Relations merge only in the full scope and only among features that survived; the ids
        // deleted elsewhere are passed on so that creations pointing at them are dropped.
        if (scope == MergeScope.Full)
            MergeRelations(order.Where(merged.ContainsKey).ToList(),
                order.Where(id => !current.ContainsKey(id)).ToHashSet(), bases, edited, current, merged);

        var survivors = order.Where(merged.ContainsKey).ToList();
        // The first list holds fresh clones of the stored copies, so changes to them cannot reach
        // the caller's stored dictionary.
        return new GateResult(
            survivors.Select(id => Clone(stored[id])).ToList(),
            survivors.Select(id => merged[id]).ToList())
        {
            // Only features merged through MergeFeature have an outcome, so a faces-only run
            // returns an empty map.
            ShapeGroups = survivors.Where(shapeGroups.ContainsKey).ToDictionary(id => id, id => shapeGroups[id]),
        };
    }

    // ---- Unit classification ----

    // How each field of FeatureDetails travels (docs/design/concurrent-feature-saves.md §4.2).
    // Classification is deliberate: a new DTO property must be filed here before its
    // meaning survives a concurrent save, and AssertClassified refuses a map that
    // disagrees with FeatureDetails.
    private enum MergeClass
    {
        /// <summary>
        /// Decided together by MergeShapeGroup as one unit.
        /// </summary>
        ShapeGroup,
        /// <summary>
        /// CustomStyle's label offsets, rotation and leader line are decided as one value.
        /// </summary>
        LabelPositionGroup,
        /// <summary>
        /// Each field is decided three-way through Text or Decide.
        /// </summary>
        Scalar,
        /// <summary>
        /// Rows are matched by id and decided row by row.
        /// </summary>
        RowCollection,
        /// <summary>
        /// Mine's additions and removals against the base are applied to theirs.
        /// </summary>
        Set,
        /// <summary>
        /// Not merged; the current copy's value is kept.
        /// </summary>
        ServerManaged,
    }

    /// <summary>
    /// Read only by AssertClassified; keys must match FeatureDetails property names exactly,
    /// compared ordinally.
    /// </summary>
    private static readonly Dictionary<string, MergeClass> Classification = new(StringComparer.Ordinal)
    {
        ["wkt"] = MergeClass.ShapeGroup,
        ["FrontSide"] = MergeClass.ShapeGroup,
        ["LayerId"] = MergeClass.ShapeGroup,
        ["Cats"] = MergeClass.ShapeGroup,
        ["Faces"] = MergeClass.ShapeGroup,
        ["CustomStyle"] = MergeClass.LabelPositionGroup,

        ["Name"] = MergeClass.Scalar,
        ["Description"] = MergeClass.Scalar,
        ["Notes"] = MergeClass.Scalar,
        ["SubmittalNotes"] = MergeClass.Scalar,
        ["LabelText"] = MergeClass.Scalar,
        ["FacilityNarrative"] = MergeClass.Scalar,
        ["LayoutId"] = MergeClass.Scalar,
        ["LayoutHint"] = MergeClass.Scalar,

        ["Attributes"] = MergeClass.RowCollection,
        ["Explosives"] = MergeClass.RowCollection,
        ["RelationsAsPes"] = MergeClass.RowCollection,
        ["RelationsAsEs"] = MergeClass.RowCollection,
        ["OperatingLineIds"] = MergeClass.Set,

        ["Id"] = MergeClass.ServerManaged,
        ["ParentId"] = MergeClass.ServerManaged,
        ["EditTimestamp"] = MergeClass.ServerManaged,
        ["AnalysisEditTimestamp"] = MergeClass.ServerManaged,
        ["AnalysisTimestamp"] = MergeClass.ServerManaged,
    };

    public static void AssertClassified(Func<string, bool> isUnitKey)
    {
        // Both directions are checked: a property with no entry fails, and so does an entry with
        // no property.
        var properties = typeof(FeatureDetails).GetProperties().Select(p => p.Name).ToHashSet();
        var unclassified = properties.Where(p => !Classification.ContainsKey(p)).ToList();
        var stale = Classification.Keys.Where(k => !properties.Contains(k)).ToList();
        if (unclassified.Count > 0 || stale.Count > 0)
            throw new InvalidOperationException(
                "FeatureDetails merge classification is out of date (docs/design/concurrent-feature-saves.md §4.2). " +
                $"Unclassified: {string.Join(", ", unclassified)}. No longer present: {string.Join(", ", stale)}.");

        // A scalar that FeatureMerge.MergeFeature does not pass through,
        // or whose resolution key the grammar cannot carry, is lost on a
        // concurrent save.
        var unmerged = Classification.Where(x => x.Value is MergeClass.Scalar)
            .Select(x => x.Key).Where(name =>
            {
                var element = typeof(FeatureDetails).GetProperty(name)!;
                // String properties get the side's name as their value and any other scalar a
                // fresh Guid, so mine and theirs always differ from each other.
                object Sentinel(string side) => element.PropertyType == typeof(string) ? side : Guid.NewGuid();
                var baseF = new FeatureDetails { Id = Guid.NewGuid() };
                var edited = Clone(baseF);
                element.SetValue(edited, Sentinel(TakeMine));
                // Each case uses a fresh instance with no resolutions, so nothing from an earlier
                // property or case carries over.
                var current = new FeatureMerge([], new Dictionary<Guid, string>(), false);
                var merged = Clone(baseF);
                // First case: only mine changed, so merged must carry mine's value and no conflict
                // may be recorded.
                current.MergeFeature(baseF, edited, Clone(baseF), merged);
                var byEditing = Equals(element.GetValue(merged), element.GetValue(edited)) && current.Conflicts.Count == 0;

                var theirs = Clone(baseF);
                element.SetValue(theirs, Sentinel(TakeTheirs));
                var conflicting = new FeatureMerge([], new Dictionary<Guid, string>(), false);
                // Second case: both sides changed the field differently, which must record exactly
                // one conflict whose key isUnitKey accepts.
                conflicting.MergeFeature(baseF, edited, theirs, Clone(theirs));
                var keys = conflicting.Conflicts.Values.SelectMany(x => x.Items).Select(i => i.Key).ToList();
                return !byEditing || keys.Count != 1 || !isUnitKey(keys[0]);
            }).ToList();
        if (unmerged.Count > 0)
            throw new InvalidOperationException(
                "FeatureDetails scalars missing from FeatureMerge.MergeFeature or the resolution key grammar (UnitKeys) (docs/design/concurrent-feature-saves.md §4.2): "
                + string.Join(", ", unmerged) + ".");
    }

    /// <summary>Number of resolution-key units in a graph.</summary>
    public static int UnitCount(FeatureDetails f) =>
        12 + (f.Cats?.Count ?? 0) + 2 * (f.Attributes?.Count ?? 0) + (f.Explosives?.Count ?? 0)
        + 2 * ((f.RelationsAsPes?.Count ?? 0) + (f.RelationsAsEs?.Count ?? 0)) + (f.OperatingLineIds?.Count ?? 0);

    /// <summary>
    /// Shared with Canonical, so clones and canonical strings treat NaN and infinities alike; these
    /// options write them as named literals instead of failing.
    /// </summary>
    private static readonly JsonSerializerOptions CloneOptions =
        new() { NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals };

    /// <summary>
    /// A deep copy made by a JSON round trip; only what this serializer writes and reads back is
    /// copied.
    /// </summary>
    public static FeatureDetails Clone(FeatureDetails source)
    {
        var json = JsonSerializer.Serialize(source, CloneOptions);
        return JsonSerializer.Deserialize<FeatureDetails>(json, CloneOptions)!;
    }

    /// <summary>
    /// Always produces the PES-side type, copying the fields that both relation types share.
    /// </summary>
    public static FeatureDetails.FeatureRelationship CloneRow(FeatureDetails.FeatureRelationship row) =>
        new FeatureDetails.FeatureRelationshipAsPes
        {
            Id = row.Id, Name = row.Name, Criteria = row.Criteria, Value = row.Value,
            OtherFeatureId = row.OtherFeatureId, IsUserOverridden = row.IsUserOverridden,
            BuildBatchId = row.BuildBatchId,
        };
}
