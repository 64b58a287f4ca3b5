/*
 * An undoable command that updates a layer from a template; unlike the other layer commands, it
 * takes no project id.
 */
using Torridor.Business.DTO.Projects;

namespace Torridor.Business.Commands.Layer
{
    public interface IUpdateLayerCommand : ICommand, IDisposable
    {
        Task<CommandResult<ProjectDetailsDto.LayerInfo>> Do(ProjectDetailsDto.LayerInfo TemplateLayer);
    }
}
