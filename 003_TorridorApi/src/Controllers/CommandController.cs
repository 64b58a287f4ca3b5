/*
 * Passes undo, redo and save-point requests for commands straight to the command business object,
 * and each returns a SavePoint. Undo and redo address one command by its id, while the save-point
 * read addresses a whole project.
 */
using Torridor.Business.BO;
using Torridor.Business.DTO.Commands;
using Microsoft.AspNetCore.Mvc;
using Torridor.Api.Services.auth;

namespace Torridor.Api.Controllers
{
    [Produces("application/json")]
    [Route("api/commands")]
    [TorridorAuth]
    public class CommandController
    {
        public ICommandBusinessObject BO
        {
            get; private set;
        }

        public CommandController(ICommandBusinessObject bo)
        {
            BO = bo;
        }

        [HttpPost]
        [Route("{commandId:guid}/undo")]
        public async Task<SavePoint> Undo(Guid commandId)
        {
            return await BO.UndoCommand(commandId);
        }

        [HttpPost]
        [Route("{commandId:guid}/redo")]
        public async Task<SavePoint> Redo(Guid commandId)
        {
            return await BO.RedoCommand(commandId);
        }

        [HttpGet]
        [Route("{projectId:guid}/savePoint")]
        public async Task<SavePoint> GetProjectSavePoint(Guid projectId)
        {
            return await BO.GetSavePoint(projectId);
        }

    }
}
