/*
 * Carries a project's full editable detail (users and roles, layers, attributes, criteria, map
 * setup, installation and submittal metadata, styling and sharing) on top of the basic fields
 * inherited from ProjectInfo. Nested types describe the rows inside those lists and the payloads
 * for adding a layer or changing a user's role. The one behavior is WithoutSharingDetails, which
 * returns a copy with the four sharing fields cleared while leaving the original untouched;
 * because the copy is shallow, every other list in it is the same instance as in the original.
 */
using Torridor.Business.DomainEntities;
using Torridor.Business.DomainEntities.Projects;
using Torridor.Business.DomainEntities.Reference;
using Torridor.Business.DTO.Features;
using Torridor.Common.Units;
using System;
using System.Collections.Generic;

namespace Torridor.Business.DTO.Projects
{
    /// <summary>
    /// Represents the details of a project.
    /// This DTO is used when adding / editing a project or viewing the project 'dashboard'
    /// </summary>
    public class ProjectDetailsDto : ProjectInfo
    {   
        /// <summary>
        /// Each user row holds both the global SystemRole and the per-project Role, using the
        /// nested ProjectUserRole type.
        /// </summary>
        public List<ProjectUserRole>      Users      { get; set; }    
        public List<LayerInfo>            Layers     { get; set; }
        public List<AttributeInfo>        Attributes { get; set; }
        public List<ProjectCriteriaInfo>  Criteria   { get; set; }

        // Project-level geographic parameters.
        public int    Srid                     { get; set; }
        /// <summary>
        /// ProjectionDef and the WKT origin point describe the project's map coordinate setup
        /// together with Srid; nothing in this type checks that they agree.
        /// </summary>
        public string? ProjectionDef           { get; set; }
        public string? WktGeographicOriginPoint { get; set; }
        public double? DefaultZoom             { get; set; }
        /// <summary>
        /// Basemap is a structured choice with its own DefaultUrl, while BaseMapUrl is a separate
        /// string on the project, so the two can be set independently.
        /// </summary>
        public BasemapInfo? Basemap            { get; set; }

        public string? BaseMapUrl              { get; set; }

        // Installation metadata.
        public string? InstallationName        { get; set; }
        public string? InstallationDescription { get; set; }
        public string? ProjectLocation         { get; set; }
        public string? Organization            { get; set; }

        // Submittal contact information.
        public string? SubmittalContactName    { get; set; }
        public string? SubmittalContactTitle   { get; set; }
        public string? SubmittalContactPhone   { get; set; }
        public string? SubmittalContactEmail   { get; set; }
        public string? SubmittalMailingAddress { get; set; }

        public string? FeatureLabels           { get; set; }
        public string? FeatureLabelStyle       { get; set; }
        public string? AnalysisRendererDef     { get; set; }
        public AnalysisDefault AnalysisDefaultValues { get; set; }

        public string? DecorationStyles        { get; set; }

        // Sharing details.
        public string? ShareToken              { get; set; }
        /// <summary>
        /// ShareExpires is a string here but a DateTime in ProjectAccessRequestInfo, so moving the
        /// value between the two shapes needs parsing or formatting.
        /// </summary>
        public string? ShareExpires            { get; set; }
        public string? ShareMemo               { get; set; }
        public List<ProjectAccessRequestInfo>? AccessRequests { get; set; }

        /// <summary>
        /// Returns a shallow copy of this DTO with sharing details nulled out.
        /// Used to produce output DTOs for InProgress access requests, so the
        /// requester asking for access cannot read the sharing details
        /// (especially not the share token) of the project they are waiting on.
        /// </summary>
        public ProjectDetailsDto WithoutSharingDetails()
        {
            // MemberwiseClone copies field values only, so the clone's Users, Layers, Attributes,
            // Criteria and Basemap are the very same objects as this instance's; adding a layer to
            // clone.Layers also adds it to the original.
            ProjectDetailsDto clone = (ProjectDetailsDto)this.MemberwiseClone();
            // Reassigning fields on the clone leaves this instance alone: if ShareToken was set,
            // the original still holds it after the call, and only the returned copy has null.
            clone.ShareToken      = null;
            clone.ShareExpires    = null;
            clone.ShareMemo       = null;
            // Setting the reference to null rather than clearing the list matters: the shared list
            // itself is untouched, so the original's AccessRequests keeps every entry.
            clone.AccessRequests  = null;
            return clone;
        }

        /// <summary>
        /// LastOpened is nullable here, unlike MyProjectInfo.lastOpened.
        /// </summary>
        public class ProjectUserRole
        {
            public Guid                    Id          { get; set; }
            public Guid                    UserId      { get; set; }
            public string                  UserName    { get; set; }
            public string                  Organization { get; set; }
            public UserState               UserStatus  { get; set; }
            public SystemRole              UserSystemRole { get; set; }
            public ProjectRole             Role        { get; set; }
            public DateTime?               LastOpened  { get; set; }
        }

        /// <summary>
        /// Holds only what a role change needs: the user and the new ProjectRole, without the
        /// descriptive fields of ProjectUserRole.
        /// </summary>
        public class ProjectUserRoleUpdate
        {
            public Guid        UserId  { get; set; }
            public ProjectRole Role    { get; set; }
        }

        /// <summary>
        /// DisplayOrder is a plain int with no uniqueness check in this type, and Criteria and
        /// Styles are optional.
        /// </summary>
        public class LayerInfo : VersionableInfo
        {
            public string           Name        { get; set; }
            public MapLayerType     LayerType   { get; set; }
            public string?          Criteria    { get; set; }
            public bool             Visible     { get; set; }
            public bool             Union       { get; set; }
            public bool             ShowLegend  { get; set; }
            public int              DisplayOrder{ get; set; }
            public string?          Styles      { get; set; }
        }

        /// <summary>
        /// Payload for adding a new layer to a project.
        /// </summary>
        public class NewLayerDto
        {
            /// <summary>
            /// Features is nullable, so a layer can be added with no features.
            /// </summary>
            public LayerInfo          Layer    { get; set; }
            public List<FeatureDetails>? Features { get; set; }
        }

        /// <summary>
        /// MaxNeq and SearchDistance are floats with no unit carried alongside them.
        /// </summary>
        public class ProjectCriteriaInfo : VersionableInfo
        {
            public string Criteria      { get; set; }
            public string Notes         { get; set; }
            public float  MaxNeq        { get; set; }
            public float  SearchDistance{ get; set; }
        }

        /// <summary>
        /// BasemapId is an int key, unlike the Guid ids used elsewhere in this DTO.
        /// </summary>
        public class BasemapInfo
        {
            public int              BasemapId   { get; set; }
            public BaseMapType      Type        { get; set; }
            public string?          Name        { get; set; }
            public string?          DefaultUrl  { get; set; }
        }
    }
}
