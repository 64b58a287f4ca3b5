/*
 * Pushes real-time SignalR messages to hub clients, addressed by project or customer group, by
 * user id, or to all connections. Most notify methods first capture the client target and a
 * materialized payload, then hand a send delegate to Send. Send defers the delegate through the
 * post-commit queue when the queue accepts it, and otherwise sends at once. Analysis, placement
 * and imagery progress, relationship build status and system messages skip Send and go straight to
 * the hub. The hub context is shared state: Dispose clears it, while sends already deferred use
 * only the target they captured.
 */
using System.Linq;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using Torridor.Business.DomainEntities;
using Torridor.Business.DTO.Analysis;
using Torridor.Business.DTO.Features;
using Torridor.Business.DTO.Projects;
using Torridor.Business.DTO.Users;
using Torridor.Business.DTO.OperatingLines;
using Torridor.Business.DTO.PlacementAnalysis;
using Torridor.Business.Services;

namespace Torridor.Api.Services.Notification;


public class DefaultNotificationService : Torridor.Business.Services.NotificationHub.INotificationService, System.IDisposable
{
    /// <summary>
    /// Clearing the hub context makes later reads of Clients fail with a NullReferenceException.
    /// Delegates that are already deferred are unaffected because they hold the group or user
    /// target captured before deferral.
    /// </summary>
    public void Dispose() => EditsHub = null;

    public IHubContext<EditsHub, IEditsHub> EditsHub { get; private set; }
    /// <summary>
    /// Only Send consults this queue, to decide whether a send waits for the surrounding commit.
    /// </summary>
    private readonly Torridor.Business.Services.IPostCommitQueue PostCommit;
    private readonly ILogger<DefaultNotificationService> Logger;

    public DefaultNotificationService(IHubContext<EditsHub, IEditsHub> editsHub,
                                      Torridor.Business.Services.IPostCommitQueue postCommit,
                                      ILogger<DefaultNotificationService> logger)
    {
        this.EditsHub = editsHub;
        PostCommit = postCommit;
        Logger = logger;
    }

    /// <summary>
    /// Clients is read on each call, so every notify method takes its target from whatever EditsHub
    /// holds at that moment.
    /// </summary>
    private IHubClients<IEditsHub> Clients => this.EditsHub.Clients;

    // Routes a fully-snapshotted notification send through the post-commit queue
    // when one is active, so clients are only notified once the data is committed.
    // Deferred sends log their failures instead of throwing.
    private System.Threading.Tasks.Task Send(string name, System.Guid? scopeId, System.Func<System.Threading.Tasks.Task> send)
    {
        // Only the deferred path uses this wrapper. A failure there is logged with the
        // notification name and scope id and then swallowed, because no caller is awaiting it.
        async System.Threading.Tasks.Task Guarded()
        {
            try { await send(); }
            catch (System.Exception ex)
            {
                Logger.LogWarning(ex, "Post-commit hub notification {Notification} failed for {ScopeId}", name, scopeId);
            }
        }

        // When the queue takes the wrapper, the caller's await completes at once, before anything
        // is sent. Otherwise the unwrapped send runs now, and its exceptions reach the caller
        // without being logged.
        if (PostCommit.TryDeferUntilCommit(Guarded)) return System.Threading.Tasks.Task.CompletedTask;
        return send();
    }

    // Snapshot an enumerable to avoid invoking lazy queries (which require a scoped DbContext)
    // from threads other than the request pipeline.
    private static System.Collections.Generic.List<T> Snapshot<T>(System.Collections.Generic.IEnumerable<T> items) =>
        items == null ? null : [.. items];

    public async System.Threading.Tasks.Task NotifyAnalysisProgress(System.Guid ProjectId, AnalysisProgress status)
    {
        // This goes straight to the project group rather than through Send. It is never held for a
        // commit, and a failure propagates to the caller.
        await Clients.Group(ProjectId.ToString()).AnalysisProgress(status);
    }

    public async System.Threading.Tasks.Task NotifyFeaturesDeanalyzed(System.Guid ProjectId, System.Collections.Generic.IEnumerable<System.Guid> ids)
    {
        // Target and payload are resolved here on the calling thread. The lambda only invokes the
        // client method, so a deferred run reads neither Clients nor the caller's enumerable.
        var target = Clients.Group(ProjectId.ToString());
        // A null id sequence stays null and is sent as null. Any other sequence is enumerated
        // exactly once, here.
        var payload = Snapshot(ids);
        await Send("NotifyFeaturesDeanalyzed", ProjectId, () => target.FeaturesDeanalyzed(payload));
    }
    public async System.Threading.Tasks.Task NotifyFeaturesAdded(System.Guid ProjectId, System.Collections.Generic.IEnumerable<FeatureDetails> features)
    {
        var target = Clients.Group(ProjectId.ToString());
        var payload = Snapshot(features);
        await Send("NotifyFeaturesAdded", ProjectId, () => target.FeaturesAdded(payload));
    }
    public async System.Threading.Tasks.Task NotifyFeaturesDeleted(System.Guid ProjectId, System.Collections.Generic.IEnumerable<FeatureInfo> features)
    {
        var target = Clients.Group(ProjectId.ToString());
        var payload = Snapshot(features);
        await Send("NotifyFeaturesDeleted", ProjectId, () => target.FeaturesDeleted(payload));
    }
    public async System.Threading.Tasks.Task NotifyFeaturesUpdated(System.Guid ProjectId, System.Collections.Generic.IEnumerable<FeatureDetails> features)
    {
        var target = Clients.Group(ProjectId.ToString());
        var payload = Snapshot(features);
        await Send("NotifyFeaturesUpdated", ProjectId, () => target.FeaturesUpdated(payload));
    }
    /// <summary>
    /// This follows the same capture-then-send pattern as the other feature notifications, with the
    /// partner list materialized once before deferral.
    /// </summary>
    public async System.Threading.Tasks.Task NotifyFeaturesSynced(System.Guid ProjectId, System.Collections.Generic.IEnumerable<FeatureDetails> partners)
    {
        var target = Clients.Group(ProjectId.ToString());
        var payload = Snapshot(partners);
        await Send("NotifyFeaturesSynced", ProjectId, () => target.FeaturesSynced(payload));
    }
    public async System.Threading.Tasks.Task NotifyDrawingsAdded(System.Guid ProjectId, System.Collections.Generic.IEnumerable<DrawingInfo> drawings)
    {
        var target = Clients.Group(ProjectId.ToString());
        var payload = Snapshot(drawings);
        await Send("NotifyDrawingsAdded", ProjectId, () => target.DrawingsAdded(payload));
    }

    public async System.Threading.Tasks.Task NotifyDrawingsDeleted(System.Guid ProjectId, System.Collections.Generic.IEnumerable<System.Guid> ids)
    {
        var target = Clients.Group(ProjectId.ToString());
        var payload = Snapshot(ids);
        await Send("NotifyDrawingsDeleted", ProjectId, () => target.DrawingsDeleted(payload));
    }

    public async System.Threading.Tasks.Task NotifyDrawingsUpdated(System.Guid ProjectId, System.Collections.Generic.IEnumerable<DrawingInfo> drawings)
    {
        var target = Clients.Group(ProjectId.ToString());
        var payload = Snapshot(drawings);
        await Send("NotifyDrawingsUpdated", ProjectId, () => target.DrawingsUpdated(payload));
    }

    /// <summary>
    /// The save point goes through without Snapshot, since it is a single object rather than a lazy
    /// sequence.
    /// </summary>
    public async System.Threading.Tasks.Task NotifyCommandExecuted(System.Guid ProjectId, Torridor.Business.DTO.Commands.SavePoint currentSavePoint)
    {
        var target = Clients.Group(ProjectId.ToString());
        await Send("NotifyCommandExecuted", ProjectId, () => target.CommandExecuted(currentSavePoint));
    }

    public async System.Threading.Tasks.Task NotifyProjectDeleted(System.Guid ProjectId)
    {
        var target = Clients.Group(ProjectId.ToString());
        // There is no payload; clients know which project was deleted only from the group the
        // message arrives on.
        await Send("NotifyProjectDeleted", ProjectId, () => target.ProjectDeleted());
    }

    public async System.Threading.Tasks.Task NotifyProjectUpdated(System.Guid ProjectId, ProjectDetailsDto projectDetails)
    {
        var target = Clients.Group(ProjectId.ToString());
        // Sharing details are stripped before the details are broadcast to everyone in the project
        // group. A null details object passes through as null.
        var payload = projectDetails?.WithoutSharingDetails();
        await Send("NotifyProjectUpdated", ProjectId, () => target.ProjectUpdated(payload));
    }


    public async System.Threading.Tasks.Task NotifyProjectStatusChanged(System.Guid ProjectId, ProjectState status)
    {
        var target = Clients.Group(ProjectId.ToString());
        await Send("NotifyProjectStatusChanged", ProjectId, () => target.ProjectStatusChanged(status));
    }

    public async System.Threading.Tasks.Task NotifyLayerRemoved(System.Guid ProjectId, System.Guid id)
    {
        var target = Clients.Group(ProjectId.ToString());
        await Send("NotifyLayerRemoved", ProjectId, () => target.LayerRemoved(id));
    }

    public async System.Threading.Tasks.Task NotifyLayerUpdated(System.Guid ProjectId, ProjectDetailsDto.LayerInfo layer)
    {
        var target = Clients.Group(ProjectId.ToString());
        await Send("NotifyLayerUpdated", ProjectId, () => target.LayerUpdated(layer));
    }

    public async System.Threading.Tasks.Task NotifyLayerAdded(System.Guid ProjectId, ProjectDetailsDto.NewLayerDto layer)
    {
        var target = Clients.Group(ProjectId.ToString());
        await Send("NotifyLayerAdded", ProjectId, () => target.LayerAdded(layer));
    }

    public async System.Threading.Tasks.Task NotifyLayerSort(System.Guid ProjectId, System.Collections.Generic.IEnumerable<System.Guid> ids)
    {
        var target = Clients.Group(ProjectId.ToString());
        // Snapshot fixes the id order as it stands at call time, and a deferred send carries that
        // order.
        var payload = Snapshot(ids);
        await Send("NotifyLayerSort", ProjectId, () => target.LayerSort(payload));
    }

    public async System.Threading.Tasks.Task NotifyCustomerUpdated(CustomerDetailsDto customer)
    {
        // Customer messages go to the group named by the customer id, the same group
        // EditsHub.ConnectCustomer joins. A null customer throws here, before anything is queued.
        var target = Clients.Group(customer.Id.ToString());
        await Send("NotifyCustomerUpdated", customer.Id, () => target.NotifyCustomerUpdated(customer));
    }

    public async System.Threading.Tasks.Task NotifyCustomerDeleted(System.Guid customerId)
    {
        var target = Clients.Group(customerId.ToString());
        await Send("NotifyCustomerDeleted", customerId, () => target.NotifyCustomerDeleted(customerId));
    }

    public async System.Threading.Tasks.Task NotifyImageryStatusChanged(System.Guid customerId, Torridor.Business.DTO.Imagery.HostedImageryInfo info)
    {
        // This is sent immediately rather than through Send, like the other status and progress
        // notifications.
        await Clients.Group(customerId.ToString()).ImageryStatusChanged(info);
    }

    public async System.Threading.Tasks.Task NotifyProjectRequestAdded(System.Collections.Generic.IEnumerable<System.Guid> RecipientUserIds, Torridor.Business.DTO.Projects.ProjectAccessRequestInfo projectAccessRequest)
    {
        // ToUserIds runs before deferral, so the recipient list is deduplicated and fixed now.
        var target = Clients.Users(ToUserIds(RecipientUserIds));
        // The request id, which may be null, serves only as the scope value in the failure log.
        await Send("NotifyProjectRequestAdded", projectAccessRequest?.Id, () => target.ProjectRequestAdded(projectAccessRequest));
    }

    public async System.Threading.Tasks.Task NotifyProjectRequestUpdated(System.Collections.Generic.IEnumerable<System.Guid> RecipientUserIds, Torridor.Business.DTO.Projects.ProjectAccessRequestInfo projectAccessRequest)
    {
        var target = Clients.Users(ToUserIds(RecipientUserIds));
        await Send("NotifyProjectRequestUpdated", projectAccessRequest?.Id, () => target.ProjectRequestUpdated(projectAccessRequest));
    }

    public async System.Threading.Tasks.Task NotifyProjectRequestDeleted(System.Collections.Generic.IEnumerable<System.Guid> RecipientUserIds, System.Guid RequestId)
    {
        var target = Clients.Users(ToUserIds(RecipientUserIds));
        await Send("NotifyProjectRequestDeleted", RequestId, () => target.ProjectRequestDeleted(RequestId));
    }

    /// <summary>
    /// A null sequence becomes an empty list, and duplicates collapse: ids [a, a, b] become two
    /// strings, one each for a and b.
    /// </summary>
    private static System.Collections.Generic.IReadOnlyList<string> ToUserIds(System.Collections.Generic.IEnumerable<System.Guid> ids) =>
        [.. (ids ?? System.Linq.Enumerable.Empty<System.Guid>()).Distinct().Select(id => id.ToString())];

    public async System.Threading.Tasks.Task NotifyUserUpdated(UserDetailsDto userDetails)
    {
        // Clients.User reaches every connection authenticated as that user id. A null userDetails
        // throws here, before queuing.
        var target = Clients.User(userDetails.Id.ToString());
        await Send("NotifyUserUpdated", userDetails.Id, () => target.UserUpdated(userDetails));
    }

    public async System.Threading.Tasks.Task NotifyUserDeleted(System.Guid userId)
    {
        var target = Clients.User(userId.ToString());
        await Send("NotifyUserDeleted", userId, () => target.UserDeleted(userId));
    }

    public async System.Threading.Tasks.Task NotifyUserPreferencesUpdated(System.Guid userId, string section, PreferenceSectionDto preferences)
    {
        var target = Clients.User(userId.ToString());
        // Only the section name, schema version and timestamp are sent, not the preference values.
        // A null preferences argument throws here.
        var payload = new PreferenceSectionUpdatedDto
        {
            Section = section,
            SchemaVersion = preferences.SchemaVersion,
            UpdatedAt = preferences.UpdatedAt
        };
        await Send("NotifyUserPreferencesUpdated", userId, () => target.UserPreferencesUpdated(payload));
    }

    public async System.Threading.Tasks.Task NotifySystemMessage(string message)
    {
        // This broadcasts to every connection immediately, with no group or user filter and no
        // deferral.
        await Clients.All.SystemMessage(message);
    }

    public async System.Threading.Tasks.Task NotifyOperatingLinesUpdated(System.Guid ProjectId, OperatingLineDto[] lines)
    {
        var target = Clients.Group(ProjectId.ToString());
        // The array is sent as given, without Snapshot; being an array, it holds no lazy query
        // that could run later.
        await Send("NotifyOperatingLinesUpdated", ProjectId, () => target.OperatingLinesUpdated(lines));
    }

    public async System.Threading.Tasks.Task NotifyFeatureOperatingLinesAssigned(System.Guid ProjectId, FeatureOperatingLineAssignmentDto[] assignments)
    {
        var target = Clients.Group(ProjectId.ToString());
        await Send("NotifyFeatureOperatingLinesAssigned", ProjectId, () => target.FeatureOperatingLinesAssigned(assignments));
    }

    public async System.Threading.Tasks.Task NotifyRelationshipBuildStatus(System.Guid ProjectId, BuildRunDto run)
    {
        // This is sent directly, so build status updates are never held back waiting for a commit.
        await Clients.Group(ProjectId.ToString()).RelationshipBuildStatus(run);
    }

    public async System.Threading.Tasks.Task NotifyRelationshipsRefreshNeeded(System.Guid ProjectId)
    {
        var target = Clients.Group(ProjectId.ToString());
        // The project id serves as both the group name and the payload.
        await Send("NotifyRelationshipsRefreshNeeded", ProjectId, () => target.RelationshipsRefreshNeeded(ProjectId));
    }

    public async System.Threading.Tasks.Task NotifyPlacementAnalysisProgress(System.Guid ProjectId, PlacementAnalysisProgress progress)
    {
        // Progress is pushed immediately, bypassing the post-commit queue.
        await Clients.Group(ProjectId.ToString()).PlacementAnalysisProgress(progress);
    }

    public async System.Threading.Tasks.Task NotifyPlacementAnalysisCreated(System.Guid ProjectId, PlacementAnalysisInfo info)
    {
        var target = Clients.Group(ProjectId.ToString());
        await Send("NotifyPlacementAnalysisCreated", ProjectId, () => target.PlacementAnalysisCreated(info));
    }

    public async System.Threading.Tasks.Task NotifyPlacementAnalysisUpdated(System.Guid ProjectId, PlacementAnalysisInfo info)
    {
        var target = Clients.Group(ProjectId.ToString());
        await Send("NotifyPlacementAnalysisUpdated", ProjectId, () => target.PlacementAnalysisUpdated(info));
    }

    public async System.Threading.Tasks.Task NotifyPlacementAnalysisDeleted(System.Guid ProjectId, System.Guid placementAnalysisSetId)
    {
        var target = Clients.Group(ProjectId.ToString());
        await Send("NotifyPlacementAnalysisDeleted", ProjectId, () => target.PlacementAnalysisDeleted(placementAnalysisSetId));
    }

    public async System.Threading.Tasks.Task NotifyPlacementFeatureUpdated(System.Guid ProjectId, System.Guid placementAnalysisSetId, PlacementFeatureInfo feature)
    {
        var target = Clients.Group(ProjectId.ToString());
        // Two values are sent: the analysis set id and the feature.
        await Send("NotifyPlacementFeatureUpdated", ProjectId, () => target.PlacementFeatureUpdated(placementAnalysisSetId, feature));
    }
}
