/*
 * An undoable command that deletes one layout from a host project.
 */
namespace Torridor.Business.Commands.Feature
{
    public interface IDeleteLayoutCommand : ICommand, IDisposable
    {
        Task<CommandResult<DTO.Features.DeleteLayoutResult>> Do(Guid LayoutId, Guid HostProjectId);
    }
}
