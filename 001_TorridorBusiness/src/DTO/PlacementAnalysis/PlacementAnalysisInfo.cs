/*
 * Defines the data shapes a placement analysis travels in: list and progress views of an analysis
 * set, the placement feature with its child rows, the per-pair calculation rows, and the request
 * bodies that create, update, run and select results. The feature tree is carried as nested lists,
 * and each child row also repeats its owner's id, so the same data can be read nested or flat.
 * Calculation rows use an int Id, and the selection-update and audit-lookup types key on that same
 * int. Every class here is plain settable properties; none derives, validates or links values on
 * its own.
 */
using Torridor.Business.DomainEntities.Analysis;
using Torridor.Business.DomainEntities.Facilities;
using Torridor.Business.DomainEntities.PlacementAnalysis;
using Torridor.Business.DTO.Features;
using System;
using System.Collections.Generic;

namespace Torridor.Business.DTO.PlacementAnalysis
{
    /// <summary>
    /// List-friendly data view of a placement analysis set. Carries the audit
    /// trail (when it was requested, started and ended), the IsStale flag, and
    /// the owning placement feature's PlacementRendererDef.
    /// </summary>
    public class PlacementAnalysisInfo
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public Guid HostProjectId { get; set; }
        /// <summary>
        /// Status reuses the domain enum nested in AnalysisSet, so list views and AnalysisSet share
        /// one set of status values.
        /// </summary>
        public AnalysisSet.AnalysisStatus Status { get; set; }
        /// <summary>
        /// BatchId is an int here, while PlacementFeatureRelationshipInfo.BuildBatchId is a Guid,
        /// so the two batch ids are not interchangeable.
        /// </summary>
        public int? BatchId { get; set; }
        public DateTime RequestDate { get; set; }
        /// <summary>
        /// StartDate and EndDate are nullable while RequestDate is not, so a set that was requested
        /// but has not started or finished can be represented.
        /// </summary>
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        // --- Staleness (computed) ---
        public DateTime? LastProjectEditTimestamp { get; set; }
        /// <summary>
        /// IsStale is a plain settable flag; nothing in this type compares LastProjectEditTimestamp
        /// with the set's dates, so whoever fills the DTO must set both consistently.
        /// </summary>
        public bool IsStale { get; set; }

        // Inlined from the owning PlacementFeature.
        public string? PlacementRendererDef { get; set; }
    }

    /// <summary>
    /// Progress view that adds per-set runtime metrics: total vs. completed
    /// calc count, runtime, and the criteria this set analyzed.
    /// </summary>
    public class PlacementAnalysisProgress
    {
        /// <summary>
        /// Named PlacementAnalysisSetId rather than Id, but it identifies the same set as
        /// PlacementAnalysisInfo.Id.
        /// </summary>
        public Guid PlacementAnalysisSetId { get; set; }
        public Guid HostProjectId { get; set; }

        public AnalysisSet.AnalysisStatus Status { get; set; }
        public int? BatchId { get; set; }
        public DateTime RequestDate { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }

        /// <summary>
        /// Both counts are nullable, so a progress fraction must handle null and a zero total; for
        /// example, 30 completed of 120 total gives 25%.
        /// </summary>
        public int? TotalCalculations { get; set; }
        public int? CompletedCalculations { get; set; }
        public int? Runtime { get; set; }

        /// <summary>
        /// Errors is nullable, so an absent list and an empty list are two distinct states for
        /// readers.
        /// </summary>
        public List<AnalysisErrorInfo>? Errors { get; set; }
        public List<string>? Criteria { get; set; }

        // --- Staleness (computed) ---
        public bool IsStale { get; set; }
        public DateTime? LastProjectEditTimestamp { get; set; }
    }

    /// <summary>
    /// JSON wire shape for the placement feature that belongs to a placement
    /// analysis set (referenced through PlacementAnalysisSetId).
    /// </summary>
    public class PlacementFeatureInfo
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        /// <summary>
        /// Links this feature to its analysis set; PlacementAnalysisSnapshot pairs the two objects
        /// again when a project is captured.
        /// </summary>
        public Guid PlacementAnalysisSetId { get; set; }
        public int? FrontSide { get; set; }
        public string? CustomStyle { get; set; }
        /// <summary>
        /// Each child list is nullable and each child row carries its owner id as well
        /// (HostFeatureId, PlacementFeatureId or ParentFeatureId), so the nesting and the ids have
        /// to agree.
        /// </summary>
        public List<PlacementFeatureCatInfo>? Cats { get; set; }
        public List<PlacementFeatureAttributeInfo>? Attributes { get; set; }
        public List<PlacementSitedExplosiveInfo>? Explosives { get; set; }
        public List<PlacementFeatureFaceInfo>? Faces { get; set; }
        public List<PlacementFeatureOperatingLineInfo>? OperatingLineAssignments { get; set; }
        public List<PlacementFeatureRelationshipInfo>? Relationships { get; set; }
    }

    public class PlacementFeatureCatInfo
    {
        public Guid Id { get; set; }
        public string? Cat { get; set; }
        public string? Criteria { get; set; }
        public string? Justification { get; set; }
        public string? Notes { get; set; }
        public Guid HostFeatureId { get; set; }
    }

    public class PlacementFeatureAttributeInfo
    {
        public Guid Id { get; set; }
        public string? Criteria { get; set; }
        public string? Name { get; set; }
        public string? Value { get; set; }
        public Guid HostFeatureId { get; set; }
    }

    /// <summary>Explosive being sited at this placement, plus per-Explosive
    /// attributes.</summary>
    public class PlacementSitedExplosiveInfo
    {
        public Guid Id { get; set; }
        public Guid PlacementFeatureId { get; set; }
        public string? Criteria { get; set; }
        public string? Name { get; set; }
        public string? DisplayName { get; set; }
        /// <summary>
        /// Nested attributes point back through HostExplosiveId, which matches this explosive's Id.
        /// </summary>
        public List<PlacementExplosiveAttributeInfo>? Attributes { get; set; }
    }

    public class PlacementExplosiveAttributeInfo
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public string? Value { get; set; }
        public Guid HostExplosiveId { get; set; }
    }

    public class PlacementFeatureFaceInfo
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public string? Criteria { get; set; }
        /// <summary>
        /// Segment is nullable, and Exposure uses the FeatureFace.SegmentExposure enum from the
        /// domain layer.
        /// </summary>
        public int? Segment { get; set; }
        public FeatureFace.SegmentExposure Exposure { get; set; }
        public bool? Barricaded { get; set; }
        public Guid ParentFeatureId { get; set; }
    }

    public class PlacementFeatureOperatingLineInfo
    {
        /// <summary>
        /// A join row tying one placement feature to one operating line, scoped by ProjectId.
        /// </summary>
        public Guid Id { get; set; }
        public Guid ProjectId { get; set; }
        public Guid PlacementFeatureId { get; set; }
        public Guid OperatingLineId { get; set; }
    }

    /// <summary>
    /// One relationship between the placement feature and an opposing feature.
    /// </summary>
    public class PlacementFeatureRelationshipInfo
    {
        public Guid Id { get; set; }
        public Guid PlacementFeatureId { get; set; }
        public Guid OpposingFeatureId { get; set; }
        public string? Criteria { get; set; }
        public string? Name { get; set; }
        public PlacementCalculationDirection Direction { get; set; }
        public string? Value { get; set; }
        /// <summary>
        /// Marks a relationship value the user set by hand, as opposed to one built with a
        /// BuildBatchId.
        /// </summary>
        public bool IsUserOverridden { get; set; }
        public Guid? BuildBatchId { get; set; }
    }

    /// <summary>Per-pair row of a placement analysis.</summary>
    public class PlacementCalculationInfo
    {
        /// <summary>
        /// An int key, unlike the Guid ids elsewhere; PlacementCalculationUpdate.Id and
        /// PlacementCalculationDetails.Id refer to this value.
        /// </summary>
        public int Id { get; set; }
        public Guid PlacementAnalysisSetId { get; set; }

        /// <summary>
        /// Face, feature and layer names are carried next to their ids, so a row can be shown
        /// without a lookup.
        /// </summary>
        public Guid PlacementFaceId { get; set; }
        public string? PlacementFaceName { get; set; }
        public Guid OpposingFaceId { get; set; }
        public string? OpposingFaceName { get; set; }
        public Guid OpposingFeatureId { get; set; }
        public string? OpposingFeatureName { get; set; }
        public string? OpposingLayerName { get; set; }

        /// <summary>
        /// Both explosive ids are nullable, so a row need not involve an explosive on either side.
        /// </summary>
        public Guid? SitedExplosiveId { get; set; }
        public Guid? OpposingSitedExplosiveId { get; set; }
        public string? Explosive { get; set; }
        public string? ExplosiveDisplayName { get; set; }

        public string? Criteria { get; set; }
        public string? Name { get; set; }
        public string? Value { get; set; }
        public string? Units { get; set; }

        public string? ExposureType { get; set; }
        public string? GoverningCriteria { get; set; }
        public string? CriteriaVersion { get; set; }

        public PlacementCalculationDirection Direction { get; set; }

        // Chart drawing inputs.
        public string? ArcShape { get; set; }
        /// <summary>
        /// Shapes are strings, and the positions are nullable ints used together with them when a
        /// row is drawn on the chart.
        /// </summary>
        public string? DimensionLineShape { get; set; }
        public int? DimensionLinePosition { get; set; }
        public string? DimensionText { get; set; }
        public int? DimensionTextPosition { get; set; }

        /// <summary>
        /// Changed through PlacementResultsUpdateRequest, one PlacementCalculationUpdate per row.
        /// </summary>
        public bool Selected { get; set; }
        public DateTime AnalysisTimestamp { get; set; }
    }

    public class PlacementResults
    {
        public List<PlacementCalculationInfo>? CalculationResults { get; set; }
        public List<AnalysisErrorInfo>? Errors { get; set; }
    }

    /// <summary>
    /// CopyStyleSetFromAnalysisId is a string rather than a Guid, so the id arrives as text.
    /// </summary>
    public class PlacementAnalysisCreateRequest
    {
        public string? Name { get; set; }

        /// <summary>
        /// Optional. Id of a sibling analysis whose style set is copied to the
        /// new analysis.
        /// </summary>
        public string? CopyStyleSetFromAnalysisId { get; set; }
    }

    /// <summary>
    /// Every field is nullable, so a request may carry any subset of name, feature detail and
    /// renderer definition.
    /// </summary>
    public class PlacementAnalysisUpdateRequest
    {
        public string? Name { get; set; }

        /// <summary>
        /// Optional. Replacement detail for the parent placement feature.
        /// </summary>
        public PlacementFeatureInfo? PlacementFeature { get; set; }

        /// <summary>
        /// Optional. Per-analysis renderer definition.
        /// </summary>
        public string? PlacementRendererDef { get; set; }
    }

    /// <summary>
    /// Criteria is nullable, so a run request can omit the list altogether.
    /// </summary>
    public class PlacementRunRequest
    {
        public List<string>? Criteria { get; set; }
    }

    /// <summary>
    /// Audit-trail lookup context for one placement calculation.
    /// </summary>
    public class PlacementCalculationDetails
    {
        public int Id { get; set; }
        /// <summary>
        /// All four paths start as empty arrays, so they are never null unless explicitly set to
        /// null.
        /// </summary>
        public string[] AnalysisPath { get; set; } = Array.Empty<string>();
        public string[] CriteriaPath { get; set; } = Array.Empty<string>();
        public string[] PesAnalysisPath { get; set; } = Array.Empty<string>();
        public string[] EsAnalysisPath { get; set; } = Array.Empty<string>();
    }

    /// <summary>
    /// User's per-row selection toggle for one calc.
    /// </summary>
    public class PlacementCalculationUpdate
    {
        public int Id { get; set; }
        public bool Selected { get; set; }
    }

    /// <summary>
    /// Carries many row toggles in one request, each keyed by the calculation's int Id.
    /// </summary>
    public class PlacementResultsUpdateRequest
    {
        public List<PlacementCalculationUpdate>? Calculations { get; set; }
    }
}
