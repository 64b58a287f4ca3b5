/*
 * Project-scoped to-do item endpoints: list, get, add, update and delete, each awaiting the
 * matching ITodoBo call. Every route except get/{id} carries the project id, which is handed to
 * the business object as the first argument, ahead of the body.
 */
using AutoMapper;
using Microsoft.AspNetCore.Mvc;
using Torridor.Api.Services.auth;
using Torridor.Business.BO;
using Torridor.Business.DTO.Projects;
namespace Torridor.Api.Controllers
{

    /// <summary>
    /// Plain class, not a Controller subclass; it relies on the route and produces attributes for
    /// discovery, and per-caller access rests on the class-level TorridorAuth and on the business
    /// object.
    /// </summary>
    [Produces("application/json")]
    [Route("api/todos")]
    [TorridorAuth]
    public class TodoController : IDisposable
    {
        public ITodoBo BO { get; private set; }

        public TodoController(ITodoBo bo)
        {
            BO = bo;
        }

        /// <summary>
        /// The framework disposes IDisposable controllers after each request. Clearing BO there
        /// means the instance must not be used after its request ends.
        /// </summary>
        public void Dispose()
        {
            BO = null;
        }

        [HttpGet]
        [Route("list/{projectId:guid}")]
        public async Task<IEnumerable<TodoItemInfo>> List(Guid projectId)
        {
            return await BO.List(projectId); 
        }

        [HttpGet]
        [Route("get/{id:guid}")]
        public async Task<TodoItemInfo> Get(Guid id)
        {
            return await BO.Get(id);
        }

        [HttpPost]
        [Route("add/{projectId:guid}")]
        public async Task<TodoItemInfo> Add([FromBody] TodoItemInfo template, Guid projectId)
        {
            return await BO.Add(projectId, template);            
        }

        [HttpPost]
        [Route("update/{projectId:guid}")]
        public async Task<TodoItemInfo> Update([FromBody] TodoItemInfo template, Guid projectId)
        {
            return await BO.Update(projectId, template);
        }

        [HttpPost]
        [Route("delete/{projectId:guid}")]
        public async Task Delete([FromBody] List<Guid> ids, Guid projectId)
        {
            await BO.Delete(projectId, ids);
        }
    }
}
