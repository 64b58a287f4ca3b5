/*
 * An undoable command that applies an edit-layout request within a host project.
 */
namespace Torridor.Business.Commands.Feature
{
    public interface IEditLayoutCommand : ICommand, IDisposable
    {
        Task<CommandResult<DTO.Features.EditLayoutResult>> Do(DTO.Features.EditLayoutRequest request, Guid HostProjectId);
    }
}
