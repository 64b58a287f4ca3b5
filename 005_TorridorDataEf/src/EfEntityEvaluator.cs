using Torridor.Business.Services;

namespace Torridor.DataEf
{
    /// <summary>
    /// class to access the state of an entity in the EF TorridorDbContext
    /// </summary>
    public class EfEntityEvaluator : IEntityEvaluator
    {
        /// <summary>
        /// the context
        /// </summary>
        public TorridorDbContext TorridorDbContext { get; private set; }

        /// <summary>
        /// Build the instance using a DbContext
        /// </summary>
        /// <param name="torridorDbContext"></param>
        public EfEntityEvaluator(TorridorDbContext torridorDbContext)
        {
            this.TorridorDbContext = torridorDbContext;
        }

        /// <summary>
        /// Get the entity state
        /// </summary>
        public int GetEntityState<T>(T entity)
        {
            // The value is the EntityState enum cast to int; an entity this context does not track
            // reports Detached.
            return (int)TorridorDbContext.Entry((object)entity).State;
        }

        /// <summary>
        /// Dispose the instance
        /// </summary>
        public void Dispose()
        {
            TorridorDbContext = null;
        }
    }
}
