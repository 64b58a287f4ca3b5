/*
 * An undoable command that sets a host project's layer order from a sorted id list.
 */
namespace Torridor.Business.Commands.Layer
{
    public interface ISortLayersCommand : ICommand, IDisposable
    {
        Task<CommandResult<List<Guid>>> Do(Guid HostProjectId, List<Guid> SortedLayerIds);
    }
}
