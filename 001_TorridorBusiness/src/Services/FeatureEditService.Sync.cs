using AutoMapper;
using Microsoft.Extensions.Options;
using NetTopologySuite;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using Torridor.Business.DTO.Criteria;
using Torridor.Business.DTO.Features;
using Torridor.Business.DomainEntities.Analysis;
using Torridor.Business.DomainEntities.Facilities;
using Torridor.Business.DomainEntities.PlacementAnalysis;
using Torridor.Business.Exceptions;
using Torridor.Common;
using Torridor.Common.Extensions;

namespace Torridor.Business.Services;

public partial class FeatureEditService : IFeatureEditService
{
    #region Public Methods

    public IEnumerable<MapFeature> AddRange(IEnumerable<FeatureDetails> templates, Guid HostProjectId, ISet<Guid>? touchedPartners = null, bool restoring = false)
    {
        var templateList = templates.ToList();
        // New rows use a client-generated id so a request can reference an entity created in the same request before the database assigns its key.
        templateList.ForEach(template =>
        {
            if (template.Id.IsEmpty()) template.Id = Guid.NewGuid();
        });
        var awaitedIds = templateList.Select(t => t.Id).ToList();
        // Ids must be unique within the batch and must not already exist in the store. For
        // example, two templates sharing one id, or one reusing a stored facility's id, reject the
        // whole request before anything is added.
        if ((awaitedIds.Distinct().Count() != awaitedIds.Count)
            || repository.Get<MapFeature>().Any(f => awaitedIds.Contains(f.Id)))
        {
            throw new TorridorValidationException("One or more facility ids in this request cannot be used.");
        }

        // Relations are normalised and checked for the whole batch before any feature is built, so
        // a bad relation fails the request with nothing added.
        NormaliseAndValidateRelations(templateList, HostProjectId);

        // Decide this batch's face reconciliation once, before we start, rather than working it out again for each row.
        var reconcileBatch = BeginFaceReconcile(templateList, HostProjectId, restoring);

        // Facilities within a project must have unique names. Track the names already used in the project and those claimed within this batch.
        var assignedNames = repository.Get<MapFeature>().Where(f => f.HostProjectId == HostProjectId && f.Name != null).Select(f => f.Name).ToList().ToHashSet();
        var result = new List<MapFeature>(templateList.Count);
        foreach (var template in templateList)
        {
            if (template.Id.IsEmpty()) template.Id = Guid.NewGuid();
            var feature = new MapFeature { Id = template.Id, ParentId = template.ParentId, HostProjectId = HostProjectId };
            SyncDetails(template, feature, assignedNames);
            SyncFaces(template, feature);
            SyncCats(template, feature);
            // This runs after SyncFaces and SyncCats, so it sees this feature's final faces and
            // categories.
            ReconcileFaceActivity(reconcileBatch, feature);
            SyncAttributes(template, feature);
            SyncExplosives(template, feature);
            SyncRelationsAsPes(template, feature, touchedPartners);
            SyncRelationsAsEs(template, feature, touchedPartners);
            SyncOperatingLineAssignments(template, feature);
            feature.EditTimestamp = DateTime.UtcNow;
            // Both timestamps take the same value, so a new facility starts with its analysis edit
            // time equal to its edit time.
            feature.AnalysisEditTimestamp = feature.EditTimestamp;
            // Reserve the name for the rest of this batch.
            if (!string.IsNullOrEmpty(feature.Name)) assignedNames.Add(feature.Name!);
            // The result holds what repository.Add returns rather than the local instance.
            result.Add(repository.Add(feature));
        }
        return result;
    }

    #region Synch Collections

    /// <summary>
    /// Syncs the details on a feature.
    /// </summary>
    /// <param name="template">The template with the latest data.</param>
    /// <param name="target">The original target object.</param>
    public void SyncDetails(FeatureDetails template, MapFeature target) => SyncDetails(template, target, null);

    /// <summary>
    /// Syncs the details on a feature.
    /// </summary>
    /// <param name="template">The template with the latest data.</param>
    /// <param name="target">The original target object.</param>
    private void SyncDetails(FeatureDetails template, MapFeature target, HashSet<string>? assignedNames)
    {
        // A null or empty WKT clears the shape. Any other text is parsed, and text that cannot be
        // read fails the sync.
        if (string.IsNullOrEmpty(template.wkt))
        {
            target.Shape = null;
        }
        else
        {
            target.Shape = shapeReader.Read(template.wkt);
        }

        target.LayerId = template.LayerId;
        // When the public overload is used, assignedNames is null, so only the names already in
        // the project are considered.
        target.Name = GetFeatureName(template, target.HostProjectId, assignedNames);
        target.FrontSide = template.FrontSide;
        target.Description = template.Description;
        target.Notes = template.Notes;
        target.SubmittalNotes = template.SubmittalNotes;
        // Normalised and validated before it reaches storage.
        template.FacilityNarrative = FacilityNarrativeLimits.NormaliseAndValidate(template.FacilityNarrative);
        target.FacilityNarrative = template.FacilityNarrative;
        // The label is checked against the current stored text, so this check has to run before
        // the assignment below replaces it.
        LabelFieldLimits.ValidateLabelText(template.LabelText, target.LabelText);
        target.LabelText = template.LabelText;
        // Serialise the client's style definition to the CustomStyle string. Null for features with no custom style.
        target.CustomStyle = template.CustomStyle == null ? null : template.CustomStyle!.SerializeFromObject<FacilityStyleDef>();
        // The layout id goes through LayoutIdInProject with the host project, rather than being
        // copied straight from the template.
        target.LayoutId = LayoutIdInProject(template.LayoutId, target.HostProjectId);
        target.LayoutHint = template.LayoutHint;
    }

    /// <summary>
    /// Syncs the cats in a feature.
    /// </summary>
    /// <param name="template">The template with the latest data.</param>
    /// <param name="target">The original target object.</param>
    public void SyncCats(FeatureDetails template, MapFeature target)
    {
        // A null list from the client is replaced with an empty one, so the sync always has two
        // lists to compare.
        if (template.Cats == null) template.Cats = new List<FeatureDetails.FeatureCatInfo>();
        if (target.Cats == null) target.Cats = new List<FeatureCat>();

        EntitySetUtils<FeatureDetails.FeatureCatInfo, FeatureCat, Guid>.SynchEntityLists(
            template.Cats, target.Cats,
            null, null,
            (item) => item.Id,
            (originalItem) => originalItem.Id,
            (deleted) => target.Cats.Remove(deleted),
            (added) =>
            {
                // A new category without an id gets one here. The new row carries that id, and so
                // does the template item that refers to it.
                if (added.Id.IsEmpty()) added.Id = Guid.NewGuid();
                var newCat = new FeatureCat()
                {
                    Id = added.Id,
                    Cat = added.Cat,
                    Criteria = added.Criteria,
                    Justification = added.Justification,
                    Notes = added.Notes,
                    HostFeatureId = target.Id,
                };
                target.Cats.Add(newCat);
                return newCat;
            },
            (source, b) =>
            {
                // Only Cat, Notes and Justification follow later edits. Criteria keeps the value
                // it had when the category was created.
                b.Cat = source.Cat;
                b.Notes = source.Notes;
                b.Justification = source.Justification;
            });
    }

    /// <summary>
    /// Syncs the faces in a feature.
    /// </summary>
    /// <param name="template">The template with the latest data.</param>
    /// <param name="target">The original target object.</param>
    public void SyncFaces(FeatureDetails template, MapFeature target)
    {
        // Null face lists become empty lists, so the deletion callback above is the one place a
        // removed face's results are cleared.
        if (template.Faces == null) template.Faces = new List<FeatureDetails.FeatureFaceInfo>();
        if (target.Faces == null) target.Faces = new List<FeatureFace>();

        EntitySetUtils<FeatureDetails.FeatureFaceInfo, FeatureFace, Guid>.SynchEntityLists(
            template.Faces, target.Faces,
            null, null,
            (item) => item.Id,
            (originalItem) => originalItem.Id,
            (deleted) =>
            {
                // The face's results are deleted while the face is still in the collection. Both
                // checks on a pair result match a face on either end, so a face that was only the
                // ES side also clears them.
                DeleteFaceResults(new List<Guid> { deleted.Id });
                target.Faces.Remove(deleted);
            },
            (added) =>
            {
                if (added.Id.IsEmpty()) added.Id = Guid.NewGuid();
                var newFace = new FeatureFace()
                {
                    Id = added.Id,
                    FaceType = added.FaceType,
                    Criteria = added.Criteria,
                    Name = added.Name,
                    LeftAngle = added.LeftAngle,
                    RightAngle = added.RightAngle,
                    LeftInset = added.LeftInset,
                    RightInset = added.RightInset,
                    XOffset = added.XOffset,
                    YOffset = added.YOffset,
                    Barricaded = added.Barricaded,
                    Included = added.Included,
                    CrownShape = !string.IsNullOrEmpty(added.CrownWkt) ? shapeReader.Read(added.CrownWkt) : null,
                    PesSearchZoneShape = !string.IsNullOrEmpty(added.PesSearchZoneWkt) ? shapeReader.Read(added.PesSearchZoneWkt) : null,
                    EsSearchZoneShape = !string.IsNullOrEmpty(added.EsSearchZoneWkt) ? shapeReader.Read(added.EsSearchZoneWkt) : null,
                    FaceShape = !string.IsNullOrEmpty(added.FaceWkt) ? shapeReader.Read(added.FaceWkt) : null,
                    Exposure = added.Exposure,
                    Segment = added.Segment,
                    SegmentIndex = added.SegmentIndex,
                    ParentFeatureId = target.Id,
                };
                target.Faces.Add(newFace);
                return newFace;
            },
            (updated, original) =>
            {
                original.LeftAngle = updated.LeftAngle;
                original.RightAngle = updated.RightAngle;
                original.LeftInset = updated.LeftInset;
                original.RightInset = updated.RightInset;
                original.XOffset = updated.XOffset;
                original.YOffset = updated.YOffset;
                original.Barricaded = updated.Barricaded;
                original.Included = updated.Included;
                // Every shape is fully replaced on update. An empty WKT here clears a shape that
                // was stored before.
                original.CrownShape = !string.IsNullOrEmpty(updated.CrownWkt) ? shapeReader.Read(updated.CrownWkt) : null;
                original.PesSearchZoneShape = !string.IsNullOrEmpty(updated.PesSearchZoneWkt) ? shapeReader.Read(updated.PesSearchZoneWkt) : null;
                original.EsSearchZoneShape = !string.IsNullOrEmpty(updated.EsSearchZoneWkt) ? shapeReader.Read(updated.EsSearchZoneWkt) : null;
                original.FaceShape = !string.IsNullOrEmpty(updated.FaceWkt) ? shapeReader.Read(updated.FaceWkt) : null;
                original.Exposure = updated.Exposure;
                original.SegmentIndex = updated.SegmentIndex;
                original.FaceType = updated.FaceType;
                original.Name = updated.Name;
                original.Criteria = updated.Criteria;
                original.Segment = updated.Segment;
            });
    }

    /// <summary>
    /// Deletes any stored analysis results belonging to the given faces and marks the affected placement analysis sets stale.
    /// </summary>
    /// <param name="faceIds">The faces whose results should be deleted.</param>
    private void DeleteFaceResults(List<Guid> faceIds)
    {
        // This query reaches e.Encumberance.PesFaceId and e.Encumberance.EsFaceId through the
        // navigation. It therefore runs before the EncumberanceResult rows themselves are deleted.
        repository.Delete(repository.Get<PesEsCalculationResult>().Where(e => faceIds.Contains(e.Encumberance.PesFaceId) || faceIds.Contains(e.Encumberance.EsFaceId)));
        repository.Delete(repository.Get<PlanningCalculationResult>().Where(e => faceIds.Contains(e.PesFaceId)));
        repository.Delete(repository.Get<EncumberanceResult>().Where(e => faceIds.Contains(e.PesFaceId) || faceIds.Contains(e.EsFaceId)));

        // The set ids come from the placement result rows, so they are read before those rows are
        // deleted below.
        var placementSetIds = repository.Get<PlacementCalculationResult>().Where(c => faceIds.Contains(c.OpposingFaceId)).Select(c => c.PlacementAnalysisSetId).Distinct().ToList();
        if (placementSetIds.Any())
        {
            foreach (var set in repository.Get<PlacementAnalysisSet>().Where(s => placementSetIds.Contains(s.Id)).ToList()) set.IsStale = true;
            repository.Delete(repository.Get<PlacementCalculationResult>().Where(c => faceIds.Contains(c.OpposingFaceId)));
            // This accumulates across every face deleted in the request, so all affected sets can
            // be reported together.
            stalePlacementSetIds.UnionWith(placementSetIds);
        }
    }

    /// <summary>
    /// Syncs the attributes in a feature.
    /// </summary>
    /// <param name="template">The template with the latest data.</param>
    /// <param name="target">The original target object.</param>
    public void SyncAttributes(FeatureDetails template, MapFeature target)
    {
        if (template.Attributes == null) template.Attributes = new List<FeatureDetails.FeatureAttribute>();
        if (target.Attributes == null) target.Attributes = new List<FeatureAttribute>();

        EntitySetUtils<FeatureDetails.FeatureAttribute, FeatureAttribute, Guid>.SynchEntityLists(
            template.Attributes, target.Attributes,
            null, null,
            (item) => item.Id,
            (originalItem) => originalItem.Id,
            (deleted) => target.Attributes.Remove(deleted),
            (added) =>
            {
                if (added.Id.IsEmpty()) added.Id = Guid.NewGuid();
                var newAttribute = new FeatureAttribute()
                {
                    Id = added.Id,
                    Criteria = added.Criteria,
                    Name = added.Name,
                    Value = added.Value,
                    HostFeatureId = target.Id,
                };
                target.Attributes.Add(newAttribute);
                return newAttribute;
            },
            (updated, original) =>
            {
                // Only Value follows later edits. Name and Criteria stay as they were when the
                // attribute was created.
                original.Value = updated.Value;
            });
    }

    /// <summary>
    /// Syncs a set of relationships for a Pes Feature.
    /// </summary>
    /// <param name="template">The template with the latest data.</param>
    /// <param name="target">The original target object.</param>
    public void SyncRelationsAsPes(FeatureDetails template, MapFeature target, ISet<Guid>? touchedPartners = null)
    {
        if (template.RelationsAsPes == null) template.RelationsAsPes = new List<FeatureDetails.FeatureRelationshipAsPes>();
        if (target.RelationsAsPes == null) target.RelationsAsPes = new List<FeatureRelationship>();

        EntitySetUtils<FeatureDetails.FeatureRelationshipAsPes, FeatureRelationship, Guid>.SynchEntityLists(
            template.RelationsAsPes, target.RelationsAsPes,
            null, null,
            (item) => item.Id,
            (originalItem) => originalItem.Id,
            (deleted) =>
            {
                // The ES partner is recorded before the row is removed, so it can be found again
                // from touchedPartners later.
                touchedPartners?.Add(deleted.EsId);
                target.RelationsAsPes.Remove(deleted);
                // The row is deleted from the store as well as from this collection. Removing it
                // from the collection alone would only detach this end.
                repository.Delete(deleted);
            },
            (added) =>
            {
                if (added.Id.IsEmpty()) added.Id = Guid.NewGuid();
                // A row already tracked (written from the other end in this request) is checked and attached rather than added again.
                touchedPartners?.Add(added.OtherFeatureId);
                // When both features in one request list the same relationship id, the first side
                // to sync creates the row and the second side finds it tracked here. Without this
                // lookup the second side would add a second entity with the same key.
                var tracked = repository.FindTracked<FeatureRelationship>(r => r.Id == added.Id);
                if (tracked != null)
                {
                    // On the PES side the far end is EsId and the end being filled in is PesId.
                    // SyncRelationsAsEs passes the same two ends the other way round.
                    AssertStitchable(tracked, added, tracked.EsId, tracked.PesId, target.Id);
                    if (!target.RelationsAsPes.Contains(tracked)) target.RelationsAsPes.Add(tracked);
                    // Setting the navigation as well as the collection keeps both ends of the
                    // tracked row pointing at this feature before it is saved.
                    tracked.Pes = target;
                    return tracked;
                }
                var newRelationship = new FeatureRelationship()
                {
                    Id = added.Id,
                    Criteria = added.Criteria,
                    Name = added.Name,
                    Value = added.Value,
                    EsId = added.OtherFeatureId,
                    PesId = target.Id,
                    IsUserOverridden = added.IsUserOverridden,
                    BuildBatchId = added.BuildBatchId,
                };
                // The row is added to the store and linked to this feature. When the ES side runs
                // later in the same request, its tracked lookup finds this row.
                repository.Add(newRelationship);
                if (!target.RelationsAsPes.Contains(newRelationship)) target.RelationsAsPes.Add(newRelationship);
                newRelationship.Pes = target;
                return newRelationship;
            },
            // Only an actual change marks the partner as touched.
            (updated, original) =>
            {
                // The ES partner is recorded only when a field really changed. A resend with the
                // same values leaves touchedPartners as it was.
                if (ApplyRelationUpdate(updated, original)) touchedPartners?.Add(original.EsId);
            });
    }

    /// <summary>
    /// Syncs a set of relationships for an Es Feature.
    /// </summary>
    /// <param name="template">The template with the latest data.</param>
    /// <param name="target">The original target object.</param>
    public void SyncRelationsAsEs(FeatureDetails template, MapFeature target, ISet<Guid>? touchedPartners = null)
    {
        if (template.RelationsAsEs == null) template.RelationsAsEs = new List<FeatureDetails.FeatureRelationshipAsEs>();
        if (target.RelationsAsEs == null) target.RelationsAsEs = new List<FeatureRelationship>();

        EntitySetUtils<FeatureDetails.FeatureRelationshipAsEs, FeatureRelationship, Guid>.SynchEntityLists(
            template.RelationsAsEs, target.RelationsAsEs,
            null, null,
            (item) => item.Id,
            (originalItem) => originalItem.Id,
            (deleted) =>
            {
                // The PES partner is recorded before the row is removed and deleted.
                touchedPartners?.Add(deleted.PesId);
                target.RelationsAsEs.Remove(deleted);
                repository.Delete(deleted);
            },
            (added) =>
            {
                if (added.Id.IsEmpty()) added.Id = Guid.NewGuid();
                // Mirror SyncRelationsAsPes — attach a row already tracked from the other end instead of adding it again.
                touchedPartners?.Add(added.OtherFeatureId);
                var tracked = repository.FindTracked<FeatureRelationship>(r => r.Id == added.Id);
                if (tracked != null)
                {
                    AssertStitchable(tracked, added, tracked.PesId, tracked.EsId, target.Id);
                    if (!target.RelationsAsEs.Contains(tracked)) target.RelationsAsEs.Add(tracked);
                    tracked.Es = target;
                    return tracked;
                }
                var newRelationship = new FeatureRelationship()
                {
                    Id = added.Id,
                    Criteria = added.Criteria,
                    Name = added.Name,
                    Value = added.Value,
                    PesId = added.OtherFeatureId,
                    EsId = target.Id,
                    IsUserOverridden = added.IsUserOverridden,
                    BuildBatchId = added.BuildBatchId,
                };
                repository.Add(newRelationship);
                if (!target.RelationsAsEs.Contains(newRelationship)) target.RelationsAsEs.Add(newRelationship);
                newRelationship.Es = target;
                return newRelationship;
            },
            (updated, original) =>
            {
                // The PES partner is recorded here only when ApplyRelationUpdate reports a real
                // change.
                if (ApplyRelationUpdate(updated, original)) touchedPartners?.Add(original.PesId);
            });
    }

    /// <summary>
    /// Throws unless a tracked relationship the client sent keeps its other end and type, and the end being set is either unset or the target feature.
    /// </summary>
    private static void AssertStitchable(FeatureRelationship existing, FeatureDetails.FeatureRelationship added, Guid oppositeEnd, Guid endBeingSet, Guid targetId)
    {
        // The row's far end must still point at the feature the client names as the other end, and
        // the relation type must not change. The end being filled in may be empty (the other side
        // created the row earlier in this request) or already this feature. Anything else would
        // move an existing row onto a different pair, so it is rejected.
        if (oppositeEnd != added.OtherFeatureId || (!endBeingSet.IsEmpty() && endBeingSet != targetId) || !string.Equals(existing.Name, added.Name, StringComparison.Ordinal))
        {
            throw new TorridorValidationException("One or more relationship rows in this request cannot be used.");
        }
    }

    /// <summary>
    /// Applies an updated relationship and reports whether anything actually changed. A change of type (`Name`) is rejected.
    /// </summary>
    private static bool ApplyRelationUpdate(FeatureDetails.FeatureRelationship updated, FeatureRelationship original)
    {
        if (!string.Equals(original.Name, updated.Name, StringComparison.Ordinal))
        {
            throw new TorridorValidationException("A relationship's type cannot be changed.");
        }
        // The change is worked out before any field is overwritten, because afterwards original
        // and updated would always match.
        var changed = !string.Equals(original.Value, updated.Value, StringComparison.Ordinal)
            || !string.Equals(original.Criteria, updated.Criteria, StringComparison.Ordinal)
            || original.IsUserOverridden != updated.IsUserOverridden
            || original.BuildBatchId != updated.BuildBatchId;
        // Name already equals updated.Name at this point, since a differing Name threw above.
        original.Name = updated.Name;
        original.Value = updated.Value;
        original.Criteria = updated.Criteria;
        original.IsUserOverridden = updated.IsUserOverridden;
        original.BuildBatchId = updated.BuildBatchId;
        return changed;
    }

    #endregion

    #endregion
}
