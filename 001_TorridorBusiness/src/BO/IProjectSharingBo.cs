/*
 * Declares project sharing: users request, update or cancel access to a project, sharing is turned
 * on or off with a memo, and administrators grant a ProjectRole on requests or delete them.
 */
using Torridor.Business.DomainEntities;
using Torridor.Business.DTO.Projects;

namespace Torridor.Business.BO;

public interface IProjectSharingBo
{
    Task<ProjectAccessRequestInfo> UpdateMyRequest(ProjectAccessRequestInfo template);
    Task CancelMyRequest(Guid RequestId);
    Task<ProjectAccessRequestInfo> RequestProject(string Token, bool on, string Memo);
    Task<ProjectDetailsDto> Share(Guid ProjectId, bool on, string Memo);
    Task AdministerShareRequest(Guid RequestId, ProjectRole Role, string Memo);
    Task AdminDeleteRequest(Guid RequestId);
    IEnumerable<AdministrableRequestInfo> GetAdministrableRequests();
}
