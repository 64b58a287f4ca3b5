using System;
using System.Collections.Generic;
using System.Linq;
using Torridor.Business.DomainEntities.Analysis;
using Torridor.Business.DomainEntities.OperatingLines;
using Torridor.Business.DomainEntities.Projects;
using Torridor.Business.DomainEntities.Users;
using NetTopologySuite.Geometries;

namespace Torridor.Business.DomainEntities.Facilities
{
    /// <summary>
    /// A facility on a project map layer, with shape, faces, explosives, relationships and
    /// operating-line assignments.
    /// </summary>
    public class MapFeature : Versionable
    {
        /// <summary>
        /// GisKey and PesKey are optional; LabelText falls back through them, then Name.
        /// </summary>
        public string Name { get; set; }
        public string? GisKey { get; set; }
        public string? PesKey { get; set; }
        public string? Description { get; set; }

        public string? Notes { get; set; }

        public string? SubmittalNotes { get; set; }

        public string? FacilityNarrative { get; set; }

        /// <summary>
        /// Editable text shown in place of the feature name in the GIS map label display. Null means
        /// no custom label text (GisKey/PesKey/Name are used in priority order). Stored verbatim; rendering
        /// escapes it for the map label context.
        /// </summary>
        public string? LabelText { get; set; }

        /// <summary>
        /// Required geometry, in the project's Srid.
        /// </summary>
        public Geometry Shape { get; set; }

        #region many-to-many

        public virtual List<FeatureCat> Cats { get; set; }

        public virtual List<FeatureAttribute> Attributes { get; set; }

        public virtual List<SitedExplosive> Explosives { get; set; }

        public virtual List<FeatureFace> Faces { get; set; }

        /// <summary>
        /// Relationships split by role: RelationsAsPes with this feature as PES, RelationsAsEs as
        /// ES.
        /// </summary>
        public virtual List<FeatureRelationship> RelationsAsPes { get; set; }

        public virtual List<FeatureRelationship> RelationsAsEs { get; set; }

        /// <summary>
        /// Links to operating lines; placement snapshots copy this list.
        /// </summary>
        public List<FeatureOperatingLine> OperatingLineAssignments { get; set; }

        /// <summary>
        /// Null means the facility is not bound to a Layout; LayoutHint is read only then.
        /// </summary>
        public Guid? LayoutId { get; set; }

        /// <summary>
        /// Resolver hint for a facility with no Layout (optional, transport-only from the
        /// client): a kind id with no Layout row, such as "path", for facilities whose
        /// geometry the resolver synthesizes rather than binds. A hint whose faces attribute
        /// is present overrides the kind's default faces; path does not consult it, since
        /// path accepts only the Crown face role. Null for ordinary layout-less facilities;
        /// meaningful only while LayoutId is null.
        /// </summary>
        public string? LayoutHint { get; set; }

        #endregion many-to-many

        /// <summary>
        /// Which side counts as the front; null means none was chosen.
        /// </summary>
        public int? FrontSide { get; set; }

        //CustomStyle is the user's per-feature polygon styling override; scoped to the polygon
        //itself. The PAS RHR arrow is drawn from the analysis's centralized PAS side-arrow style,
        //not from per-feature overrides, and the arrow is anchored to the geometry rather than
        //to a per-analysis feature instance. Null means "use the default style at display time."
        public string? CustomStyle { get; set; }
        /// <summary>
        /// AnalysisTimestamp: last analysis; EditTimestamp: last edit; AnalysisEditTimestamp: edit
        /// time seen at that analysis.
        /// </summary>
        public DateTime? AnalysisTimestamp { get; set; }

        public DateTime? EditTimestamp { get; set; }

        public DateTime? AnalysisEditTimestamp { get; set; }

        public Project HostProject { get; set; }
        /// <summary>
        /// Owning project; LayerId gives the owning layer within it.
        /// </summary>
        public Guid HostProjectId { get; set; }

        public Guid LayerId { get; set; }

        public MapLayer Layer { get; set; }

        /// <summary>
        /// Analysis results that refer to this feature.
        /// </summary>
        public List<AnalysisFeature> AnalysisResults { get; set; }
    }
}
