/*
 * Defines the feature and layout payloads used for reading and editing. FeatureDetails extends
 * FeatureInfo with cats, attributes, explosives, faces, PES and ES relationships, a WKT geometry
 * and display fields, and nests those item types. An edit travels as a FeatureEdit, which pairs
 * the new feature with an optional Base copy, alongside ConflictResolution entries keyed by
 * feature id and key. EditLayoutRequest bundles edits, adds, deletes and resolutions for one
 * layout, and EditLayoutResult returns the layout with what was updated, added and deleted.
 * FeatureInfo, LayoutDetails and the nested item types derive from VersionableInfo.
 */
namespace Torridor.Business.DTO.Features;

public class FeatureInfo : VersionableInfo
{
    public Guid LayerId { get; set; }
    public string Name { get; set; }
}

public class LayoutDetails : VersionableInfo
{
    public string Kind { get; set; }
    public string Name { get; set; }
    public string Spec { get; set; }
}

public class EditLayoutRequest
{
    /// <summary>
    /// Nullable, so a request may name no existing layout.
    /// </summary>
    public Guid? LayoutId { get; set; }
    public string Kind { get; set; }
    public string Name { get; set; }
    public string Spec { get; set; }
    public List<FeatureEdit> Edits { get; set; }
    public List<ConflictResolution> Resolutions { get; set; }
    public List<FeatureDetails> Adds { get; set; }
    public List<Guid> Deletes { get; set; }
    public string BaseName { get; set; }
    /// <summary>Target layer for a partner member installed via the base grid row — the only identity
    /// needed to create it, since the base is one feature expanded (member names + attrs derive).</summary>
    public string BaseTargetLayerId { get; set; }
    /// <summary>
    /// Keyed by string; since a Dictionary cannot hold a key twice, each key carries one value.
    /// </summary>
    public Dictionary<string, string> BaseCats { get; set; }
}

public class EditLayoutResult
{
    public LayoutDetails Layout { get; set; }
    public List<FeatureDetails> Updated { get; set; }
    public List<FeatureDetails> Added { get; set; }
    public List<Guid> Deleted { get; set; }
}

public class LayoutListItem
{
    public Guid Id { get; set; }
    public string Kind { get; set; }
    public string Name { get; set; }
    public int MemberCount { get; set; }
}

public class DeleteLayoutResult
{
    public Guid LayoutId { get; set; }
    public List<Guid> MemberIds { get; set; }
}

public class FeatureDetails : FeatureInfo
{
    /// <summary>
    /// None of these lists has an initializer, so each stays null until it is set; only
    /// OperatingLineIds is declared nullable.
    /// </summary>
    public List<FeatureDetails.FeatureCatInfo> Cats { get; set; }
    public List<FeatureDetails.FeatureAttribute> Attributes { get; set; }
    public List<FeatureDetails.FeatureExplosive> Explosives { get; set; }
    public List<FeatureDetails.FeatureFaceInfo> Faces { get; set; }
    public List<FeatureDetails.FeatureRelationshipAsPes> RelationsAsPes { get; set; }
    public List<FeatureDetails.FeatureRelationshipAsEs> RelationsAsEs { get; set; }
    public List<Guid>? OperatingLineIds { get; set; }
    public string wkt { get; set; }
    public string? Description { get; set; }
    public string? Notes { get; set; }
    public string? SubmittalNotes { get; set; }
    public string? FacilityNarrative { get; set; }
    public string? LabelText { get; set; }
    public int? FrontSide { get; set; }
    public FacilityStyleDef? CustomStyle { get; set; }
    public Guid? LayoutId { get; set; }
    /// <summary>Transient only — which base to install a Partner member as (set by the operating-line bulk assign). Never a column.</summary>
    public string? LayoutHint { get; set; }
    /// <summary>
    /// Three separate nullable timestamps, so any of them may be absent independently of the
    /// others.
    /// </summary>
    public DateTime? AnalysisTimestamp { get; set; }
    public DateTime? EditTimestamp { get; set; }
    public DateTime? AnalysisEditTimestamp { get; set; }

    public class FeatureFaceInfo : VersionableInfo
    {
        public string Name { get; set; }
        /// <summary>
        /// Uses the domain entity's enum directly, so face type values match the domain without
        /// mapping.
        /// </summary>
        public DomainEntities.Facilities.FeatureFace.FacilityFaceType FaceType { get; set; }
        public string Criteria { get; set; }
        public int? Segment { get; set; }
        public float? LeftAngle { get; set; }
        public float? RightAngle { get; set; }
        public float? LeftInset { get; set; }
        public float? RightInset { get; set; }
        public int? SegmentIndex { get; set; }
        public float? XOffset { get; set; }
        public float? YOffset { get; set; }
        public string FaceWkt { get; set; }
        public string CrownWkt { get; set; }
        public string PesSearchZoneWkt { get; set; }
        public string EsSearchZoneWkt { get; set; }
        /// <summary>
        /// Nullable booleans give three states, so null stays distinct from an explicit false.
        /// </summary>
        public bool? Barricaded { get; set; }
        public bool? Included { get; set; }
        public DomainEntities.Facilities.FeatureFace.SegmentExposure Exposure { get; set; }
    }

    public class FeatureCatInfo : VersionableInfo
    {
        public string Cat { get; set; }
        public string Criteria { get; set; }
        public string Justification { get; set; }
        public string Notes { get; set; }
    }

    public class FeatureAttribute : VersionableInfo
    {
        public string Criteria { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// Unlike FeatureAttribute, this item carries no Criteria, only a name and a value.
    /// </summary>
    public class ExplosiveAttribute : VersionableInfo
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class FeatureExplosive : VersionableInfo
    {
        public string Criteria { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public List<FeatureDetails.ExplosiveAttribute> Attributes { get; set; }
    }

    /// <summary>
    /// The direction of a relationship is carried by its subclass alone, AsPes or AsEs, which
    /// select the FeatureDetails list it sits in. OtherFeatureId names the feature at the other
    /// end.
    /// </summary>
    public abstract class FeatureRelationship : VersionableInfo
    {
        public string Criteria { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public Guid OtherFeatureId { get; set; }
        public bool IsUserOverridden { get; set; }
        /// <summary>
        /// Nullable, so relationships made outside any build have no batch id.
        /// </summary>
        public Guid? BuildBatchId { get; set; }
    }

    public class FeatureRelationshipAsPes : FeatureRelationship { }

    public class FeatureRelationshipAsEs : FeatureRelationship { }
}

public class FeatureEdit
{
    public FeatureDetails Feature { get; set; }
    /// <summary>
    /// The optional Base copy travels with the edited feature; null sends the feature without one.
    /// </summary>
    public FeatureDetails? Base { get; set; }
}

public class FeatureSaveRequest
{
    public List<FeatureEdit> Edits { get; set; }
    public List<ConflictResolution> Resolutions { get; set; }
}

public class ConflictResolution
{
    public Guid FeatureId { get; set; }
    /// <summary>
    /// Key and Take are free strings, so the values allowed are set by whatever reads them, not by
    /// this type.
    /// </summary>
    public string Key { get; set; }
    public string Take { get; set; }
    public string Theirs { get; set; }
}

/// <summary>
/// The partner ids are a read-only set, so each touched partner appears once however many features
/// touched it.
/// </summary>
public record FeatureUpdateResult(IEnumerable<FeatureDetails> Features, IReadOnlySet<Guid> TouchedPartnerIds);

public class FacilityStyleDef
{
    /// <summary>
    /// Every style setting is nullable, so each one can be left unset on its own.
    /// </summary>
    public float? labelOffsetX { get; set; }
    public float? labelOffsetY { get; set; }
    public float? labelRotation { get; set; }
    public bool? showLeaderLine { get; set; }
}
