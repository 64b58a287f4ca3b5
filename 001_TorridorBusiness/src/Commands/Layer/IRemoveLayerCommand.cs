/*
 * An undoable command that removes a layer from a host project by id.
 */
namespace Torridor.Business.Commands.Layer
{
    public interface IRemoveLayerCommand : ICommand, IDisposable
    {
        Task<CommandResult<Guid>> Do(Guid LayerId, Guid HostProjectId);
    }
}
