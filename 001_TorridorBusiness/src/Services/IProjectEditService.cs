using Torridor.Business.DomainEntities;
using Torridor.Business.DTO.Projects;
using Torridor.Business.DTO.Users;

namespace Torridor.Business.Services
{
    /// <summary>Mutation strategy for the project metadata slice during an update.</summary>
    public enum ProjectMetadataUpdate
    {
        /// <summary>Leave the metadata untouched.</summary>
        Preserve,
        /// <summary>Apply the carried metadata: a null carry clears it.</summary>
        Apply,
        /// <summary>Apply the carried metadata, or restore the captured baseline when the carry is null.</summary>
        Restore
    }

    /// <summary>
    /// Update mutates the metadata slice by the ProjectMetadataUpdate mode. Only Restore reads
    /// metadataBaseline, and only when no metadata comes with the template. Under Apply a null
    /// carry clears the metadata, so a caller that means to keep it must pass Preserve.
    /// </summary>
    public interface IProjectEditService
    {
        /// <summary>
        /// A null options means the defaults.
        /// </summary>
        Task<ProjectDetailsDto> Add(ProjectDetailsDto template, ProjectAddOptions options = null);
        Task<ProjectDetailsDto> Default();
        IEnumerable<UserProjectInfo> Get();
        /// <param name="metadataBaseline">A snapshot captured before the edits; when <paramref name="metadata"/>
        /// is <see cref="ProjectMetadataUpdate.Restore"/> and no carried metadata accompanies the template,
        /// the baseline is restored. Ignored in other modes.</param>
        Task<ProjectDetailsDto> Update(ProjectDetailsDto template, ProjectMetadataUpdate metadata, ProjectDetailsDto metadataBaseline = null);
        Task<ProjectDetailsDto> UpdateMetadata(Guid projectId, ProjectMetadataDto template);
        Task<ProjectDetailsDto> UpdateDecorationStyles(Guid projectId, ProjectDecorationStylesDto template);
        Task<ProjectDetailsDto> Details(Guid ProjectId);
        Task Delete(Guid ProjectId);
    }
}
