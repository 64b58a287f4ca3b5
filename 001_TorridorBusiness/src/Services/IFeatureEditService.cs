using Torridor.Business.DomainEntities.Facilities;
using Torridor.Business.DTO.Features;

namespace Torridor.Business.Services
{
    /// <summary>
    /// Possible verdicts from a PES classification. <see cref="Pes"/> means a PES CAT that meets PES
    /// criteria; <see cref="NotPes"/> means a PES CAT that does NOT meet PES criteria;
    /// <see cref="UnknownCat"/> means no CAT is known at the placement; <see cref="UnknownCriteria"/>
    /// means the criterion has not been answered yet.
    /// </summary>
    public enum PesVerdict
    {
        /// <summary>
        /// Each value is one verdict; a classifier returns exactly one of these four for a
        /// placement.
        /// </summary>
        Pes,
        NotPes,
        /// <summary>
        /// Distinct from NotPes: here there is no CAT to test, not a CAT that failed its criteria.
        /// </summary>
        UnknownCat,
        /// <summary>
        /// The CAT is known but its criterion is unanswered, so neither Pes nor NotPes can be
        /// decided yet.
        /// </summary>
        UnknownCriteria
    }

    /// <summary>
    /// Every Sync method copies one slice of a FeatureDetails payload onto a tracked MapFeature.
    /// The Relations and OperatingLine variants full-replace, so rows absent from the payload are
    /// removed, not kept. Callers collect the ids of partner features whose rows changed in
    /// touchedPartners, which is why both relation syncs and RemoveRange accept the same optional
    /// set. ValidateLayers and ValidateRelationPartners run over the whole template set before
    /// AddRange so that one bad template fails the batch before any write. The face-reconcile trio
    /// is a bracket: BeginFaceReconcile, then ReconcileFaceActivity for each feature, then
    /// CompleteFaceReconcile once, after which TakeStalePlacementSetIds reports the placement sets
    /// that pass left stale.
    /// </summary>
    public interface IFeatureEditService
    {
        /// <summary>
        /// Format template for new feature numbering (e.g. "P-001", "F{#}", "F{####}").
        /// </summary>
        string FeatureNumberingFormat { get; set; }
        /// <summary>The default name of a new feature, derived from <see cref="FeatureNumberingFormat"/>.</summary>
        string GetDefaultName();
        /// <summary>
        /// Writes the detail properties from the payload onto the target.
        /// </summary>
        void SyncDetails(FeatureDetails template, MapFeature target);
        /// <summary>
        /// Rebuilds the target's faces from the template.
        /// </summary>
        void SyncFaces(FeatureDetails template, MapFeature target);
        /// <summary>
        /// Writes the core feature attributes from the payload onto the target.
        /// </summary>
        void SyncAttributes(FeatureDetails template, MapFeature target);
        /// <summary>
        /// Replaces the target's control-affecting-templates from the payload.
        /// </summary>
        void SyncCats(FeatureDetails template, MapFeature target);
        /// <summary>Writes the attributes of a sited explosive from the payload.</summary>
        void SyncExplosiveAttributes(FeatureDetails.FeatureExplosive template, SitedExplosive target);
        /// <summary>
        /// Replaces the target's sited explosives from the payload.
        /// </summary>
        void SyncExplosives(FeatureDetails template, MapFeature target);
        /// <summary>
        /// Full-replaces the target's relation-as-PES rows from the payload.
        /// </summary>
        void SyncRelationsAsPes(FeatureDetails template, MapFeature target, System.Collections.Generic.ISet<System.Guid>? touchedPartners = null);
        /// <summary>
        /// Full-replaces the target's relation-as-exposed-site rows from the payload.
        /// </summary>
        void SyncRelationsAsEs(FeatureDetails template, MapFeature target, System.Collections.Generic.ISet<System.Guid>? touchedPartners = null);
        /// <summary>
        /// Full-replaces the target's operating-line assignments from the payload.
        /// </summary>
        void SyncOperatingLineAssignments(FeatureDetails template, MapFeature target);
        /// <summary>
        /// Validates the relation partners of the templates against the host project.
        /// </summary>
        void ValidateRelationPartners(System.Collections.Generic.IEnumerable<FeatureDetails> templates, System.Guid hostProjectId);
        /// <summary>
        /// Optionally drops self-relations from the templates, then validates the relation partners.
        /// </summary>
        void NormaliseAndValidateRelations(System.Collections.Generic.IEnumerable<FeatureDetails> templates, System.Guid hostProjectId, bool dropSelfRelations = false);
        /// <summary>
        /// Creates and syncs features for a template set and returns them.
        /// </summary>
        System.Collections.Generic.IEnumerable<MapFeature> AddRange(System.Collections.Generic.IEnumerable<FeatureDetails> templates, System.Guid HostProjectId, System.Collections.Generic.ISet<System.Guid>? touchedPartners = null, bool restoring = false);
        /// <summary>Validates layer resolution per template before any writes.</summary>
        void ValidateLayers(System.Collections.Generic.IEnumerable<FeatureDetails> templates, System.Guid hostProjectId);
        /// <summary>Removes map features by ID.</summary>
        void RemoveRange(System.Collections.Generic.IEnumerable<System.Guid> featureIds, System.Collections.Generic.ISet<System.Guid>? touchedPartners = null);
        /// <summary>
        /// Removes a layer.
        /// </summary>
        void RemoveLayer(System.Guid layerId);

        /// <summary>
        /// Placement analysis sets that went stale under the last <see cref="ReconcileFaceActivity"/> pass.
        /// </summary>
        System.Collections.Generic.IReadOnlyCollection<System.Guid> TakeStalePlacementSetIds();

        /// <summary>
        /// Opens a face-activity reconcile batch for the templates of a host project.
        /// </summary>
        FaceReconcileBatch BeginFaceReconcile(System.Collections.Generic.IEnumerable<FeatureDetails> templates, System.Guid hostProjectId, bool restoring = false, bool storedState = false);

        /// <summary>
        /// Reconciles a feature's relation activity against its current faces within the batch
        /// opened by <see cref="BeginFaceReconcile"/>.
        /// </summary>
        bool ReconcileFaceActivity(FaceReconcileBatch batch, MapFeature target);

        /// <summary>
        /// Closes a reconcile batch. Records every touched host into <paramref name="touchedPartners"/>.
        /// </summary>
        System.Threading.Tasks.Task CompleteFaceReconcile(FaceReconcileBatch batch, System.Collections.Generic.ISet<System.Guid> touchedPartners);

        /// <summary>
        /// The PES features of a project that reach the given faces.
        /// </summary>
        System.Collections.Generic.List<(System.Guid PesId, string Criteria)> PesFacesReaching(System.Guid projectId, System.Collections.Generic.IReadOnlyCollection<FeatureFace> faces, bool unanalyzedOnly = false);

        /// <summary>The navigation paths loaded with a feature's full details.</summary>
        System.Collections.Generic.IEnumerable<string> FeatureDetailRelations { get; }

        /// <summary>The navigation paths to load for the requested include set.</summary>
        System.Collections.Generic.List<string> BuildIncludes(FeatureInclude Including);
    }

    /// <summary>Which label-configuration field a write targets.</summary>
    public enum LabelConfigLocation
    {
        /// <summary>Base label values on the feature.</summary>
        FeatureLabels,
        /// <summary>Per-feature, per-layer override values.</summary>
        LayerStyles
    }
}
