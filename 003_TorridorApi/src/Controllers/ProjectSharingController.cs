using Microsoft.AspNetCore.Mvc;
using Torridor.Api.Services.auth;
using Torridor.Business.BO;
using Torridor.Business.DomainEntities;
using Torridor.Business.DTO.Projects;

namespace Torridor.Api.Controllers
{
    /// <summary>
    /// Plain class rather than ControllerBase; every action takes IProjectSharingBo from the
    /// request's services instead of the constructor.
    /// </summary>
    [Route("api/myprojects/share")]
    [Produces("application/json")]
    [TorridorAuth]
    public class ProjectSharingController 
    {
        /// <summary>
        /// Project owner to toggle on/off project share
        /// </summary>
        /// <param name="projectId"></param>
        /// <param name="on"></param>
        /// <param name="sharingBo"></param>
        /// <returns>ProjectInfo</returns>
        [HttpPost]
        [Route("{projectId:guid}/{on}")]
        public async Task<ProjectDetailsDto> Share(Guid projectId, string on, [FromBody] string Memo, [FromServices] IProjectSharingBo sharingBo)
        {
            // on comes from the route as text; bool.Parse accepts only true or false, ignoring
            // case, and throws on anything else, including 1 or 0.
            return await sharingBo.Share(projectId, bool.Parse(on), Memo);
        }

        /// <summary>
        /// Project owner to administer an administration requests
        /// </summary>
        /// <param name="RequestId"></param>
        /// <param name="projectRole"></param>
        /// <param name="Memo"></param>
        /// <param name="sharingBo"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("admin/{RequestId:guid}/{projectRole:int}")]
        public async Task AdministerShareRequest(Guid RequestId, ProjectRole projectRole, [FromBody] string Memo, [FromServices] IProjectSharingBo sharingBo)
        {
            await sharingBo.AdministerShareRequest(RequestId, projectRole, Memo);  
        }


        /// <summary>
        /// Project owner deleting the administrated request from list
        /// if sitting.
        /// </summary>
        /// <param name="RequestId"></param>
        /// <param name="sharingBo"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("admin/requests/{RequestId:guid}/delete")]
        public async Task AdminDeleteRequest(Guid RequestId, [FromServices] IProjectSharingBo sharingBo)
        {
            await sharingBo.AdminDeleteRequest(RequestId);
        }


        [HttpGet]
        [Route("requests/administrable")]
        public IEnumerable<AdministrableRequestInfo> GetAdministrableRequests([FromServices] IProjectSharingBo sharingBo)
        {
            return sharingBo.GetAdministrableRequests();
        }

        /// <summary>
        /// Send request to access to a project
        /// </summary>
        /// <param name="Token"></param>
        /// <param name="on"></param>
        /// <param name="Memo"></param>
        /// <param name="sharingBo"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("requests/{Token}/{on}")]
        public async Task<ProjectAccessRequestInfo> RequestProject(string Token, string on, [FromBody] string Memo, [FromServices] IProjectSharingBo sharingBo)
        {
            return await sharingBo.RequestProject(Token, bool.Parse(on), Memo);
        }

        [HttpPost]
        [Route("requests/update")]
        public async Task<ProjectAccessRequestInfo> UpdateMyRequest( [FromBody] ProjectAccessRequestInfo Template, [FromServices] IProjectSharingBo sharingBo)
        {
            return await sharingBo.UpdateMyRequest(Template);
        }

        [HttpPost]
        [Route("requests/{RequestId:guid}/cancel")]
        public async Task DeleteMyRequest(Guid RequestId, [FromServices] IProjectSharingBo sharingBo)
        {
            await sharingBo.CancelMyRequest(RequestId);
        }

    }
}
