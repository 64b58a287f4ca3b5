/*
 * Adds, updates, deletes and lists a project's decorations by passing route and body values to the
 * injected decoration business object. The project id always comes from the route, and the items
 * or ids come from the JSON body. Implementing IDisposable lets the framework's controller
 * activator call Dispose at the end of the request, which clears the business-object reference.
 */
using Torridor.Business.BO;
using Torridor.Business.DTO.Projects;
using Torridor.Business.DomainEntities.Projects;
using Microsoft.AspNetCore.Mvc;
using Torridor.Api.Services.auth;

namespace Torridor.Api.Controllers
{
    [Produces("application/json")]
    [Route("api/decorations")]
    [TorridorAuth]
    public class DecorationController : IDisposable
    {
        public IDecorationBo BO
        {
            get; private set;
        }

        public DecorationController(IDecorationBo bo)
        {
            BO = bo;
        }

        public void Dispose()
        {
            this.BO = null;
        }

        [HttpPost]
        [Route("add/{projectId:guid}")]
        public async Task<IEnumerable<DecorationInfo>> Add([FromBody] IEnumerable<DecorationInfo> templates, Guid projectId)
        {
            return await BO.Add(projectId, templates);
        }

        [HttpPost]
        [Route("update/{projectId:guid}")]
        public async Task<IEnumerable<DecorationInfo>> Update([FromBody] IEnumerable<DecorationInfo> templates, Guid projectId)
        {
            return await BO.Update(projectId, templates);
        }

        [HttpPost]
        [Route("delete/{projectId:guid}")]
        public async Task Delete([FromBody] IEnumerable<Guid> ids, Guid projectId)
        {
            await BO.Delete(projectId, ids);
        }

        /// <summary>
        /// decorationType binds from an integer segment cast to the enum; for example, get/{id}/3
        /// asks for the DecorationType with value 3, and a non-integer segment fails the route.
        /// </summary>
        [HttpGet]
        [Route("get/{projectId:guid}/{decorationType:int}")]
        public async Task<IEnumerable<DecorationInfo>> Get(Guid projectId, DecorationType decorationType)
        {
            return await BO.Get(projectId, decorationType);
        }
    }
}
