/*
 * An undoable command that applies a segmentation update to a project; the returned details may be
 * null.
 */
using Torridor.Business.DTO.Projects;

namespace Torridor.Business.Commands.ProjectCommands
{
    public interface IUpdateProjectDetailsCommand:ICommand, IDisposable
    {
        Task<CommandResult<ProjectDetailsDto?>> Do(ProjectSegmentationUpate TemplateData);
    }
}
