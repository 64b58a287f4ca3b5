/*
 * Wraps project commands with authorization, history logging and change notification.
 * DoAuthorizedCommand checks write access, runs the supplied delegate, and rejects a result aimed
 * at another project. It then records the result through CommandService to get a new SavePoint and
 * broadcasts that SavePoint. Undo and redo record and then notify in the same way, but they take
 * the project from the command ID. GetSavePoint only reads, so it needs reader rights rather than
 * writer rights.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Torridor.Business.Commands;
using Torridor.Business.Services.Auth;
using Torridor.Business.Services.NotificationHub;

namespace Torridor.Business.BO;

public class CommandBo(IAuthService AuthService, ICommandService CommandService, INotificationService NotificationService,
    ILogger<CommandBo> Logger) : ICommandBusinessObject
{
    /// <summary>
    /// Authorization runs before cmd is invoked, so an unauthorized caller never triggers the
    /// command's side effects. The value returned is the command's own Result, not the new
    /// SavePoint.
    /// </summary>
    public async Task<T> DoAuthorizedCommand<T>(Guid ProjectId, Func<Task<CommandResult<T>>> cmd)
    {
        AuthService.AuthorizeProjectWriter(ProjectId);

        CommandResult<T> result = await cmd();

        // A command resolves its own target project from its grouping (e.g. a marker group, or the
        // active drawing version); a mismatch with the caller's project would log it against the
        // wrong project, so it is reported and rejected instead.
        if (result.TargetProjectId != ProjectId)
        {
            Logger.LogError(
                "Command {CommandType} targeted project {TargetProjectId} but was authorized " +
                "for project {ProjectId}; the edit is committed but not logged.",
                result.CommandType?.Name, result.TargetProjectId, ProjectId);
            throw new InvalidOperationException("The command targeted a different project than the one it was authorized for.");
        }

        // The SavePoint returned by logging is the state that listeners are told about next, so
        // logging must finish before the notification goes out.
        DTO.Commands.SavePoint newSavePoint = await CommandService.LogCommandResult(result);

        await NotificationService.NotifyCommandExecuted(ProjectId, newSavePoint);
        return result.Result;       
    }

    public async Task<DTO.Commands.SavePoint> UndoCommand(Guid commandId)
    {
        // The project comes from the ProjectUser that AuthorizeCommandEditor resolves for the
        // command, so the caller never supplies it and cannot point the undo at another project.
        DomainEntities.Users.ProjectUser theProjectUser = AuthService.AuthorizeCommandEditor(commandId);
        DTO.Commands.SavePoint newProjectState = await CommandService.UndoLastCommand(commandId, theProjectUser.ProjectId);

        await NotificationService.NotifyCommandExecuted(theProjectUser.ProjectId, newProjectState);
        return newProjectState;
    }

    public async Task<DTO.Commands.SavePoint> RedoCommand(Guid commandId)
    {
        DomainEntities.Users.ProjectUser theProjectUser = AuthService.AuthorizeCommandEditor(commandId);
        DTO.Commands.SavePoint newProjectState = await CommandService.RedoNextCommand(commandId, theProjectUser.ProjectId);

        await NotificationService.NotifyCommandExecuted(theProjectUser.ProjectId, newProjectState);
        return newProjectState;
    }

    public Task<DTO.Commands.SavePoint> GetSavePoint(Guid projectId)
    {
        AuthService.AuthorizeProjectReader(projectId);
        return Task.FromResult(CommandService.GetCurrentSavePoint(projectId));
    }
}
