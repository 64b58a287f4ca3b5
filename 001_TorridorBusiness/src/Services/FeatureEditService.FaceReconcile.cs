/*
 * Reconciles a facility's faces against the snapshot of its faces held in a FaceReconcileBatch,
 * then turns the outcome into result purges and cleared analysis timestamps. KeepDefaultFaceIds
 * works on posted details and gives new default faces the ids of unposted old default faces on the
 * same side. ReconcileFaceActivity runs for one feature at a time: it validates face types, resets
 * state when a criteria's side scheme changes, names and checks sides, and records purge ids,
 * barricade changes, stale features and newly active faces in the batch. CompleteFaceReconcile
 * then uses those collected sets to delete results and clear AnalysisTimestamp on the stale
 * features and their partners.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Torridor.Business.Analysis;
using Torridor.Business.DomainEntities.Facilities;
using Torridor.Business.DTO;
using Torridor.Business.DTO.Analysis;
using Torridor.Business.DTO.Features;
using Torridor.Business.DTO.Projects;
using Torridor.Business.Exceptions;
using Torridor.Common.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;


namespace Torridor.Business.Services;

public partial class FeatureEditService : IFeatureEditService
{
    /// <summary>
    /// Gives id-less posted default faces the id of an old default face with the same criteria and
    /// side that the post left out, so the old face keeps its identity. It does nothing when no
    /// faces were posted, the feature has no snapshot, or every old default face was posted back.
    /// </summary>
    private void KeepDefaultFaceIds(FeatureDetails template,
        FaceReconcileBatch batch)
    {
        if (template.Faces == null
            || !batch.Before.TryGetValue(template.Id,
                out var before))
            return;

        // Ids the client sent back; old default faces outside this set are the only candidates for
        // reuse.
        var postedIds = template.Faces.Where(f
                => !f.Id.IsEmpty())
            .Select(f => f.Id).ToHashSet();
        var surplus = before.Faces.Values.Where(f
                => f.FaceType == FeatureFace.FacilityFaceType.Default
                && !postedIds.Contains(f.Id))
            .ToList();
        if (!surplus.Any())
            return;

        // When the post carries no cats, the old cats stand, so every scheme counts as unchanged.
        var cats = template.Cats == null
            ? before.Cats
            : template.Cats.Select(c => new FeatureCat
            {
                Criteria = c.Criteria, Cat = c.Cat
            }).ToList();
        foreach (var criterionGroup in template.Faces
            .Where(f => f.FaceType
                == FeatureFace.FacilityFaceType.Default)
            .GroupBy(f => f.Criteria)
            .ToList())
        {
            var scheme = FaceApplicability.SchemeFor(before.Cats,
                criterionGroup.Key, criteriaDictionary);
            // If a criteria's side scheme differs between old and posted cats, the old sides no
            // longer line up, so that group gets no ids.
            if (!SameScheme(before.Cats, cats,
                criterionGroup.Key))
                continue;

            var legacyDoorGroup = IsLegacyDoorGroup(criterionGroup
                .Select(f => f.Segment).ToList(), scheme);
            foreach (var face in criterionGroup.Where(f
                => f.Id.IsEmpty()))
            {
                // In a legacy door group, segment 2 maps to old side 1. For example, a posted face
                // on segment 2 takes the id of an unposted old default face on segment 1.
                var side = legacyDoorGroup && face.Segment == 2
                    ? 1
                    : face.Segment;
                var matched = surplus.FirstOrDefault(f
                    => f.Criteria == face.Criteria
                    && f.Segment == side);
                if (matched == null)
                    continue;

                // The match leaves surplus, so each old id is given to one face only. An Included
                // value the post did not set is taken from the old face.
                face.Id = matched.Id;
                face.Included ??= matched.Included;
                surplus.Remove(matched);
            }
        }
    }

    /// <summary>
    /// True only when the new scheme is a perimeter scheme that still has the custom face's
    /// segment, so that side survives a scheme change.
    /// </summary>
    private static bool KeepsSideInto(SideScheme newScheme,
        FeatureFace face)
        => newScheme is { IsPerimeter: true }
        && face.FaceType
            == FeatureFace.FacilityFaceType.CustomSegment
        && newScheme.HasSide(face.Segment);

    /// <summary>
    /// Returns true when the feature must be treated as changed for analysis. This happens when it
    /// has no snapshot, when it is stale, or when any face geometry fails GeomsValid. The batch
    /// sets it fills are read later by CompleteFaceReconcile.
    /// </summary>
    public bool ReconcileFaceActivity(FaceReconcileBatch batch,
        MapFeature target)
    {
        var faces = target.Faces
            ?? new List<FeatureFace>();
        var cats = target.Cats
            ?? new List<FeatureCat>();
        batch.Before.TryGetValue(target.Id, out var before);

        foreach (var incoming in faces)
        {
            var old = OwnedFace(incoming);
            // An undefined face type is accepted only when the stored face already had that same
            // value, so such faces can be saved back unchanged but not created.
            if (!Enum.IsDefined(incoming.FaceType))
            {
                if (old == null
                    || old.FaceType != incoming.FaceType)
                    throw new TorridorValidationException(
                        "A facility face has an unknown face " +
                        "type.");
            }
            if (old != null
                && old.FaceType
                    == FeatureFace.FacilityFaceType.Default
                != (incoming.FaceType
                    == FeatureFace.FacilityFaceType.Default))
            {
                throw new TorridorValidationException(
                    "A default face cannot become a custom " +
                    "face, or a custom face a default " +
                    "one.");
            }
        }

        var opened = false;
        if (before != null)
        {
            // Checks each criteria used by the faces. Where the old and new side schemes both
            // exist but differ in Code, the sides are re-based and the feature becomes stale.
            foreach (var criteria in faces
                .Where(f => f.Criteria != null)
                .Select(f => f.Criteria).Distinct().ToList())
            {
                var beforeCode = FaceApplicability.SchemeFor(
                    before.Cats, criteria, criteriaDictionary)?.Code;
                var afterScheme = SchemeFor(criteria);
                var afterCode = afterScheme?.Code;
                if (beforeCode == null || afterCode == null
                    || beforeCode == afterCode)
                    continue;

                opened = true;
                foreach (var face in faces.Where(f
                    => f.Criteria == criteria).ToList())
                {
                    var oldFace = OwnedFace(face);
                    if (oldFace == null)
                        continue;

                    if (face.FaceType
                        == FeatureFace.FacilityFaceType.Default)
                    {
                        // Results stored for a default face that was active are purged, because
                        // its side now means something else.
                        if (before.Active.Contains(face.Id))
                            batch.PurgeFaceIds.Add(face.Id);
                        if (!batch.StoredState)
                        {
                            // Unless state is being stored as it is, values the client left as
                            // they were fall back to null (Included) or false (Barricaded) under
                            // the new scheme.
                            if (face.Included
                                == oldFace.Included)
                                face.Included = null;
                            if (face.Barricaded == true
                                && oldFace.Barricaded == true)
                                face.Barricaded = false;
                        }
                    }
                    else if (!batch.StoredState
                        && face.Segment == oldFace.Segment
                        && !KeepsSideInto(afterScheme, face))
                        face.Segment = null;
                }
            }
        }

        RemapLegacyDoorFaces(faces, SchemeFor);

        foreach (var face in faces)
        {
            var scheme = SchemeFor(face.Criteria);
            if (face.FaceType
                == FeatureFace.FacilityFaceType.Default)
            {
                // Default faces take their name from the scheme's side name; custom faces on a
                // side the scheme lacks lose the segment.
                if (scheme != null
                    && scheme.HasSide(face.Segment))
                    face.Name = scheme.SideName(face.Segment);
            }
            else if (scheme != null
                && face.Segment != null
                && !scheme.HasSide(face.Segment))
                face.Segment = null;
            face.Name = NormaliseFaceName(face.Name);
        }

        if (!batch.Restoring)
        {
            // Restores skip these checks. Otherwise only new faces, or faces whose criteria or
            // segment moved, must use one of the feature's cats and, for defaults, a real side.
            var allowed = cats.Select(c => c.Criteria)
                .ToHashSet();
            foreach (var face in faces.Where(ChangedOrNew))
            {
                if (face.Criteria != null
                    && !allowed.Contains(face.Criteria))
                    throw new TorridorValidationException(
                        "A facility face must use one of the " +
                        "facility's criteria.");

                var scheme = SchemeFor(face.Criteria);
                if (face.FaceType
                        == FeatureFace.FacilityFaceType.Default
                    && scheme != null
                    && !scheme.HasSide(face.Segment))
                    throw new TorridorValidationException(
                        "A default face must be a side of its " +
                        "criteria's segmentation.");
            }

            // Checks all default faces, not only changed ones: two on the same (criteria, segment)
            // pair are rejected.
            if (faces
                .Where(f => f.FaceType
                    == FeatureFace.FacilityFaceType.Default)
                .GroupBy(f => (f.Criteria, f.Segment))
                .Any(g => g.Count() > 1))
                throw new TorridorValidationException(
                    "A facility can have only one default face " +
                    "per side.");
        }

        // A feature with no snapshot has nothing to compare against, so it always counts as
        // changed.
        if (before == null)
            return true;

        // Barricade state counts as changed if any face differs from its stored value (null counts
        // as false), or if a barricaded old face was dropped.
        if (faces.Any(f => f.Barricaded.GetValueOrDefault()
                != (OwnedFace(f)?.Barricaded).GetValueOrDefault())
            || before.Faces.Values.Any(o
                => o.Barricaded.GetValueOrDefault()
                && !faces.Any(f => f.Id == o.Id)))
            batch.BarricadeChangedIds.Add(target.Id);

        var afterActive = FaceApplicability.ActiveFaceIds(faces,
            cats, criteriaDictionary);
        var removedDefaults = before.Faces.Keys.Where(id
                => before.Faces[id].FaceType
                    == FeatureFace.FacilityFaceType.Default
                && !faces.Any(f
                    => f.Id == id
                    && f.FaceType
                        == FeatureFace.FacilityFaceType.Default))
            .ToList();
        // A posted id that this feature did not own before has its results purged.
        batch.PurgeFaceIds.AddRange(faces
            .Where(f => !f.Id.IsEmpty() && OwnedFace(f) == null)
            .Select(f => f.Id));
        // Stale when a scheme changed, a default face was removed, the active set differs (for
        // example, {A,B} before and {A} after), or a face goes from not included to included.
        var stale = opened
            || removedDefaults.Any()
            || !before.Active.SetEquals(afterActive)
            || faces.Any(f => !f.Id.IsEmpty()
                && f.Included == true
                && OwnedFace(f) is { } old
                && !old.Included.GetValueOrDefault());
        if (stale)
        {
            target.AnalysisTimestamp = null;
            batch.StaleFeatureIds.Add(target.Id);
            // Gained faces are owned, included (the posted value, or the stored one if unset) and
            // active now but not before. They are grouped by HostProjectId for the partner search.
            var gained = faces
                .Where(f => !f.Id.IsEmpty()
                    && OwnedFace(f) is { } owned
                    && (f.Included ?? owned.Included) == true
                    && afterActive.Contains(f.Id)
                    && !before.Active.Contains(f.Id))
                .ToList();
            if (gained.Any())
            {
                if (!batch.GainedFaces.TryGetValue(
                    target.HostProjectId, out var list))
                    batch.GainedFaces[target.HostProjectId]
                        = list = [];
                list.AddRange(gained);
            }
        }

        return stale || faces.Any(f => !criteriaDictionary.GeomsValid(f.FaceShape,
            f.CrownShape));

        // The local functions read before and cats as captured above; OwnedFace returns null for
        // new faces and when there is no snapshot.
        FeatureFace OwnedFace(FeatureFace face)
            => before != null
                && before.Faces.TryGetValue(face.Id, out var owned)
                ? owned
                : null;

        SideScheme SchemeFor(string criteria)
            => FaceApplicability.SchemeFor(cats, criteria, criteriaDictionary);

        bool ChangedOrNew(FeatureFace face)
            => OwnedFace(face) is not { } owned
                || owned.Criteria != face.Criteria
                || owned.Segment != face.Segment;
    }

    /// <summary>
    /// Runs after every feature in the batch has been reconciled. Purged results are deleted first,
    /// then barricade partners are stamped, and finally stale features and partners reached by
    /// gained faces lose their analysis timestamp.
    /// </summary>
    public async Task CompleteFaceReconcile(
        FaceReconcileBatch batch,
        ISet<Guid> touchedPartners)
    {
        if (batch.PurgeFaceIds.Any())
        {
            DeleteFaceResults(batch.PurgeFaceIds.Distinct()
                .ToList());
            await repository.SaveChangesAsync();
        }

        // Partners of features whose barricades changed are added to StampIds and to
        // touchedPartners when a set was given; this happens even when nothing is stale.
        var barricadePes = batch.BarricadeChangedIds.SelectMany(id
            => batch.PartnerPes.TryGetValue(
                id, out var pes)
                ? (IEnumerable<Guid>)pes
                : Enumerable.Empty<Guid>()).ToHashSet();
        batch.StampIds.UnionWith(barricadePes);
        touchedPartners?.UnionWith(barricadePes);
        if (!batch.StaleFeatureIds.Any())
            return;

        // Partners come from PartnerPes of stale features and from features that gained faces
        // reach. Stale features are then removed from the set so each id is handled once.
        var partners = batch.StaleFeatureIds.SelectMany(id
            => batch.PartnerPes.TryGetValue(id, out var pes)
                ? pes : Enumerable.Empty<Guid>())
            .ToHashSet();
        foreach (var (peId, gained) in batch.GainedFaces)
            partners.UnionWith(PesFacesReaching(peId, gained,
                false).Select(f => f.Item1));
        partners.ExceptWith(batch.StaleFeatureIds);

        var ids = batch.StaleFeatureIds.Concat(partners)
            .ToArray();
        // Tracked copies are cleared too, so in-memory entities agree with the SQL update below.
        foreach (var id in partners)
        {
            var tracked = repository.FindTracked<MapFeature>(f
                => f.Id == id);
            if (tracked != null)
                tracked.AnalysisTimestamp = null;
        }
        await repository.SaveChangesAsync();
        // A single statement clears the timestamp for all stale and partner ids, including rows
        // that are not tracked.
        await repository.ExecuteSql(
            "update \"MapFeatures\" set \"AnalysisTimestamp\" = null where \"Id\" = ANY({0})",
            ids);
        touchedPartners?.UnionWith(partners);
    }
}
