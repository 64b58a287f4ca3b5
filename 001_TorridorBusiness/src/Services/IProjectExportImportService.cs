using Torridor.Business.DomainEntities;
using Torridor.Business.DTO.Projects;

namespace Torridor.Business.Services
{
    /// <summary>How ImportSnapshot resolves the name of the imported project.</summary>
    public enum ImportNameMode
    {
        /// <summary>Propose a copy-style name.</summary>
        Copy,
        /// <summary>Keep the snapshot's name.</summary>
        Import
    }

    /// <summary>
    /// ExportSnapshot and ImportSnapshot are meant to round-trip a project. Mode decides only the
    /// new project's name: Copy proposes a copy-style name, Import keeps the snapshot's. The new
    /// project belongs to OwnerId.
    /// </summary>
    public interface IProjectExportImportService
    {
        /// <summary>Serialises a project into a portable snapshot.</summary>
        Task<ProjectSnapshot> ExportSnapshot(Guid ProjectId, CancellationToken ct = default);
        /// <summary>Re-creates a project from a snapshot.</summary>
        Task<SnapshotImportResult> ImportSnapshot(ProjectSnapshot template, Guid OwnerId, ImportNameMode Mode);

        /// <summary>
        /// Archive manifest entries for the user's projects, restricted to the requested ids.
        /// </summary>
        Task<List<ArchiveProjectEntry>> GetArchiveManifestEntries(Guid userId, bool includeArchived, IReadOnlyCollection<Guid> requestedIds);
    }
}
