/*
 * An undoable command that deletes features by id from a host project.
 */
namespace Torridor.Business.Commands.Feature
{
    public interface IDeleteFeaturesCommand : ICommand, IDisposable
    {
        Task<CommandResult<IEnumerable<Guid>>> Do(IEnumerable<Guid> FeatureIds, Guid HostProjectId);
    }
}
