/*
 * Reports an entity's state as an int and is disposable.
 */
namespace Torridor.Business.Services
{
    public interface IEntityEvaluator : IDisposable
    {
        int GetEntityState<T>(T entity);
    }
}
