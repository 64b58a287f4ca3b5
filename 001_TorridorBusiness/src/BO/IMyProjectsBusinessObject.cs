/*
 * Declares the current user's project operations: create, update, delete, archive and restore
 * projects, manage member roles, read details and dashboards, and copy, export or import
 * snapshots. Archive export takes two steps: GetArchiveManifest builds a manifest for the chosen
 * projects, then ExportArchiveLines streams the lines for that manifest.
 */
using Torridor.Business.DTO.Projects;
using Torridor.Business.DTO.Users;
using Torridor.Business.Services;

namespace Torridor.Business.BO
{
    public interface IMyProjectsBusinessObject
    {
        Task<ProjectDetailsDto> Default();
        Task<ProjectDetailsDto> Add(ProjectDetailsDto template);
        Task<ProjectDetailsDto> Update(ProjectDetailsDto template);
        Task<ProjectDetailsDto> UpdateWithSegmentation(ProjectSegmentationUpate template, ProjectMetadataUpdate metadata, ProjectDetailsDto? metadataBaseline = null, bool restoring = false);
        Task UpdateUsers(Guid projectId, List<ProjectDetailsDto.ProjectUserRole> users);

        // Per-section partial updates for the collaboration project-settings page.
        // Each BO method is the trusted write point for its column(s).
        Task<ProjectMetadataDto> UpdateMetadata(Guid projectId, ProjectMetadataDto template);
        Task<ProjectDecorationStylesDto> UpdateDecorationStyles(Guid projectId, ProjectDecorationStylesDto template);
        Task UpdateUserRoles(Guid projectId, List<ProjectDetailsDto.ProjectUserRoleUpdate> updates);
        Task RemoveUser(Guid projectId, Guid userId);

        Task Delete(Guid ProjectId);
        Task Archive(Guid ProjectId);
        Task Restore(Guid ProjectId);
        Task<ProjectDetailsDto?> Details(Guid ProjectId);
        Task<ProjectDash?> Dash(Guid ProjectId);

        IEnumerable<UserProjectInfo> Get();

        Task<SnapshotImportResult> CopySnapshot(Guid ProjectId);
        Task<ProjectSnapshot> ExportSnapshot(Guid ProjectId);
        Task<SnapshotImportResult> ImportSnapshot(ProjectSnapshot template, bool quiet = false);

        /// <summary>
        /// Synchronous, unlike most members here, so callers can read the user id without awaiting.
        /// </summary>
        Guid CurrentUserId();

        // Archive export: manifest then the pre-decorated NDJSON line stream
        Task<ArchiveManifest> GetArchiveManifest(bool includeArchived, IReadOnlyCollection<Guid> projectIds);
        /// <summary>
        /// Streams plain objects one at a time and takes a cancellation token, so a long export can
        /// be stopped while it is being enumerated.
        /// </summary>
        IAsyncEnumerable<object> ExportArchiveLines(ArchiveManifest manifest, CancellationToken ct);
        Task NotifyMe();
    }
}
