using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Torridor.Business.Analysis;
using Torridor.Business.Commands;
using Torridor.Business.DomainEntities;
using Torridor.Business.DomainEntities.Projects;
using Torridor.Business.DTO.Commands;
using Torridor.Business.Services;

namespace Torridor.Business.BO;

/// <summary>
/// Defines command business object operations.
/// </summary>
public interface ICommandBusinessObject
{
    /// <summary>
    /// Retrieves a save point for the specified project.
    /// </summary>
    /// <param name="projectId">the project unique ID.</param>
    /// <returns>A SavePoint structure with The features changed since the project's last save action.</returns>
    Task<SavePoint> GetSavePoint(Guid projectId);

    /// <summary>
    /// Redoes a command
    /// </summary>
    /// <param name="commandId">The command ID</param>
    /// <returns>The features to update</returns>
    Task<SavePoint> RedoCommand(Guid commandId);

    /// <summary>
    /// Undoes a command
    /// </summary>
    /// <param name="commandID">The command ID</param>
    /// <returns>The features to update</returns>
    Task<SavePoint> UndoCommand ( Guid commandID );

    /// <summary>
    /// Executes a business object action, respecting the project's Lock and EditMode.
    /// <para>Throws when the project is Locked (mode does not accept edits).</para>
    /// <para>Throws when the acting user lacks edit permission.</para>
    /// <para>Throws when the user's customer does not own the project.</para>
    /// </summary>
    /// <typeparam name="T">The action's expected return type</typeparam>
    /// <param name="ProjectId">The project's unique ID</param>
    /// <param name="cmd">The callback to execute as the action</param>
    /// <returns>Any data that the callback returns</returns>
    Task<T> DoAuthorizedCommand<T>(Guid ProjectId, Func<Task<Commands.CommandResult<T>>> cmd);
}
