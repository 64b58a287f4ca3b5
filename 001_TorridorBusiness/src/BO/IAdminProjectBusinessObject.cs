using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Torridor.Business.DTO.Projects;

namespace Torridor.Business.BO
{
    /// <summary>
    /// Defines administrative operations for project maintenance.
    /// </summary>
    public interface IAdminProjectBusinessObject
    {
        /// <summary>
        /// Creates a project from the supplied template.
        /// </summary>
        /// <param name="template">The project details to use when creating and configuring the project.</param>
        /// <returns>A task that represents the asynchronous add operation.</returns>
        Task<ProjectDetailsDto> Add ( ProjectDetailsDto template );

        /// <summary>
        /// Deletes the project that matches the specified unique identifier.
        /// </summary>
        /// <param name="Id">The unique identifier of the project to delete.</param>
        /// <returns>A task that represents the asynchronous delete operation.</returns>
        Task Delete ( Guid Id );

        /// <summary>
        /// Retrieves detailed information for the specified project.
        /// </summary>
        /// <param name="Id">The unique identifier of the project to retrieve.</param>
        /// <returns>The detailed project information.</returns>
        ProjectDetailsDto Details ( Guid Id );

        /// <summary>
        /// Retrieves a collection of project summaries.
        /// </summary>
        /// <returns>A collection of project summary items.</returns>
        IEnumerable<ProjectInfo> Get ();

        /// <summary>
        /// Updates the project using the specified details.
        /// </summary>
        /// <param name="template">The updated project details.</param>
        /// <returns>A task that represents the asynchronous update operation.</returns>
        Task<ProjectDetailsDto> Update ( ProjectDetailsDto template );

        /// <summary>
        /// Toggles whether the project is active.
        /// </summary>
        /// <param name="Id">The unique identifier of the project.</param>
        /// <param name="Active">True to activate the project, or false to deactivate it.</param>
        /// <returns>A task that represents the asynchronous toggle operation.</returns>
        Task Toggle ( Guid Id, bool Active );
    }
}
