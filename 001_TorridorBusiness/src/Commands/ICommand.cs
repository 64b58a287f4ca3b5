using Torridor.Business.DomainEntities.Projects;

namespace Torridor.Business.Commands
{
    /// <summary>
    /// A reversible edit. Its Serializer holds the state that Undo and Redo replay, and
    /// VersionProjectEntities records new versions.
    /// </summary>
    public interface ICommand : IDisposable
    {
        ICommandSerializer Serializer { get; }
        Task Redo();
        Task Undo();

        /// <summary>
        /// Set IsModified = false, which preserves the state of your changes. Set EntityState.Detached, which detaches all entities and stops tracking the context. Create a new version of your entities by setting Id = null and VersionIndex = entity.VersionIndex + 1. Call SaveChanges again with your new set of entities to version your entities.
        /// </summary>
        string VersionProjectEntities(Guid HostProjectId, VersionableSet versions);
    }
}
