using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Torridor.Business.Commands;
using Torridor.Business.DomainEntities.Projects;
using Torridor.Business.DTO.Projects;
using Torridor.Business.Services;

namespace Torridor.Business.BO;

/// <summary>
/// Defines drawing business object operations.
/// </summary>
public interface IDrawingBo
{
    /// <summary>
    /// Adds drawings to the project
    /// </summary>
    /// <param name="HostProjectId">The host project ID</param>
    /// <param name="templates">A list of drawings to create</param>
    /// <returns>A list containing the created drawings</returns>
    [Obsolete("Direct BO write calls are deprecated. Use IBusinessCommand and ICommandBusinessObject.")]
    Task<IEnumerable<DrawingInfo>> Add(Guid HostProjectId, IEnumerable<DrawingInfo> templates);

    /// <summary>
    /// Gets a definition of the drawing
    /// </summary>
    /// <param name="DrawingId">The drawing id</param>
    /// <returns>The drawing info</returns>
    Task<DrawingInfo> Get(Guid DrawingId);

    /// <summary>
    /// Deletes drawings from the project
    /// </summary>
    /// <param name="HostProject">The host project ID</param>
    /// <param name="Ids">A collection of drawing ids to delete</param>
    [Obsolete("Direct BO write calls are deprecated. Use IBusinessCommand and ICommandBusinessObject.")]
    Task Delete(Guid HostProject, IEnumerable<Guid> Ids);

    /// <summary>
    /// Lists drawings in the project
    /// </summary>
    /// <param name="HostProject">The host project ID</param>
    /// <returns>A list of <see cref="DrawingInfo"/></returns>
    Task<IEnumerable<DrawingInfo>> List(Guid HostProject);

    /// <summary>
    /// Updates a set of drawings
    /// </summary>
    /// <param name="HostProject">The host project ID</param>
    /// <param name="templates">A list of drawings to update</param>
    /// <returns>A list containing the updated drawings</returns>
    [Obsolete("Direct BO write calls are deprecated. Use IBusinessCommand and ICommandBusinessObject.")]
    Task<IEnumerable<DrawingInfo>> Update(Guid HostProject, IEnumerable<DrawingInfo> templates);

    /// <summary>
    /// Toggles the visibility of a drawing on the map
    /// </summary>
    /// <param name="DrawingId">The drawing ID</param>
    /// <param name="Visible">If true, makes the drawing visible; if false, makes it invisible</param>
    [Obsolete("Direct BO write calls are deprecated. Use IBusinessCommand and ICommandBusinessObject.")]
    Task Toggle(Guid DrawingId, bool Visible);
}
