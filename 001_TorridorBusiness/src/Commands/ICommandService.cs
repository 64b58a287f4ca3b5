/*
 * Logs command results and moves through a project's command history: logging a result, with or
 * without an explicit user id, undoing or redoing a command by id, reading the current save point,
 * and replaying a command stack from one project onto another. Each call returns a SavePoint.
 */
using Torridor.Business.DomainEntities.Projects;
using Torridor.Business.DTO.Commands;

namespace Torridor.Business.Commands
{
    public interface ICommandService : IDisposable
    {
        Task<SavePoint> LogCommandResult<T>(CommandResult<T> Result);
        Task<SavePoint> LogCommandResult<T>(CommandResult<T> Result, string UserId);
        Task<SavePoint> RedoNextCommand(Guid commandId, Guid ProjectId);
        Task<SavePoint> UndoLastCommand(Guid CommandId, Guid ProjectId);
        SavePoint GetCurrentSavePoint(Guid ProjectId);
        Task<SavePoint> DoCommandStack(Guid OriginalProjectId, Guid NewProjectId, List<EditCommand> templateCommandStack);

    }
}
