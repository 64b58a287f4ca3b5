using static Torridor.Business.DomainEntities.Facilities.FeatureFace;
using Torridor.Business.DTO;
using Torridor.Business.DTO.Features;
using Torridor.Business.Exceptions;
using Torridor.Common.Extensions;

namespace Torridor.Business.Services;

internal sealed partial class FeatureMerge
{
    // ---- One feature ----

    private void MergeFeature(FeatureDetails b, FeatureDetails e, FeatureDetails c, FeatureDetails m)
    {
        var featureId = c.Id;
        m.Name = Text(b.Name, e.Name, c.Name, featureId, "name", "Name");
        m.Description = Text(b.Description, e.Description, c.Description, featureId, "description", "Description");
        m.Notes = Text(b.Notes, e.Notes, c.Notes, featureId, "notes", "Notes");
        m.SubmittalNotes = Text(b.SubmittalNotes, e.SubmittalNotes, c.SubmittalNotes, featureId, "submittalNotes", "Submittal notes");
        m.LabelText = Text(b.LabelText, e.LabelText, c.LabelText, featureId, "labelText", "Label text");
        m.FacilityNarrative = Text(b.FacilityNarrative, e.FacilityNarrative, c.FacilityNarrative, featureId, "facilityNarrative", "Facility narrative");
        // With the hint following the shape it is decided after MergeShapeGroup instead, by
        // MergePathLayoutHint.
        if (!layoutHintFollowsShape)
            m.LayoutHint = Text(b.LayoutHint, e.LayoutHint, c.LayoutHint, featureId, "layoutHint", "Layout position");
        // Guid.Empty and null both count as no layout, so a change between them is not a conflict.
        m.LayoutId = Decide(LayoutKey(b.LayoutId), LayoutKey(e.LayoutId), LayoutKey(c.LayoutId), featureId, "layoutId", "Layout") == Side.Mine
            ? e.LayoutId : c.LayoutId;
        // A style with no label field set compares as absent; on theirs only the stored
        // CustomStyle stays, including its other fields.
        if (Decide(Style(b.CustomStyle), Style(e.CustomStyle), Style(c.CustomStyle), featureId, "labelPosition", "Label position") == Side.Mine)
            m.CustomStyle = e.CustomStyle;
        // Must run before MergePathLayoutHint, which reads the outcome this records in shapeGroups.
        MergeShapeGroup(b, e, c, m);
        if (layoutHintFollowsShape)
            m.LayoutHint = MergePathLayoutHint(b, e, c, featureId);
        MergeAttributes(b, e, c, m);
        MergeExplosives(b, e, c, m);
        MergeOperatingLines(b, e, c, m);
    }

    // A layout hint that follows the shape goes with whichever side's shape won.
    private string? MergePathLayoutHint(FeatureDetails b, FeatureDetails e, FeatureDetails c, Guid featureId)
    {
        // When mine changed the shape, the hint follows whichever shape was applied; when only
        // theirs changed and moved the hint, theirs stands; otherwise the hint merges like text.
        var outcome = shapeGroups[c.Id];
        if (outcome.MineChanged)
            return outcome.Mine ? e.LayoutHint : c.LayoutHint;
        if (outcome.TheirsChanged && !string.Equals(c.LayoutHint, b.LayoutHint, StringComparison.Ordinal))
            return c.LayoutHint;
        return Text(b.LayoutHint, e.LayoutHint, c.LayoutHint, featureId, "layoutHint", "Layout position");
    }

    private string? Text(string? b, string? e, string? c, Guid featureId, string key, string label)
    {
        // Null and empty text are one value, so clearing a field one side never set is no change.
        var pick = Decide(NullIfEmpty(b), NullIfEmpty(e), NullIfEmpty(c), featureId, key, label);
        return pick == Side.Mine ? e : c;
    }

    private static string? NullIfEmpty(string? value) => string.IsNullOrEmpty(value) ? null : value;

    private static string? LayoutKey(Guid? id) => id is not null && id != Guid.Empty ? id.ToString() : null;

    private static string? Style(FacilityStyleDef? style) =>
        style is not null && (style.labelOffsetX.HasValue || style.labelOffsetY.HasValue
            || style.labelRotation.HasValue || style.showLeaderLine.HasValue) ? Canonical(new object?[]
        {
            style.labelOffsetX, style.labelOffsetY, style.labelRotation, style.showLeaderLine,
        }) : null;

    private void MergeShapeGroup(FeatureDetails b, FeatureDetails e, FeatureDetails c, FeatureDetails m)
    {
        // A null list on edited or base means the client did not send it, so categories or
        // segments are not compared and mine cannot change them.
        var compareCats = e.Cats is not null && b.Cats is not null;
        var compareFaces = e.Faces is not null && b.Faces is not null;
        var mineMembers = GroupDifferences(b, e, compareCats, compareFaces);
        // Theirs is compared on whatever the base holds, since the stored copy always has its
        // lists.
        var theirsMembers = GroupDifferences(b, c, b.Cats is not null, b.Faces is not null);
        var mineChanged = mineMembers.Count > 0;
        var theirsChanged = theirsMembers.Count > 0;

        Side applied;
        if (!mineChanged)
            applied = compareFaces && !FacesEqual(e.Faces, b.Faces)
                && !theirsChanged && FacesEqual(c.Faces, b.Faces) ? Side.Mine : Side.Theirs;
        else if (!theirsChanged || GroupDifferences(c, e, compareCats, compareFaces).Count == 0)
            applied = Side.Mine;
        else
        {
            var members = GroupMemberOrder
                .Where(x => mineMembers.Contains(x) || theirsMembers.Contains(x)).ToList();
            applied = Resolve(c.Id, "shape", $"Shape and segments ({string.Join(", ", members)})",
                Fingerprint("shape", GroupCanonical(c))) ?? Side.Theirs;
        }
        shapeGroups[c.Id] = new ShapeGroupOutcome(mineChanged, theirsChanged, applied == Side.Mine);

        if (applied == Side.Mine)
        {
            // A client that sends the shape group without its dependents would
            // leave every segment built for the old shape on the new one.
            if ((!compareFaces && mineMembers.Overlaps(ShapeInputs))
                || (!compareCats && theirsMembers.Contains("categories")))
                throw new TorridorValidationException(PartialShapeMessage);
            m.wkt = e.wkt;
            m.FrontSide = e.FrontSide;
            m.LayerId = e.LayerId;
            // Without posted faces the stored faces stay, which the throw above allows only when
            // no shape input changed.
            if (compareFaces) m.Faces = e.Faces;
        }
        // Categories follow mine's sections only when mine's group won and mine sent its
        // categories.
        MergeCats(b, e, c, m, applied == Side.Mine && compareCats);
    }

    // Only the segments are merged; a concurrent shape change answered with
    // mine cannot take segments built for the old shape.
    private void MergeFacesOnly(FeatureDetails b, FeatureDetails e, FeatureDetails c, FeatureDetails m)
    {
        // A shape answered with mine still leaves the stored shape, so segments built for the old
        // shape would land on the changed one; hence the throw below.
        if (FacesEqual(e.Faces, b.Faces)) return;
        var theirsMembers = GroupDifferences(b, c, true, true);
        if (theirsMembers.Count > 0)
        {
            var members = GroupMemberOrder.Where(theirsMembers.Contains).ToList();
            if (Resolve(c.Id, "shape", $"Shape and segments ({string.Join(", ", members)})",
                    Fingerprint("shape", GroupCanonical(c))) != Side.Mine)
                return;
            // Only a segments-only difference on theirs can be overridden in this scope.
            if (theirsMembers.Overlaps(ShapeInputs))
                throw new TorridorValidationException(StaleFacesMessage);
        }
        m.Faces = e.Faces;
    }

    private const string PartialShapeMessage =
        "A shape change must be saved with its categories and segments. Reload the page and try again.";
    private const string StaleFacesMessage =
        "Segments built for an earlier shape can't be saved over a changed shape. Reload the page and try again.";

    // The members compare geometrically or structurally (shape by shape, set by
    // set, segment by segment), never textually — serializer round-trips are
    // not changes.
    private const double GeometryTolerance = 1e-9;

    /// <summary>
    /// Members that define where segments sit; "segments" is left out because it is what depends on
    /// them.
    /// </summary>
    private static readonly string[] ShapeInputs = ["shape", "front side", "layer", "categories"];
    /// <summary>
    /// Display order of member names in the conflict label.
    /// </summary>
    private static readonly string[] GroupMemberOrder =
        ["shape", "front side", "categories", "layer", "segments"];

    private HashSet<string> GroupDifferences(FeatureDetails from, FeatureDetails to, bool compareCats, bool compareFaces)
    {
        var differ = new HashSet<string>();
        if (!SameGeometry(from.wkt, to.wkt)) differ.Add("shape");
        if (from.FrontSide != to.FrontSide) differ.Add("front side");
        if (from.LayerId != to.LayerId) differ.Add("layer");
        if (compareCats && CatPairs(from.Cats) != CatPairs(to.Cats)) differ.Add("categories");
        if (compareFaces && !UserFaceFieldsEqual(from.Faces, to.Faces)) differ.Add("segments");
        return differ;
    }

    // Criteria and Cat identify a section, so their pairing — not its order,
    // and not any id — is what the client works with.
    private static string CatPairs(List<FeatureDetails.FeatureCatInfo>? cats) =>
        Canonical((cats ?? []).Select(x => new[] { x.Criteria ?? "", x.Cat ?? "" })
            .OrderBy(p => p[0], StringComparer.Ordinal).ThenBy(p => p[1], StringComparer.Ordinal).ToList());

    // The fields the user controls: custom faces whole, and on Default faces
    // their segments' inclusion, barricading and exposure. Lengths, areas,
    // crowns and problem narratives are analysis.
    private static bool UserFaceFieldsEqual(List<FeatureDetails.FeatureFaceInfo>? x, List<FeatureDetails.FeatureFaceInfo>? y)
    {
        if (CustomFaces(x) != CustomFaces(y)) return false;
        var dx = DefaultFaces(x);
        var dy = DefaultFaces(y);
        // Default faces are compared only where both sides have the (Criteria, Segment) key, so
        // segments added or removed by analysis are no difference here.
        return dx.Keys.Where(dy.ContainsKey).All(k => dx[k] == dy[k]);
    }

    private static string CustomFaces(List<FeatureDetails.FeatureFaceInfo>? faces) =>
        Canonical((faces ?? [])
            .Where(f => f.FaceType != FacilityFaceType.Default)
            .Select(f => Canonical(new object?[]
            {
                (int)f.FaceType, f.Criteria, f.Segment, (f.Name ?? "").Trim(),
                f.LeftAngle, f.RightAngle, f.LeftInset, f.RightInset,
                f.SegmentIndex, f.XOffset, f.YOffset, f.Barricaded ?? false, f.Included, (int)f.Exposure,
            }))
            .OrderBy(s => s, StringComparer.Ordinal).ToList());

    private static Dictionary<(string Criteria, int? Segment), string> DefaultFaces(List<FeatureDetails.FeatureFaceInfo>? faces) =>
        (faces ?? [])
            .Where(f => f.FaceType == FacilityFaceType.Default)
            .GroupBy(f => (f.Criteria, f.Segment))
            .ToDictionary(g => g.Key, g => Canonical(g.Select(f => Canonical(new object?[]
                { f.Included, f.Barricaded ?? false, (int)f.Exposure }))
                .OrderBy(x => x, StringComparer.Ordinal).ToList()));

    private bool FacesEqual(List<FeatureDetails.FeatureFaceInfo>? x, List<FeatureDetails.FeatureFaceInfo>? y)
    {
        var fx = (x ?? []).OrderBy(FaceSortKey, StringComparer.Ordinal).ToList();
        var fy = (y ?? []).OrderBy(FaceSortKey, StringComparer.Ordinal).ToList();
        // FacesEqual adds the geometry and count checks to the user fields, so analysis-only
        // geometry changes count here though not in GroupDifferences.
        if (fx.Count != fy.Count || !UserFaceFieldsEqual(x, y)) return false;
        for (var i = 0; i < fx.Count; i++)
        {
            if (FaceSortKey(fx[i]) != FaceSortKey(fy[i])
                || !SameGeometry(fx[i].FaceWkt, fy[i].FaceWkt)
                || !SameGeometry(fx[i].CrownWkt, fy[i].CrownWkt)
                || !SameGeometry(fx[i].PesSearchZoneWkt, fy[i].PesSearchZoneWkt)
                || !SameGeometry(fx[i].EsSearchZoneWkt, fy[i].EsSearchZoneWkt))
                return false;
        }
        return true;
    }

    private static string FaceSortKey(FeatureDetails.FeatureFaceInfo f) => Canonical(new object?[]
    {
        (int)f.FaceType, f.Criteria, f.Segment, f.SegmentIndex,
        f.LeftAngle, f.RightAngle, f.LeftInset, f.RightInset, f.XOffset, f.YOffset,
    });

    // The whole group given to Resolve whichever member differed: a fingerprint
    // of any member alone lets a stale answer to one conflict pass for a later
    // conflict on another member.
    private string GroupCanonical(FeatureDetails f) => Canonical(new object?[]
    {
        f.wkt, f.FrontSide, f.LayerId, CatPairs(f.Cats), CustomFaces(f.Faces),
        DefaultFaces(f.Faces).OrderBy(k => k.Key.Criteria, StringComparer.Ordinal)
            .ThenBy(k => k.Key.Segment).Select(k => $"{k.Key.Criteria}/{k.Key.Segment}={k.Value}").ToList(),
    });

    // WKT equality is not geometry equality: both sides are normalised before
    // comparing, so ring rotation and point order are not changes. An empty
    // geometry is the same shape as a missing one.
    private bool SameGeometry(string? x, string? y)
    {
        // Identical text skips parsing; otherwise both sides are parsed and normalised.
        if (string.Equals(x, y, StringComparison.Ordinal)) return true;
        var a = Parse(x);
        var b = Parse(y);
        var empty = a is null || a.IsEmpty;
        var otherEmpty = b is null || b.IsEmpty;
        // Two unparseable strings also compare as equal, since a failed parse reads as absent.
        return empty || otherEmpty ? empty == otherEmpty : a!.EqualsExact(b, GeometryTolerance);
    }

    private NetTopologySuite.Geometries.Geometry? Parse(string? wkt)
    {
        if (string.IsNullOrEmpty(wkt)) return null;
        if (!geometries.TryGetValue(wkt, out var geometry))
        {
            // A parse failure is cached as null so the same text is not parsed again.
            try { geometry = new NetTopologySuite.IO.WKTReader().Read(wkt).Normalized(); }
            catch (Exception) { geometry = null; }
            geometries[wkt] = geometry!;
        }
        return geometry;
    }

    // ---- Category notes ----

    private void MergeCats(FeatureDetails b, FeatureDetails e, FeatureDetails c, FeatureDetails m, bool mineGroup)
    {
        // Without posted categories, mine's matches reuse base's, so mine can only keep the base
        // notes.
        var compareCats = e.Cats is not null && b.Cats is not null;
        var cats = c.Cats ?? [];
        var cById = ById(cats);
        var cByPair = cats.ToLookup(x => (x.Criteria, x.Cat));
        // Turns a posted-row-to-stored-row match around, keyed by the stored
        // row's reference.
        Dictionary<FeatureDetails.FeatureCatInfo, FeatureDetails.FeatureCatInfo> ByStored(
            Dictionary<FeatureDetails.FeatureCatInfo, FeatureDetails.FeatureCatInfo> match) =>
            match.ToDictionary(pair => pair.Value, pair => pair.Key, (IEqualityComparer<FeatureDetails.FeatureCatInfo>)ReferenceEqualityComparer.Instance);
        // Base rows matched to stored rows are the reference for each stored section's notes.
        var baseMatched = MatchRows(b.Cats, cById, cByPair);
        var editMatched = compareCats ? MatchRows(e.Cats, cById, cByPair) : baseMatched;
        Dictionary<FeatureDetails.FeatureCatInfo, FeatureDetails.FeatureCatInfo> baseByStored = ByStored(baseMatched);
        Dictionary<FeatureDetails.FeatureCatInfo, FeatureDetails.FeatureCatInfo> editByStored =
            compareCats ? ByStored(editMatched) : baseByStored;
        FeatureDetails.FeatureCatInfo? ShapeCounterpart(FeatureDetails.FeatureCatInfo stored) =>
            baseByStored.GetValueOrDefault(stored);
        FeatureDetails.FeatureCatInfo? Mine(FeatureDetails.FeatureCatInfo stored) =>
            editByStored.GetValueOrDefault(stored);
        // The section comes from the shape's side; the notes are decided
        // three-way against the base.
        FeatureDetails.FeatureCatInfo Fold(FeatureDetails.FeatureCatInfo stored, FeatureDetails.FeatureCatInfo? mine, FeatureDetails.FeatureCatInfo shape)
        {
            FeatureDetails.FeatureCatInfo f = Decide(CatNotes(ShapeCounterpart(stored)), CatNotes(mine), CatNotes(stored),
                c.Id, $"cat:{stored.Id}", $"Category {stored.Cat} notes") == Side.Mine && mine is not null ? mine : stored;
            // The stored id is kept so an update stays the same row; section identity comes from
            // the shape side and notes from the decided side.
            return new() { Id = stored.Id, ParentId = stored.ParentId, Cat = shape.Cat, Criteria = shape.Criteria, Justification = f.Justification, Notes = f.Notes };
        }
        var merged = new List<FeatureDetails.FeatureCatInfo>();
        if (mineGroup)
        {
            foreach (var edit in e.Cats!)
            {
                if (editMatched.TryGetValue(edit, out var storedRow))
                    merged.Add(Fold(storedRow, edit, edit));
                else
                    // New segments arrive with ids the client invented; creation
                    // must not trust an id for identity.
                    merged.Add(new() { Id = Guid.Empty, Cat = edit.Cat, Criteria = edit.Criteria,
                        Justification = edit.Justification, Notes = edit.Notes });
            }
            // A stored section mine's shape dropped, whose notes theirs changed,
            // goes only after the user confirms.
            foreach (var row in cats.Where(x => Mine(x) is null))
            {
                // A stored section with no base counterpart was added by theirs; mine never saw
                // it, so dropping it raises nothing.
                var baseRow = ShapeCounterpart(row);
                if (baseRow is null || CatNotes(baseRow) == CatNotes(row)) continue;
                var key = $"cat:{row.Id}";
                // Forced to mine: an answer only confirms the drop, it cannot keep the section.
                Resolve(c.Id, key, $"Category {row.Cat} notes", Fingerprint(key, CatNotes(row)), Side.Mine);
            }
        }
        else
        {
            foreach (var row in cats)
                merged.Add(Fold(row, Mine(row), row));
            var bById = compareCats ? ById(b.Cats) : [];
            // An id-less posted row has no base to compare against, so it is skipped.
            foreach (var (row, before) in (compareCats ? e.Cats! : []).Select(r => (r, r.Id.IsEmpty() ? null : bById.GetValueOrDefault(r.Id))))
            {
                // Mine edited the notes of a section that no longer exists.
                if (editMatched.ContainsKey(row) || before is null || CatNotes(before) == CatNotes(row)) continue;
                var key = $"cat:{row.Id}";
                // Forced to theirs: the section is gone, and mine's edited notes cannot bring it
                // back.
                Resolve(c.Id, key, $"Category {before.Cat} notes", Fingerprint(key), Side.Theirs);
            }
        }
        m.Cats = merged;
    }

    internal static string? CatNotes(FeatureDetails.FeatureCatInfo? row) =>
        row is null ? null : Canonical(new[] { row.Justification ?? "", row.Notes ?? "" });

    // Ids first across the whole set, so no row claims a stored row a sibling
    // holds by id; the rest match by their (Criteria, Cat) pairing.
    private static Dictionary<FeatureDetails.FeatureCatInfo, FeatureDetails.FeatureCatInfo> MatchRows(List<FeatureDetails.FeatureCatInfo>? rows,
        Dictionary<Guid, FeatureDetails.FeatureCatInfo> cById, ILookup<(string Criteria, string Cat), FeatureDetails.FeatureCatInfo> cByPair)
    {
        var matched = new Dictionary<FeatureDetails.FeatureCatInfo, FeatureDetails.FeatureCatInfo>(ReferenceEqualityComparer.Instance);
        if (rows is null) return matched;
        var claimed = new HashSet<FeatureDetails.FeatureCatInfo>(ReferenceEqualityComparer.Instance);
        foreach (var row in rows)
        {
            var hit = row.Id.IsEmpty() ? null : cById.GetValueOrDefault(row.Id);
            // A stored row already claimed by id is not given to a second posted row with the same
            // id.
            if (hit is not null && claimed.Add(hit)) matched[row] = hit;
        }
        var rowIds = rows.Select(r => r.Id).ToHashSet();
        foreach (var row in rows.Where(r => !matched.ContainsKey(r)))
        {
            // A stored row whose id appears among the posted rows is held for that id, so a
            // pairing match cannot take it even if its own id match failed.
            var hit = cByPair[(row.Criteria, row.Cat)].FirstOrDefault(x => !claimed.Contains(x) && !rowIds.Contains(x.Id));
            if (hit is not null && claimed.Add(hit)) matched[row] = hit;
        }
        return matched;
    }

    // ---- Sub-records ----

    // Rows merge by id. Rows theirs holds under an id unknown to this edit can
    // be matched to mine's new rows by a natural key, so one body is not kept
    // twice.
    private List<T> MergeRows<T>(List<T>? bList, List<T>? eList, List<T>? cList, Guid featureId,
        string keyPrefix, string label, Func<T, string> content, Func<T, string?>? naturalKey = null,
        Func<string, string>? naturalLabel = null) where T : VersionableInfo
    {
        var c = cList ?? [];
        // A list one side did not send leaves the stored rows as they are.
        if (bList is null || eList is null) return [.. c];

        var bRows = ById(bList);
        var eRows = ById(eList);
        var cById = ById(c);
        var kept = new List<T>();

        foreach (var theirs in c)
        {
            // An id-less stored row cannot be matched and is always kept.
            if (theirs.Id.IsEmpty()) { kept.Add(theirs); continue; }
            bRows.TryGetValue(theirs.Id, out var bRow);
            eRows.TryGetValue(theirs.Id, out var eRow);
            if (bRow is null && eRow is null) { kept.Add(theirs); continue; } // unknown to this edit: keep
            // A null content for base or mine means the row was added or removed on that side;
            // Decide treats it as a value like any other.
            var pick = Decide(bRow is null ? null : content(bRow),
                eRow is null ? null : content(eRow), content(theirs),
                featureId, $"{keyPrefix}:{theirs.Id}", label);
            var chosen = pick == Side.Mine ? eRow : theirs; // null: mine deleted it here
            if (chosen is not null) kept.Add(chosen);
        }

        // Rows theirs added since the base; only these can own a natural key against mine's new
        // rows.
        var unknown = c.Where(r => !r.Id.IsEmpty() && !bRows.ContainsKey(r.Id) && !eRows.ContainsKey(r.Id)).ToList();
        var naturalOwners = new Dictionary<string, T>(StringComparer.Ordinal);
        if (naturalKey is not null)
            foreach (var row in unknown)
                if (naturalKey(row) is { } key) naturalOwners.TryAdd(key, row);
        foreach (var mine in eList)
        {
            // Mine's row is still stored, so the loop above decided it.
            if (!mine.Id.IsEmpty() && cById.ContainsKey(mine.Id)) continue; // resolved above
            // In base but gone from stored: theirs deleted it.
            if (!mine.Id.IsEmpty() && bRows.TryGetValue(mine.Id, out var bRow))
            {
                // deleted on theirs: a conflict only when mine edited it
                if (content(mine) != content(bRow))
                    Resolve(featureId, $"{keyPrefix}:{mine.Id}", label, Fingerprint($"{keyPrefix}:{mine.Id}"),
                        Side.Theirs);
                continue;
            }
            var natural = naturalKey is null ? null : naturalKey(mine);
            if (natural is not null && naturalOwners.TryGetValue(natural, out var theirsRow))
            {
                // Theirs holds the same natural key under its own id.
                if (content(theirsRow) == content(mine)) continue;
                // Keyed by the natural key, since mine's and theirs' ids differ for the same body.
                if (Resolve(featureId, $"{keyPrefix}:{natural}", naturalLabel?.Invoke(natural) ?? label,
                        Fingerprint($"{keyPrefix}:{natural}", content(theirsRow))) != Side.Mine)
                    continue;
                kept.Remove(theirsRow); // theirs is dropped; mine takes the row
            }
            kept.Add(mine);
        }
        return kept;
    }

    private void MergeAttributes(FeatureDetails b, FeatureDetails e, FeatureDetails c, FeatureDetails m) =>
        m.Attributes = MergeRows(b.Attributes, e.Attributes, c.Attributes, c.Id, "attribute", "Attributes",
            a => Canonical(a.Value),
            a => a.Criteria + "/" + a.Name);

    private void MergeExplosives(FeatureDetails b, FeatureDetails e, FeatureDetails c, FeatureDetails m) =>
        m.Explosives = MergeRows(b.Explosives, e.Explosives, c.Explosives, c.Id, "explosive", "Explosives",
            ExplosiveContent);

    private static string ExplosiveContent(FeatureDetails.FeatureExplosive x) => Canonical(new object?[]
    {
        string.IsNullOrEmpty(x.DisplayName) ? (x.Name ?? "").Replace("_", ".") : x.DisplayName,
        // Attributes with an id are keyed by it; id-less ones by name under "+",
        // and the list is sorted so its order is no change.
        (x.Attributes ?? []).Select(a => a.Id.IsEmpty()
            ? Canonical(new[] { "+", a.Name, a.Value }) : Canonical(new[] { a.Id.ToString(), a.Value }))
            .OrderBy(s => s, StringComparer.Ordinal).ToList(),
    });

    // A set: mine's removals and additions against the base, applied to theirs.
    private static void MergeOperatingLines(FeatureDetails b, FeatureDetails e, FeatureDetails c, FeatureDetails m)
    {
        // Without both lists mine sent no operating-line change.
        if (b.OperatingLineIds is null || e.OperatingLineIds is null) return;
        var before = b.OperatingLineIds.ToHashSet();
        var after = e.OperatingLineIds.ToHashSet();
        // Theirs' duplicates collapse; mine's removals and then additions apply on top, so a line
        // both added stays once.
        var result = (c.OperatingLineIds ?? []).Distinct().ToList();
        result.RemoveAll(id => before.Contains(id) && !after.Contains(id));
        result.AddRange(after.Where(id => !before.Contains(id) && !result.Contains(id)));
        m.OperatingLineIds = result;
    }
}
