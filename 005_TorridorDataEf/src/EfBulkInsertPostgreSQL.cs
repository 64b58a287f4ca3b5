using Torridor.Business.Services;
using System.Collections.Generic;

namespace Torridor.DataEf
{
    /// <summary>
    /// Bulk insert for Postgres env
    /// </summary>
    public class EfBulkInsertPostgreSQL(TorridorDbContext DbContext) : IBulkInsert
    {
        private TorridorDbContext _dbContext = DbContext;

        /// <summary>
        /// Bulk insert of <paramref name="Data"/> into <paramref name="TableName"/>
        /// </summary>
        public void BulkInsert<T>(IList<T> Data, int BatchSize, string TableName, params string[] cols) where T : class
        {
            // Data goes through the change tracker and SaveChanges; BatchSize, TableName and cols
            // have no effect here.
            _dbContext.Set<T>().AddRange(Data);
            _dbContext.SaveChanges();
        }

        /// <summary>
        /// Dispose the instance
        /// </summary>
        public void Dispose()
        {
            // Drops only the reference; the context is not disposed by this class.
            _dbContext = null;
        }
    }
}
