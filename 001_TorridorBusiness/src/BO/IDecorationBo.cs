using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Torridor.Business.Commands;
using Torridor.Business.DomainEntities;
using Torridor.Business.DomainEntities.Projects;
using Torridor.Business.DTO.Projects;
using Torridor.Business.Services;

namespace Torridor.Business.BO;

/// <summary>
/// Defines decoration business object operations.
/// </summary>
public interface IDecorationBo
{
    /// <summary>
    /// Adds a set of decorations to the project
    /// </summary>
    /// <param name="HostProjectId">The host project ID</param>
    /// <param name="templates">A list of decorations to create</param>
    /// <returns>A list containing the created decorations</returns>
    [Obsolete("Direct BO write calls are deprecated. Use IBusinessCommand and ICommandBusinessObject.")]
    Task<IEnumerable<DecorationInfo>> Add ( Guid HostProjectId, IEnumerable<DecorationInfo> templates );

    /// <summary>
    /// Deletes decorations from the project
    /// </summary>
    /// <param name="HostProject">The host project ID</param>
    /// <param name="Ids">A collection of decoration ids to delete</param>
    [Obsolete("Direct BO write calls are deprecated. Use IBusinessCommand and ICommandBusinessObject.")]
    Task Delete ( Guid HostProject, IEnumerable<Guid> Ids );

    /// <summary>
    /// Gets project decorations by type
    /// </summary>
    /// <param name="HostProject">The host project ID</param>
    /// <param name="decorationType">One of the <see cref="DecorationType"/> enumerations</param>
    /// <returns>A list of decorations</returns>
    Task<IEnumerable<DecorationInfo>> Get ( Guid HostProject, DecorationType decorationType );

    /// <summary>
    /// Updates a set of decorations
    /// </summary>
    /// <param name="HostProject">The host project ID</param>
    /// <param name="templates">A list of decorations to update</param>
    /// <returns>A list containing the updated decorations</returns>
    [Obsolete("Direct BO write calls are deprecated. Use IBusinessCommand and ICommandBusinessObject.")]
    Task<IEnumerable<DecorationInfo>> Update ( Guid HostProject, IEnumerable<DecorationInfo> templates );
}
