/*
 * An undoable command that adds a new layer to a host project and returns the layer DTO.
 */
using Torridor.Business.DTO.Projects;

namespace Torridor.Business.Commands.Layer
{
    public interface IAddLayerCommand : ICommand, IDisposable
    {
        Task<CommandResult<ProjectDetailsDto.NewLayerDto>> Do(ProjectDetailsDto.NewLayerDto Layer, Guid HostProjectId);
    }
}
