/*
 * Merges the relationship rows of every feature in a batch in one pass, so a relation seen from
 * both of its ends is decided once. Stored rows come from the current copies, keyed by row id. A
 * member's base and edited lists are compared side by side only when both are present, and edited
 * rows without an id count as creations. Each id then ends up as the stored row, mine's edit, a
 * deletion or an open conflict, through Resolve and Decide. Creations are grouped by natural key
 * and checked against untouched stored rows, and the survivors are written to the PES and ES lists
 * of every merged feature.
 */
using Torridor.Business.DomainEntities.Facilities;
using Torridor.Business.DTO;
using Torridor.Business.DTO.Features;
using Torridor.Common.Extensions;

namespace Torridor.Business.Services;

internal sealed partial class FeatureMerge
{
    // ---- Relations: one pass over the PES and ES sides of every batch member;
    // each relation is one unit keyed by its row id.

    /// <summary>Decides the relations one merge pass knows about, writing the surviving rows to both endpoints.</summary>
    private void MergeRelations(List<Guid> batch, ISet<Guid> deletedPosted,
        Dictionary<Guid, FeatureDetails> bases, Dictionary<Guid, FeatureDetails> edited,
        Dictionary<Guid, FeatureDetails> current, Dictionary<Guid, FeatureDetails> merged)
    {
        // Used to attribute a relation to its PES only when that feature is being merged in this
        // pass.
        var batchIds = batch.ToHashSet();
        // A relation between two batch members appears on both, once as PES and once as ES; TryAdd
        // keeps the first copy seen in batch order.
        var stored = new Dictionary<Guid, RowValue>();
        foreach (var id in batch)
            foreach (var (rowId, row) in RowsOf(current[id], true, true))
                stored.TryAdd(rowId, row);

        var perBase = new Dictionary<Guid, (Dictionary<Guid, RowValue> Base, Dictionary<Guid, RowValue> Edited, List<RowValue> New)>();
        var mentions = new Dictionary<Guid, List<Guid>>(); // row id -> batch members whose base or edit holds it
        foreach (var id in batch)
        {
            var b = bases[id]; var e = edited[id];
            // A side whose base or edited list is null was not posted, so its rows are neither
            // compared nor taken as deleted by mine, and the stored rows of that side stand.
            var compareP = b.RelationsAsPes is not null && e.RelationsAsPes is not null;
            var compareE = b.RelationsAsEs is not null && e.RelationsAsEs is not null;
            var baseRows = new Dictionary<Guid, RowValue>();
            foreach (var (rowId, row) in RowsOf(b, compareP, compareE))
                if (!rowId.IsEmpty()) baseRows.TryAdd(rowId, row);
            var editRows = new Dictionary<Guid, RowValue>();
            var added = new List<RowValue>();
            foreach (var (rowId, row) in RowsOf(e, compareP, compareE))
            {
                // An empty id marks a row the client created; it cannot be matched by id, so it
                // joins the creations that are matched later by natural key.
                if (rowId.IsEmpty()) added.Add(row); else editRows.TryAdd(rowId, row);
            }
            perBase[id] = (baseRows, editRows, added);
            // A member mentions a row whether the row sits in its base, its edit or both; a row in
            // the base but absent from the edit is a deletion by mine.
            foreach (var rowId in baseRows.Keys.Concat(editRows.Keys).Distinct())
            {
                if (!mentions.TryGetValue(rowId, out var who)) mentions[rowId] = who = [];
                who.Add(id);
            }
        }

        var result = new Dictionary<Guid, RowValue?>();
        var introduced = new List<(Guid Id, RowValue Row, Guid TheirsId)>();
        // Ids that are stored but never mentioned, and ids that are mentioned but no longer
        // stored, both pass through this loop.
        foreach (var rowId in stored.Keys.Concat(mentions.Keys).Distinct().ToList())
        {
            stored.TryGetValue(rowId, out var storedRow);
            var occurrences = new List<(Guid TheirsId, RowValue? Base, RowValue? Edited)>();
            if (mentions.TryGetValue(rowId, out var who))
                foreach (var id in who)
                {
                    var (baseRows, editRows, _) = perBase[id];
                    baseRows.TryGetValue(rowId, out var baseRow);
                    editRows.TryGetValue(rowId, out var editRow);
                    // Only members whose edit differs from their base take part: a base and edit
                    // with equal Content give no occurrence, while a row in the base but not in
                    // the edit gives one with Edited null.
                    if (!RelationEqual(baseRow, editRow)) occurrences.Add((id, baseRow, editRow));
                }
            if (occurrences.Count == 0)
            {
                result[rowId] = storedRow; // no member changed it
                continue;
            }
            // Without a stored row, the first occurrence's edit (or failing that its base)
            // supplies the endpoints used for attribution and for the label.
            var winner = storedRow ?? occurrences.Select(x => x.Edited ?? x.Base).First(x => x is not null)!;
            // Attribute the relation by its PES when that end is in the batch,
            // else by the first batch member that changed it.
            var theirsOwner = batchIds.Contains(winner.PesId) ? winner.PesId : occurrences[0].TheirsId;
            var key = $"relation:{rowId}";
            var label = RelationLabel(winner, theirsOwner == winner.PesId ? winner.EsId : winner.PesId);
            var first = occurrences[0];
            if (storedRow is null && occurrences.Any(x => x.Base is not null))
            {
                // Deleted on theirs: mine's edit of it is a deletion invitation.
                if (occurrences.Any(x => x.Edited is not null))
                    Resolve(theirsOwner, key, label, Fingerprint(key), Side.Theirs);
                // The row stays deleted whatever Resolve answers, because the forced side is
                // theirs.
                result[rowId] = null;
                continue;
            }
            // A mentioned id that was never stored and has no base is a row with a client-chosen
            // id; it goes with the other creations so that its id can be kept.
            if (storedRow is null)
            {
                foreach (var occurrence in occurrences.Where(x => x.Edited is not null))
                    introduced.Add((rowId, occurrence.Edited!, occurrence.TheirsId));
                continue;
            }
            if (occurrences.Skip(1).Any(x => !RelationEqual(x.Edited, first.Edited)))
            {
                // Batch members disagree: the PES side's edit is the one offered.
                var side = Resolve(theirsOwner, key, label, Fingerprint(key, storedRow.Content));
                // The offered edit is the PES member's; when the PES is not among the occurrences,
                // the first occurrence's edit is used.
                var pick = occurrences.Where(x => x.TheirsId == storedRow.PesId).Select(x => x.Edited)
                    .DefaultIfEmpty(first.Edited).First();
                // A Mine answer applies that edit onto the stored row, or deletes the row when the
                // chosen edit is a deletion; Theirs or an open conflict keeps the stored row.
                result[rowId] = side == Side.Mine ? pick is null ? null : Edited(storedRow, pick) : storedRow;
            }
            else
            {
                var mine = first.Edited;
                // All occurrences agree here, and mine is known to differ from its base; theirs
                // counts as unchanged when some member's base has the stored Content. Example:
                // base value 1, stored 1, mine 2 gives Mine; base 1, stored 3, mine 2 goes to
                // Resolve.
                result[rowId] = Decide(false, occurrences.Any(x => x.Base is not null && x.Base.Content == storedRow.Content),
                    mine is not null && mine.Content == storedRow.Content, theirsOwner, key, label, storedRow.Content) == Side.Mine
                    ? mine is null ? null : Edited(storedRow, mine) : storedRow;
            }
        }
        // Creations without an id enter with an empty id, and the member that posted them as their
        // side.
        foreach (var id in batch)
            foreach (var row in perBase[id].New) introduced.Add((Guid.Empty, row, id));
        var survivors = new List<(Guid Id, RowValue Row)>();
        // Creations that touch a feature deleted elsewhere are dropped before grouping.
        foreach (var group in introduced
                     .Where(a => !deletedPosted.Contains(a.Row.PesId) && !deletedPosted.Contains(a.Row.EsId))
                     .GroupBy(a => a.Row.NaturalKey, StringComparer.Ordinal))
        {
            var occurrences = group.ToList();
            // The PES member's version wins when it posted one; a default tuple has a null Row, so
            // the first creation in the group is the fallback.
            var chosen = occurrences.FirstOrDefault(a => a.TheirsId == a.Row.PesId);
            if (chosen.Row is null) chosen = occurrences[0];
            // Disagreeing creations of one relation are one conflict.
            if (occurrences.Any(a => a.Row.Content != chosen.Row.Content))
            {
                // The conflict is recorded against the PES when it is in the batch; its answer is
                // not read here, so chosen stands either way.
                var key = "relation:" + group.Key;
                var owner = batchIds.Contains(chosen.Row.PesId) ? chosen.Row.PesId : chosen.TheirsId;
                Resolve(owner, key, RelationLabel(chosen.Row,
                    owner == chosen.Row.PesId ? chosen.Row.EsId : chosen.Row.PesId),
                    Fingerprint(key));
            }
            // A client-chosen id is kept when any creation in the group had one; otherwise a fresh
            // id is minted.
            var kept = occurrences.Select(a => a.Id).FirstOrDefault(x => !x.IsEmpty());
            survivors.Add((kept.IsEmpty() ? Guid.NewGuid() : kept, chosen.Row));
        }
        // A created relation whose natural key a stored row no batch member
        // touched already holds must not be added alongside it.
        var naturalOwners = stored.Keys
            .Where(rowId => !mentions.ContainsKey(rowId) && result[rowId] is not null)
            .GroupBy(rowId => result[rowId]!.NaturalKey, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        // Example: a creation with the same PES, ES, criteria and name as an untouched stored row
        // but a different value goes to Resolve; only a Mine answer removes the stored row and
        // adds the creation.
        foreach (var (rowId, row) in survivors)
        {
            if (naturalOwners.TryGetValue(row.NaturalKey, out var endsHeld))
            {
                var winner = result[endsHeld]!;
                if (winner.Content == row.Content) continue; // orbit of stored
                var owner = batchIds.Contains(row.PesId) ? row.PesId : row.EsId;
                var key = "relation:" + row.NaturalKey;
                if (Resolve(owner, key, RelationLabel(row,
                        owner == row.PesId ? row.EsId : row.PesId), Fingerprint(key, winner.Content)) != Side.Mine)
                    continue;
                result[endsHeld] = null;
            }
            result[rowId] = row;
        }

        // Every merged feature's relation lists are rebuilt from the rows still alive, so a
        // relation between two batch members lands on both ends with the same id.
        var alive = result.Where(r => r.Value is not null).ToList();
        var pesRows = alive.ToLookup(r => r.Value!.PesId);
        var esRows = alive.ToLookup(r => r.Value!.EsId);
        foreach (var id in batch)
        {
            var survivor = merged[id];
            // OtherFeatureId is the ES on a PES-side row and the PES on an ES-side row.
            survivor.RelationsAsPes = pesRows[id].Select(r => ToDto<FeatureDetails.FeatureRelationshipAsPes>(r.Key, r.Value!, r.Value!.EsId)).ToList();
            survivor.RelationsAsEs = esRows[id].Select(r => ToDto<FeatureDetails.FeatureRelationshipAsEs>(r.Key, r.Value!, r.Value!.PesId)).ToList();
        }
    }

    /// <summary>A relation as both endpoints see it; <see cref="Content"/> is what the conflict rule and
    /// fingerprints compare.</summary>
    private sealed record RowValue(Guid PesId, Guid EsId, string Name, string Criteria, string Value,
        bool IsUserOverridden, Guid? BuildBatchId)
    {
        /// <summary>
        /// Content leaves out the endpoints and Name, which belong to the natural key, so two rows
        /// with the same ends, criteria and name but different values share a NaturalKey and differ
        /// in Content.
        /// </summary>
        public string Content => Canonical(new object?[] { Criteria, Value, IsUserOverridden, BuildBatchId });

        // The natural key for the relation: PES, ES, criteria and name.
        public string NaturalKey => $"{PesId}/{EsId}/{Criteria}/{Name}";
    }

    /// <summary>
    /// Gives each relation both endpoints: on the PES side the feature itself is PesId, and on the
    /// ES side it is EsId.
    /// </summary>
    private static IEnumerable<(Guid Id, RowValue Row)> RowsOf(FeatureDetails f, bool pesSide, bool esSide)
    {
        if (pesSide)
            foreach (var r in f.RelationsAsPes ?? [])
                yield return (r.Id, new RowValue(f.Id, r.OtherFeatureId, r.Name, r.Criteria, r.Value, r.IsUserOverridden, r.BuildBatchId));
        if (esSide)
            foreach (var r in f.RelationsAsEs ?? [])
                yield return (r.Id, new RowValue(r.OtherFeatureId, f.Id, r.Name, r.Criteria, r.Value, r.IsUserOverridden, r.BuildBatchId));
    }

    private static T ToDto<T>(Guid id, RowValue row, Guid other) where T : FeatureDetails.FeatureRelationship, new() =>
        new() { Id = id, Name = row.Name, Criteria = row.Criteria, Value = row.Value,
            OtherFeatureId = other, IsUserOverridden = row.IsUserOverridden, BuildBatchId = row.BuildBatchId };

    /// <summary>
    /// Keeps the stored row's endpoints and Name and takes only the Content fields from mine, so an
    /// edit cannot move a relation to other ends.
    /// </summary>
    private static RowValue Edited(RowValue stored, RowValue mine) => stored with
    {
        Criteria = mine.Criteria, Value = mine.Value,
        IsUserOverridden = mine.IsUserOverridden, BuildBatchId = mine.BuildBatchId,
    };

    /// <summary>
    /// Names the partner from the names map, falling back to a generic phrase when it is unknown or
    /// blank; note rows get their own wording, and the criteria is appended when present.
    /// </summary>
    private string RelationLabel(RowValue row, Guid partner)
    {
        var other = names.TryGetValue(partner, out var n) && !string.IsNullOrWhiteSpace(n) ? n : "another facility";
        if (row.Name == RelationshipTypeConstants.Note) return $"Relationship note with {other}";
        return string.IsNullOrEmpty(row.Criteria) ? $"Relationship with {other}" : $"Relationship with {other} ({row.Criteria})";
    }
}
