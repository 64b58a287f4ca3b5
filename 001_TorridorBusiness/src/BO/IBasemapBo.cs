using System.Collections.Generic;

using Torridor.Business.DomainEntities;
using Torridor.Business.DTO.Projects;

namespace Torridor.Business.BO;

/// <summary>
/// Defines basemap business object operations.
/// </summary>
public interface IBasemapBo
{
    /// <summary>
    /// Returns a list of available basemaps for the currently logged in User
    /// </summary>
    /// <returns>The available basemaps</returns>
    IEnumerable<ProjectDetailsDto.BasemapInfo> UserBasemaps();

    /// <summary>
    /// Gets the default basemap for the currently logged in user.
    /// </summary>
    /// <returns>the default basemap</returns>
    ProjectDetailsDto.BasemapInfo UserDefaultBasemap();
}
