/*
 * Declares the push notifications the business layer sends when state changes: features, drawings,
 * layers, projects and access requests, customers, users and preferences, hosted imagery,
 * operating lines, relationship builds and placement analyses. Most events are scoped by a project
 * id. Access-request events instead go to an explicit list of recipient user ids. Customer,
 * imagery, user and preference events carry a DTO or a customer or user id, and the system message
 * carries only its text. The service is IDisposable, so whoever creates it owns its disposal.
 */
using Torridor.Business.DomainEntities;
using Torridor.Business.DTO.Analysis;
using Torridor.Business.DTO.Features;

namespace Torridor.Business.Services.NotificationHub
{
    public interface INotificationService : IDisposable
    {
        Task NotifyAnalysisProgress(Guid ProjectId, AnalysisProgress status);
        /// <summary>
        /// De-analysed features are sent as bare ids, while added, updated and synced features
        /// carry full FeatureDetails.
        /// </summary>
        Task NotifyFeaturesDeanalyzed(Guid ProjectId, IEnumerable<Guid> ids);
        /// <summary>
        /// Deletions send FeatureInfo records rather than bare ids, unlike de-analysed features.
        /// </summary>
        Task NotifyFeaturesDeleted(Guid ProjectId, IEnumerable<FeatureInfo> features);
        Task NotifyFeaturesAdded(Guid ProjectId, IEnumerable<FeatureDetails> features);
        Task NotifyFeaturesUpdated(Guid ProjectId, IEnumerable<FeatureDetails> features);
        /// <summary>
        /// Partner features are reported through their own event, separate from the added and
        /// updated events.
        /// </summary>
        Task NotifyFeaturesSynced(Guid ProjectId, IEnumerable<FeatureDetails> partners);
        Task NotifyDrawingsDeleted(Guid ProjectId, IEnumerable<Guid> ids);
        Task NotifyDrawingsAdded(Guid ProjectId, IEnumerable<Torridor.Business.DTO.Projects.DrawingInfo> drawings);
        Task NotifyDrawingsUpdated(Guid ProjectId, IEnumerable<Torridor.Business.DTO.Projects.DrawingInfo> drawings);
        /// <summary>
        /// Carries the project's current SavePoint, not the command itself.
        /// </summary>
        Task NotifyCommandExecuted(Guid ProjectId, Torridor.Business.DTO.Commands.SavePoint currentSavePoint);
        Task NotifyProjectDeleted(Guid ProjectId);
        Task NotifyProjectUpdated(Guid ProjectId, Torridor.Business.DTO.Projects.ProjectDetailsDto projectDetails);
        Task NotifyProjectStatusChanged(Guid ProjectId, ProjectState status);
        Task NotifyLayerRemoved(Guid ProjectId, Guid id);
        Task NotifyLayerUpdated(Guid ProjectId, Torridor.Business.DTO.Projects.ProjectDetailsDto.LayerInfo layer);
        Task NotifyLayerAdded(Guid ProjectId, Torridor.Business.DTO.Projects.ProjectDetailsDto.NewLayerDto layer);
        /// <summary>
        /// Only layer ids are sent, with no layer details.
        /// </summary>
        Task NotifyLayerSort(Guid ProjectId, IEnumerable<Guid> ids);
        /// <summary>
        /// Access-request events go to the listed recipient users rather than to a project; the
        /// deletion event sends only the request id.
        /// </summary>
        Task NotifyProjectRequestAdded(IEnumerable<Guid> RecipientUserIds, Torridor.Business.DTO.Projects.ProjectAccessRequestInfo projectAccessRequest);
        Task NotifyProjectRequestUpdated(IEnumerable<Guid> RecipientUserIds, Torridor.Business.DTO.Projects.ProjectAccessRequestInfo projectAccessRequest);
        Task NotifyProjectRequestDeleted(IEnumerable<Guid> RecipientUserIds, Guid RequestId);
        Task NotifyCustomerUpdated(Torridor.Business.DTO.Users.CustomerDetailsDto customer);
        Task NotifyCustomerDeleted(Guid customerId);

        // ----- Hosted imagery -----
        Task NotifyImageryStatusChanged(Guid customerId, Torridor.Business.DTO.Imagery.HostedImageryInfo info);

        Task NotifyUserUpdated(Torridor.Business.DTO.Users.UserDetailsDto userDetails);
        /// <summary>
        /// A preference update names one section and carries only that section's data for the given
        /// user.
        /// </summary>
        Task NotifyUserPreferencesUpdated(Guid userId, string section, Torridor.Business.DTO.Users.PreferenceSectionDto preferences);
        Task NotifySystemMessage(string message);

        /// <summary>
        /// Operating-line events send arrays: the project's lines, or the feature-to-line
        /// assignments.
        /// </summary>
        Task NotifyOperatingLinesUpdated(Guid ProjectId, Torridor.Business.DTO.OperatingLines.OperatingLineDto[] lines);
        Task NotifyFeatureOperatingLinesAssigned(Guid ProjectId, Torridor.Business.DTO.OperatingLines.FeatureOperatingLineAssignmentDto[] assignments);
        Task NotifyRelationshipBuildStatus(Guid ProjectId, Torridor.Business.DTO.OperatingLines.BuildRunDto run);
        // Per-project signal that the project's relationships changed and clients should refresh them.
        Task NotifyRelationshipsRefreshNeeded(Guid ProjectId);

        Task NotifyPlacementAnalysisProgress(Guid ProjectId, Torridor.Business.DTO.PlacementAnalysis.PlacementAnalysisProgress progress);
        Task NotifyPlacementAnalysisCreated(Guid ProjectId, Torridor.Business.DTO.PlacementAnalysis.PlacementAnalysisInfo info);
        Task NotifyPlacementAnalysisUpdated(Guid ProjectId, Torridor.Business.DTO.PlacementAnalysis.PlacementAnalysisInfo info);
        /// <summary>
        /// Deleting a placement analysis sends only its set id, while the feature update names both
        /// the set and one feature.
        /// </summary>
        Task NotifyPlacementAnalysisDeleted(Guid ProjectId, Guid placementAnalysisSetId);
        Task NotifyPlacementFeatureUpdated(Guid ProjectId, Guid placementAnalysisSetId, Torridor.Business.DTO.PlacementAnalysis.PlacementFeatureInfo feature);
    }
}
