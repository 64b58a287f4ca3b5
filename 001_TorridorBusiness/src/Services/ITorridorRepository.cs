using System.Linq.Expressions;

namespace Torridor.Business.Services
{
    /// <summary>The kind of change a tracked entity carries.</summary>
    public enum PendingChangeKind
    {
        Added,
        Modified,
        Deleted
    }

    /// <summary>
    /// Raw-SQL writes and DeleteFromQuery bypass the change tracker. After them, call
    /// SetLoadedValue or ClearChangeTracker before trusting tracked entities, otherwise a later
    /// SaveChanges can act on stale loaded values. FindTracked sees only entities already tracked
    /// and finds nothing that exists only in the database.
    /// </summary>
    public interface ITorridorRepository : IDisposable
    {
        /// <summary>
        /// Queries the entity set with the given includes.
        /// </summary>
        IQueryable<T> Get<T>(params string[] includes) where T : class;
        T Add<T>(T template) where T : class;
        Task<T> AddAsync<T>(T template) where T : class;
        T Update<T>(T template) where T : class;
        // A list or query matches both overloads; the priority makes it delete its items.
        [System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        void Delete<T>(IEnumerable<T> items) where T : class;
        void Delete<T>(T single) where T : class;

        /// <summary>
        /// Set-based DELETE FROM the entity's table — matching rows never round-trip through C#.
        /// </summary>
        Task<int> DeleteFromQuery<T>(Expression<Func<T, bool>> whereClause) where T : class;

        /// <summary>
        /// Inserts entities in bulk. All entities must be the same CLR type.
        /// </summary>
        Task AddRangeAsync<T>(params T[] template) where T : class;

        /// <summary>
        /// Walks the change tracker for a tracked entity matching the predicate, without
        /// a DB round-trip.
        /// </summary>
        T FindTracked<T>(Func<T, bool> predicate) where T : class;

        /// <summary>
        /// IPostCommitQueue.TryDeferUntilCommit depends on a pending transaction begun here.
        /// </summary>
        ITorridorDataTransaction BeginTransaction(string Name);

        /// <summary>
        /// Takes the project's exclusive feature lock before edit commands run.
        /// </summary>
        /// <param name="interactive">True for a user edit.</param>
        Task LockProjectFeatures(Guid projectId, bool interactive = true);

        /// <summary>
        /// Pass values through parameters rather than splicing them into sql.
        /// </summary>
        Task<int> ExecuteSql(string sql, params object[] parameters);

        /// <summary>
        /// ExecuteSql with a per-command timeout override.
        /// </summary>
        Task<int> ExecuteSqlWithTimeout(string sql, int timeoutSeconds, params object[] parameters);

        /// <summary>
        /// Writes the tracked Add, Update and Delete changes. It does not include rows already
        /// written by raw SQL.
        /// </summary>
        Task<int> SaveChangesAsync();
        void SaveChanges();

        /// <summary>
        /// Detaches every tracked entity from the change tracker.
        /// </summary>
        void ClearChangeTracker();

        /// <summary>
        /// The entities currently tracked with pending changes, with the kind of change.
        /// </summary>
        IReadOnlyList<PendingEntityChange> GetPendingChanges();

        /// <summary>
        /// Raw-SQL writes (ExecuteSql, ExecuteSqlWithTimeout) bypass the change tracker, so a tracked entity
        /// keeps its stale loaded value. This overwrites the named property's loaded value in place.
        /// </summary>
        void SetLoadedValue<T>(T entity, string propertyName, object value) where T : class;

        /// <summary>
        /// Sets the command timeout (seconds) for this repository's context, in place.
        /// </summary>
        void SetCommandTimeout(int seconds);

        /// <summary>
        /// Suspends change-tracker auto-detection for the lifetime of the returned scope.
        /// </summary>
        IDisposable SuspendChangeDetection();
    }
}
