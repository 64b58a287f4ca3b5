using NetTopologySuite.Geometries;
using Torridor.Business.DomainEntities.Facilities;
using Torridor.Business.DomainEntities.OperatingLines;
using System;
using System.Collections.Generic;
using System.Linq;
using static Torridor.Business.DomainEntities.Facilities.FeatureFace;

namespace Torridor.Business.DomainEntities.PlacementAnalysis
{
    /// <summary>
    /// Snapshot of a facility taken for one placement analysis; later edits to the source
    /// MapFeature do not change it.
    /// </summary>
    public class PlacementFeature : Versionable
    {
        public string Name { get; set; }

        public Guid PlacementAnalysisSetId { get; set; }

        public PlacementAnalysisSet PlacementAnalysisSet { get; set; }

        /// <summary>
        /// Which side counts as the front; null means none was chosen.
        /// </summary>
        public int? FrontSide { get; set; }

        //CustomStyle is the user's per-feature polygon styling override at the time this analysis
        //was generated. Scoped to the polygon only; the RHR arrow is driven by the analysis's
        //centralized PAS side-arrow style. Null means "use the default style at display time."
        public string? CustomStyle { get; set; }

        #region many-to-many

        /// <summary>
        /// Child collections are copies owned by this snapshot, mirroring the MapFeature ones.
        /// </summary>
        public virtual List<PlacementFeatureCat> Cats { get; set; }

        public virtual List<PlacementFeatureAttribute> Attributes { get; set; }

        public virtual List<PlacementSitedExplosive> Explosives { get; set; }

        public virtual List<PlacementFeatureFace> Faces { get; set; }

        public virtual List<PlacementFeatureOperatingLine> OperatingLineAssignments { get; set; }

        /// <summary>
        /// Relationships of this snapshot against other live map features.
        /// </summary>
        public virtual List<PlacementFeatureRelationship> Relationships { get; set; }

        #endregion many-to-many
    }

    /// <summary>
    /// Snapshot copy of a FeatureCat for the placement feature.
    /// </summary>
    public class PlacementFeatureCat : Versionable
    {
        public string Cat { get; set; }

        public string Criteria { get; set; }

        public string? Justification { get; set; }

        public string? Notes { get; set; }

        public Guid HostFeatureId { get; set; }

        public PlacementFeature HostFeature { get; set; }
    }

    /// <summary>
    /// Snapshot attribute keyed by criteria and name, like ProjectAttribute.
    /// </summary>
    public class PlacementFeatureAttribute : Versionable, ICriteriaAttribute
    {
        public string Criteria { get; set; }

        public string Name { get; set; }

        public string Value { get; set; }

        public Guid HostFeatureId { get; set; }

        public PlacementFeature HostFeature { get; set; }
    }

    /// <summary>
    /// A sited explosive copied into the placement snapshot; its results link here by
    /// SitedExplosiveId.
    /// </summary>
    public class PlacementSitedExplosive : Versionable
    {
        public Guid PlacementFeatureId { get; set; }

        public PlacementFeature PlacementFeature { get; set; }

        public string Criteria { get; set; }

        public string Name { get; set; }

        public string DisplayName { get; set; }

        #region many-to-many

        public virtual List<PlacementExplosiveAttribute> Attributes { get; set; }

        public virtual List<PlacementCalculationResult> CalculationResults { get; set; }

        #endregion many-to-many
    }

    /// <summary>
    /// Name/value attribute of a placement explosive.
    /// </summary>
    public class PlacementExplosiveAttribute : Versionable
    {
        public string Name { get; set; }

        public string Value { get; set; }

        public Guid HostExplosiveId { get; set; }

        public PlacementSitedExplosive HostExplosive { get; set; }
    }

    /// <summary>
    /// One face of a placement feature with its shape and search zones.
    /// </summary>
    public class PlacementFeatureFace : Versionable
    {
        /// <summary>
        /// Face type starts as Default unless set otherwise.
        /// </summary>
        public PlacementFeatureFace()
        {
            FaceType = FacilityFaceType.Default;
        }
        public string Name { get; set; }

        public FacilityFaceType FaceType { get; set; }

        //criteria that are applied on this face
        public string? Criteria { get; set; }

        ///used to show a line across this face in the client app
        public int? Segment { get; set; }

        /// <summary>
        /// Face geometry; the placement update stores faces without one, and crown and
        /// search-zone shapes may be null too.
        /// </summary>
        public Geometry? FaceShape { get; set; }

        //the crown WKT (may be null)
        public Geometry? CrownShape { get; set; }

        /// <summary>
        /// Search zones used when this face acts as a PES or as an ES.
        /// </summary>
        public Geometry? PesSearchZoneShape { get; set; }

        public Geometry? EsSearchZoneShape { get; set; }

        //user override for whether this exposure casts barricades. Null = use the criteria default.
        public bool? Barricaded { get; set; }

        // Client-set categorisation; see FeatureFace.SegmentExposure for semantics.
        public SegmentExposure Exposure { get; set; }

        #region many-to-one

        /// <summary>
        /// Owning placement feature of this face.
        /// </summary>
        public Guid ParentFeatureId { get; set; }

        public PlacementFeature ParentFeature { get; set; }

        #endregion many-to-one
    }

    /// <summary>
    /// PAS-side snapshot of a facility's operating-line assignment (with its parent
    /// operating-line graph). Built from the MapFeature's FeatureOperatingLine list.
    /// </summary>
    public class PlacementFeatureOperatingLine : Versionable
    {
        /// <summary>
        /// Copied so rows can be filtered by project without joining the feature.
        /// </summary>
        public Guid ProjectId { get; set; }

        public Guid PlacementFeatureId { get; set; }
        public PlacementFeature PlacementFeature { get; set; }

        // Source operating line.
        public Guid OperatingLineId { get; set; }
        /// <summary>
        /// Points at the live operating line, not at a snapshot of it.
        /// </summary>
        public OperatingLine OperatingLine { get; set; }
    }

    /// <summary>
    /// A relationship between a placement feature and a live map feature, holding a value under a
    /// criteria name.
    /// </summary>
    public class PlacementFeatureRelationship : Versionable
    {
        public Guid PlacementFeatureId { get; set; }

        public PlacementFeature PlacementFeature { get; set; }

        /// <summary>
        /// The opposing side is a live MapFeature, not a placement snapshot.
        /// </summary>
        public Guid OpposingFeatureId { get; set; }

        public Torridor.Business.DomainEntities.Facilities.MapFeature OpposingFeature { get; set; }

        public string? Criteria { get; set; }

        public string? Name { get; set; }

        /// <summary>
        /// Which way the relationship runs between the two features.
        /// </summary>
        public PlacementCalculationDirection Direction { get; set; }

        public string? Value { get; set; }

        /// <summary>
        /// True when the user set the value; RelationshipBuildSnapshot keeps the prior flag for
        /// revert.
        /// </summary>
        public bool IsUserOverridden { get; set; } = false;

        /// <summary>
        /// The relationship-build run that wrote this snapshot row. Null if the row was
        /// created by direct save (e.g., the user editing the relationship) or by a build
        /// run whose origin metadata isn't being captured.
        /// </summary>
        public Guid? BuildBatchId { get; set; }

    }

    /// <summary>
    /// One computed value between a placement face and an opposing live face.
    /// </summary>
    public class PlacementCalculationResult
    {
        /// <summary>
        /// Integer key, unlike the Guid keys of most entities here.
        /// </summary>
        public int Id { get; set; }

        public Guid PlacementAnalysisSetId { get; set; }

        public PlacementAnalysisSet PlacementAnalysisSet { get; set; }

        /// <summary>
        /// Own side is a placement snapshot face; the opposing side is a live FeatureFace.
        /// </summary>
        public Guid PlacementFaceId { get; set; }

        public PlacementFeatureFace PlacementFace { get; set; }

        public Guid OpposingFaceId { get; set; }

        public FeatureFace OpposingFace { get; set; }

        public Guid OpposingFeatureId { get; set; }

        public Torridor.Business.DomainEntities.Facilities.MapFeature OpposingFeature { get; set; }

        /// <summary>
        /// Stored to filter results by project directly.
        /// </summary>
        public Guid ProjectId { get; set; }

        /// <summary>
        /// Null when the result is not tied to a sited explosive.
        /// </summary>
        public Guid? SitedExplosiveId { get; set; }

        public PlacementSitedExplosive SitedExplosive { get; set; }

        public Guid? OpposingSitedExplosiveId { get; set; }

        public Torridor.Business.DomainEntities.Facilities.SitedExplosive OpposingSitedExplosive { get; set; }

        public PlacementCalculationDirection Direction { get; set; }

        public string Criteria { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Kept as text; Units, when set, says how to read it.
        /// </summary>
        public string Value { get; set; }

        public string? Units { get; set; }

        //exposure type (PES or ES)
        public string? ExposureType { get; set; }

        //which criteria is controlling this calculation (if any)
        public string? GoverningCriteria { get; set; }

        //version of the criteria (if any)
        public string? CriteriaVersion { get; set; }

        //for display purposes - self-explanatory, or not...
        public Geometry? Shape { get; set; }

        /// <summary>
        /// Line drawn to show the value on the map; may be null.
        /// </summary>
        public Geometry? DimensionLine { get; set; }

        //Position 0-3, is on the side of the rectangle that is specified
        public int? DimensionLinePosition { get; set; }

        //display text for the calculation feature
        public string? DimensionText { get; set; }

        //Position on the dimensionline that the user wants the dimensiontext positioned
        public int? DimensionTextPosition { get; set; }

        /// <summary>
        /// Whether the user picked this result for display.
        /// </summary>
        public bool Selected { get; set; }

        //the timestamp that this statistic was generated
        public DateTime AnalysisTimestamp { get; set; }
    }
}
