/*
 * Inserts a list into a named table in batches of a given size, using the given column names.
 */
namespace Torridor.Business.Services
{
    public interface IBulkInsert: IDisposable
    {
        void BulkInsert<T>(IList<T> Data, int BatchSize, string TableName, params string[] cols) where T : class;
    }
}
