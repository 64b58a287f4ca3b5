/*
 * A named, disposable data transaction that commits asynchronously or rolls back synchronously.
 */
namespace Torridor.Business.Services
{
    public interface ITorridorDataTransaction : IDisposable
    {
        string Name { get; set; }

        Task CommitAsync();

        void Rollback();
    }
}
