/*
 * Defines the change notifications the API sends out about commands, features, drawings, projects,
 * layers, access requests, admin records, system messages, operating lines and placement analyses.
 * Every member returns a Task, so the sender can await each notification. Most carry the changed
 * records themselves, while most removals send only identifiers.
 */
using Torridor.Business.DomainEntities;
using Torridor.Business.DTO;
using Torridor.Business.DTO.Analysis;
using Torridor.Business.DTO.Commands;
using Torridor.Business.DTO.Features;
using Torridor.Business.DTO.Imagery;
using Torridor.Business.DTO.OperatingLines;
using Torridor.Business.DTO.PlacementAnalysis;
using Torridor.Business.DTO.Projects;
using Torridor.Business.DTO.Users;

namespace Torridor.Api.Services.Notification;

public interface IEditsHub
{
    #region Commands

    /// <summary>
    /// Carries the save point that is current once a command has run.
    /// </summary>
    Task CommandExecuted(SavePoint currentSavePoint);

    Task AnalysisProgress(AnalysisProgress status);

    #endregion

    #region Partners
    Task FeaturesDeanalyzed(IEnumerable<Guid> ids);

    Task FeaturesAdded(IEnumerable<FeatureDetails> features);

    /// <summary>
    /// Deleted features are sent as FeatureInfo records, not the bare ids used by most other
    /// removal notices.
    /// </summary>
    Task FeaturesDeleted(IEnumerable<FeatureInfo> features);

    Task FeaturesUpdated(IEnumerable<FeatureDetails> features);

    Task FeaturesSynced(IEnumerable<FeatureDetails> partners);
    #endregion partners

    #region Documents
    Task DrawingsDeleted(IEnumerable<Guid> ids);

    Task DrawingsAdded(IEnumerable<DrawingInfo> drawings);

    Task DrawingsUpdated(IEnumerable<DrawingInfo> drawings);
    #endregion Documents

    #region Projects

    /// <summary>
    /// Takes no argument, so the call does not name the deleted project.
    /// </summary>
    Task ProjectDeleted();

    Task ProjectUpdated(ProjectDetailsDto projectDetails);

    Task ProjectStatusChanged(ProjectState status);

    Task LayerRemoved(Guid id);

    Task LayerUpdated(ProjectDetailsDto.LayerInfo layer);

    Task LayerAdded(ProjectDetailsDto.NewLayerDto layer);

    Task LayerSort(IEnumerable<Guid> ids);

    Task ProjectRequestAdded(ProjectAccessRequestInfo projectAccessRequest);

    Task ProjectRequestUpdated(ProjectAccessRequestInfo projectAccessRequest);

    /// <summary>
    /// Only the id of the removed access request is sent.
    /// </summary>
    Task ProjectRequestDeleted(Guid RequestId);

    #endregion Projects

    #region Admin
    Task NotifyCustomerUpdated(CustomerDetailsDto customer);

    Task NotifyCustomerDeleted(Guid customerId);
    Task ImageryStatusChanged(HostedImageryInfo info);

    Task UserUpdated(UserDetailsDto userDetailsDto);

    Task UserDeleted(Guid id);

    Task UserPreferencesUpdated(PreferenceSectionUpdatedDto preferences);
    #endregion Admin

    #region System
    Task SystemMessage(string message);
    #endregion System

    #region Operating Lines

    /// <summary>
    /// Sends the updated operating lines as an array in one call, not one call per line.
    /// </summary>
    Task OperatingLinesUpdated(OperatingLineDto[] lines);

    Task FeatureOperatingLinesAssigned(FeatureOperatingLineAssignmentDto[] assignments);

    Task RelationshipBuildStatus(BuildRunDto run);

    /// <summary>
    /// Carries only the project id, not the relationships, so the new relationship data has to be
    /// loaded separately.
    /// </summary>
    Task RelationshipsRefreshNeeded(Guid projectId);
    #endregion Operating Lines

    #region Placement Analysis

    Task PlacementAnalysisProgress(PlacementAnalysisProgress progress);

    Task PlacementAnalysisCreated(PlacementAnalysisInfo info);

    Task PlacementAnalysisUpdated(PlacementAnalysisInfo info);

    Task PlacementAnalysisDeleted(Guid placementAnalysisSetId);

    /// <summary>
    /// Sends the set id along with the feature to tell the receiver which placement analysis set
    /// the feature belongs to.
    /// </summary>
    Task PlacementFeatureUpdated(Guid placementAnalysisSetId, PlacementFeatureInfo feature);

    #endregion Placement Analysis
}
