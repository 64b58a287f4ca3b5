/*
 * Handles a project's drawings by forwarding each request to the injected drawing business object.
 * Add, update and delete work on batches scoped by the project id, while listing goes by project
 * and reading or toggling a single drawing goes by the drawing's own id. Disposal at the end of
 * the request clears the business-object reference.
 */
using Torridor.Business.BO;
using Torridor.Business.DTO.Projects;
using Microsoft.AspNetCore.Mvc;
using Torridor.Api.Services.auth;

namespace Torridor.Api.Controllers

{
    [Produces("application/json")]
    [Route("api/drawings")]
    [TorridorAuth]
    public class DrawingController : IDisposable
    {
        public IDrawingBo BO
        {
            get; private set;
        }

        public DrawingController(IDrawingBo bo)
        {
            BO = bo;
        }

        public void Dispose()
        {
            BO = null;
        }

        [HttpPost]
        [Route("add/{projectId:guid}")]
        public async Task<IEnumerable<DrawingInfo>> Add([FromBody] List<DrawingInfo> templates, Guid projectId)
        {
            return await BO.Add(projectId, templates);
        }

        [HttpPost]
        [Route("update/{projectId:guid}")]
        public async Task<IEnumerable<DrawingInfo>> Update([FromBody] List<DrawingInfo> templates, Guid projectId)
        {
            return await BO.Update(projectId, templates);
        }

        [HttpPost]
        [Route("delete/{projectId:guid}")]
        public async Task Delete([FromBody] List<Guid> ids, Guid projectId)
        {
            await BO.Delete(projectId, ids);
        }

        /// <summary>
        /// The bool constraint accepts only true or false, in any case; for example,
        /// toggle/{id}/false passes Visible as false. The drawing is found by its id alone, without
        /// a project id.
        /// </summary>
        [HttpPost]
        [Route("toggle/{DrawingId:guid}/{Visible:bool}")]
        public async Task Toggle(Guid DrawingId, bool Visible)
        {
            await BO.Toggle(DrawingId, Visible);
        }

        [HttpGet]
        [Route("list/{projectId:guid}")]
        public async Task<IEnumerable<DrawingInfo>> List(Guid projectId)
        {
            return await BO.List(projectId);
        }

        [HttpGet]
        [Route("details/{drawingId:guid}")]
        public async Task<DrawingInfo> Get(Guid drawingId)
        {
            return await BO.Get(drawingId);
        }
    }
}
