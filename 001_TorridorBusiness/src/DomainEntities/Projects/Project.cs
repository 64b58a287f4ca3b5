using AutoMapper;
using Torridor.Business.DomainEntities.Analysis;
using Torridor.Business.DomainEntities.Facilities;
using Torridor.Business.DomainEntities.OperatingLines;
using Torridor.Business.DomainEntities.Reference;
using Torridor.Business.DomainEntities.Users;
using Torridor.Common;
using Torridor.Common.Units;
using NetTopologySuite.Geometries;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Torridor.Business.DomainEntities.Projects
{
    /// <summary>
    /// Root of a project's data; most child entities refer back to it through HostProjectId or
    /// ProjectId.
    /// </summary>
    public class Project : Versionable
    {
        public string Name { get; set; }
        public string Description { get; set; }        

        /// <summary>
        /// Spatial reference id of the project's geometries; ProjectionDef may hold a definition
        /// for it.
        /// </summary>
        public int Srid { get; set; }
        public string? ProjectionDef { get; set; }

        /// <summary>
        /// Units the stored data is measured in, apart from each user's display units.
        /// </summary>
        public UnitSystem DataMeasurementUnits { get; set; }
        /// <summary>
        /// When it equals BaseMapType.hosted, BaseMapUrl holds an imagery UUID; see
        /// BaseMapTypes.IsHostedReference.
        /// </summary>
        public int? BasemapId { get; set; }
        public BaseMap? Basemap { get; set; }
        
        /// <summary>Meaning depends on <see cref="BasemapId"/>: a URL/file path for the preset base maps, or the Imageryservice hosted facility UUID when <see cref="BasemapId"/> = 99.</summary>
        public string? BaseMapUrl { get; set; }

        /// <summary>
        /// Null means no origin has been set for the map.
        /// </summary>
        public Geometry? GeographicOrigin { get; set; }

        public double? DefaultZoom { get; set; }

        public string? InstallationName { get; set; }
        public string? InstallationDescription { get; set; }
        public string? ProjectLocation { get; set; }
        public string? Organization { get; set; }
        public string? SubmittalContactName { get; set; }
        public string? SubmittalContactTitle { get; set; }
        public string? SubmittalContactPhone { get; set; }
        public string? SubmittalContactEmail { get; set; }
        public string? SubmittalMailingAddress { get; set; }

        public string? FeatureLabels { get; set; }

        public string? FeatureLabelStyle { get; set; }

        public string? DecorationStyles { get; set; }

        public ProjectState Status { get; set; }

        public DateTime DateCreated { get; set; }

        /// <summary>
        /// The user that created this project, or null for a project that was already in
        /// existence when client-side attribution shipped (or one whose originating session
        /// predates the column being stamped).
        /// </summary>
        public Guid? CreatedByUserId { get; set; }

        /// <summary>
        /// All edit commands of the project, forming the undo/redo tree described on EditCommand.
        /// </summary>
        public List<EditCommand>? CommandTree { get; set; }

        /// <summary>
        /// Current position in the command tree; null before any edit.
        /// </summary>
        public EditCommand? LastCommand { get; set; }
        public Guid? LastCommandId { get; set; }

        /// <summary>The renderer used on the client to color analysis features for this project.</summary>
        public string? AnalysisRendererDef { get; set; }

        /// <summary>
        /// Project-level default criterion values for compute-and-persist analysis (the four
        /// slots common to most analysis definitions). Resolution falls back Project → Torridor
        /// → user on the client; the server reads the final Project value at analysis time.
        /// Null means nothing has been stamped yet.
        /// </summary>
        public AnalysisDefault? AnalysisDefaultValues { get; set; }

        public virtual List<ProjectAttribute>? Attributes { get; set; }
        public virtual List<MapLayer>? Layers { get; set; }
        public virtual List<ProjectUser>? Users { get; set; }
        /// <summary>
        /// Not nullable like the other collections, but still null unless EF loads it.
        /// </summary>
        public virtual List<MapFeature> MapFeatures { get; set; }
        public virtual List<ProjectCriteria>? Criteria { get; set; }
        public virtual List<Decoration>? Decorations { get; set; }

        public virtual List<Drawing>? Drawings { get; set; }

        public virtual List<TodoItem>? TodoItems { get; set; }

        //list of users that are trying to get access to this project, along with status
        public virtual List<ProjectAccessRequest> AccessRequests { get; set; }

        public virtual List<OperatingLine> OperatingLines { get; set; }
        public virtual List<RelationshipBuildRun> BuildRuns { get; set; }

        /// <summary>
        /// The relationship-build run currently in force; null when none is.
        /// </summary>
        public Guid? ActiveBuildRunId { get; set; }

        /// <summary>
        /// Unguessable 64-hex token that doubles as both the share URL identifier and the
        /// auth credential — possession grants a "Guest" project-scoped role on the host.
        /// Null/empty means sharing is off; set/cleared from the client via the project edit
        /// dialog.
        /// </summary>
        public string? ShareToken { get; set; }

        /// <summary>
        /// Free-text description the architect chose to put on the share link
        /// (e.g. for whom it was generated). Not part of the URL the recipient clicks.
        /// </summary>
        public string? ShareMemo { get; set; }

        /// <summary>
        /// UTC moment after which the share link no longer authenticates. Null means the
        /// link stays valid until a new one is generated.
        /// </summary>
        public DateTime? ShareExpires { get; set; }
    }
}
