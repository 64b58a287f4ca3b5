using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Npgsql;
using Torridor.Business.Exceptions;
using Torridor.Business.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Torridor.DataEf
{
    [method: SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
    public class EfRepository(TorridorDbContext torridorDbContext, ILogger<EfRepository> logger = null) : ITorridorRepository, IPostCommitQueue
    {
        public TorridorDbContext TorridorDbContext { get; private set; } = torridorDbContext;

        private readonly ILogger<EfRepository> Logger = logger;

        // Actions deferred until commit + the active transaction.
        private readonly object DeferLock = new();
        private EfTransaction ActiveTransaction;
        private List<Func<Task>> DeferredActions;

        /// <summary>
        /// Advisory lock namespace for per-project feature serialization.
        /// </summary>
        public const int FeatureLockNamespace = 406001;

        /// <summary>
        /// Wait budget for an interactive feature lock.
        /// </summary>
        public const int FeatureLockBudgetMs = 15000;

        /// <summary>
        /// Command timeout for a background feature lock.
        /// </summary>
        private const int BackgroundFeatureLockTimeoutSeconds = 600;

        /// <summary>
        /// {{0}} becomes the literal placeholder {0}, which ExecuteSqlRawAsync binds as a
        /// parameter; the project id is never formatted into the text. Key pair is (406001,
        /// hashtext(projectId)).
        /// </summary>
        private static readonly string BackgroundFeatureLockSql =
            $"SELECT pg_advisory_xact_lock({FeatureLockNamespace}, hashtext({{0}}::text));";

        /// <summary>
        /// Sets lock_timeout to 15000ms only around the lock call, then restores the default so
        /// later statements in the same transaction are not bounded by it.
        /// </summary>
        private static readonly string InteractiveFeatureLockSql =
            $"SET LOCAL lock_timeout = '{FeatureLockBudgetMs}ms'; " +
            $"{BackgroundFeatureLockSql} SET LOCAL lock_timeout = DEFAULT;";

        public void Dispose()
        {
            // Clearing under DeferLock makes a concurrent TryDeferUntilCommit see the null context
            // and return false rather than queue into a dropped list.
            lock (DeferLock)
            {
                TorridorDbContext = null;
                ActiveTransaction = null;
                DeferredActions = null;
            }
        }

        public IQueryable<T> Get<T>(params string[] includes) where T : class
        {
            // Include takes navigation path strings; an unknown name fails only when the query
            // runs.
            IQueryable<T> query = TorridorDbContext.Set<T>();

            foreach (string include in includes)
                query = query.Include(include);

            return query;
        }

        /// <summary>
        /// Add the template (no need to call save changes)
        /// </summary>
        public T Add<T>(T template) where T : class
        {
            return TorridorDbContext.Set<T>().Add(template).Entity;
        }

        /// <summary>
        /// Add range of templates
        /// </summary>
        public async Task AddRangeAsync<T>(params T[] template) where T : class
        {
            await TorridorDbContext.Set<T>().AddRangeAsync(template);
        }

        /// <summary>
        /// Live (not detached copy) tracked entity of this context for
        /// setup-time canonical-instance enforcement; null when untracked.
        /// </summary>
        public T FindTracked<T>(Func<T, bool> predicate) where T : class
        {
            return TorridorDbContext.Set<T>().Local.FirstOrDefault(predicate);
        }

        /// <summary>
        /// Add the template (no need to call save changes)
        /// </summary>
        public async Task<T> AddAsync<T>(T template) where T : class
        {
            // AddAsync is awaited before Result is read, so Result does not block.
            var added = TorridorDbContext.Set<T>().AddAsync(template);
            await added;
            return added.Result.Entity;
        }

        /// <summary>
        /// Update the template (no need to call save changes)
        /// </summary>
        public T Update<T>(T template) where T : class
        {
            // Attach then forcing Modified marks every property changed, so the update writes all
            // columns, not only the edited ones.
            var attached = TorridorDbContext.Set<T>().Attach(template);
            attached.State = Microsoft.EntityFrameworkCore.EntityState.Modified;
            return attached.Entity;
        }

        /// <summary>
        /// Delete all rows of type T matching the whereClause IN ONE SINGLE DELETE
        /// STATEMENT (no entities are loaded). Needed for bulk cascade deletes:
        /// per-entity Remove()s would first materialize and change-track every
        /// child entity.
        /// </summary>
        public async Task<int> DeleteFromQuery<T>(Expression<Func<T, bool>> whereClause) where T : class
        {
            // Runs immediately on the database, bypasses the change tracker, and takes part in the
            // active transaction if one is open; tracked copies of deleted rows stay in memory.
            return await TorridorDbContext.Set<T>().Where(whereClause).ExecuteDeleteAsync();
        }

        /// <summary>
        /// Remove the template range(no need to call save changes)
        /// </summary>
        public void Delete<T>(IEnumerable<T> items) where T : class
        {
            TorridorDbContext.Set<T>().RemoveRange(items);
        }

        public void Delete<T>(T single) where T : class
        {
            TorridorDbContext.Set<T>().Remove(single);
        }

        /// <summary>
        /// Save the changes
        /// </summary>
        public Task<int> SaveChangesAsync()
        {
            return TorridorDbContext.SaveChangesAsync();
        }

        /// <summary>
        /// Save the changes
        /// </summary>
        public void SaveChanges()
        {
            TorridorDbContext.SaveChanges();
        }

        /// <summary>
        /// Detach every tracked entity (performance: keep the change tracker small)
        /// </summary>
        public void ClearChangeTracker()
        {
            TorridorDbContext.ChangeTracker.Clear();
        }

        /// <summary>
        /// Set the database command timeout (seconds).
        /// </summary>
        public void SetCommandTimeout(int seconds)
        {
            TorridorDbContext.Database.SetCommandTimeout(seconds);
        }

        /// <summary>
        /// Begin a transaction: open, <see cref="EndTransaction"/> to close
        /// </summary>
        public ITorridorDataTransaction BeginTransaction(string Name)
        {
            // The database transaction is opened before taking DeferLock; beginning a second one
            // replaces the active transaction and discards its queued actions.
            var efTransaction = new EfTransaction(TorridorDbContext.Database.BeginTransaction(), Name, this);
            lock (DeferLock)
            {
                ActiveTransaction = efTransaction;
                DeferredActions = [];
            }
            return efTransaction;
        }

        /// <summary>
        /// Serialize all writers on one project: a transaction-scoped Postgres
        /// advisory lock that blocks (queues) until any other writer on the same
        /// project finishes, then is released automatically at COMMIT/ROLLBACK.
        /// Per-project (not global) so different projects write fully in parallel.
        /// Interactive callers use the bounded budget; background callers the long one.
        /// </summary>
        public async Task LockProjectFeatures(Guid projectId, bool interactive = true)
        {
            // The xact-scoped lock belongs to the ACTIVE transaction; refuse to
            // silently acquire it on an implicit one.
            lock (DeferLock)
            {
                // Without an explicit transaction the advisory lock would be released as soon as
                // its own implicit statement ended, serializing nothing.
                if (ActiveTransaction == null)
                {
                    throw new InvalidOperationException(
                        "LockProjectFeatures needs an open transaction.");
                }
            }

            try
            {
                if (interactive)
                {
                    // Bounded wait; SET LOCAL is itself transaction-scoped, so the
                    // timeout dies with the transaction.
                    await ExecuteSql(InteractiveFeatureLockSql, projectId);
                    return;
                }

                // Background writers wait their turn under a long command timeout.
                await ExecuteSqlWithTimeout(
                    BackgroundFeatureLockSql,
                    timeoutSeconds: BackgroundFeatureLockTimeoutSeconds,
                    projectId);
            }
            catch (Exception ex) when (TorridorConflictException.IsLockFailure(ex))
            {
                // The SqlState is read from the exception or its inner exception, since the
                // Postgres error may arrive wrapped.
                Logger?.LogWarning(
                    "Project {ProjectId} feature lock not acquired ({Kind}); answering busy",
                    projectId,
                    ex is PostgresException postgresException ? postgresException.SqlState : (ex.InnerException as PostgresException)?.SqlState);
                // Lock failures become a busy conflict; any other exception propagates unchanged.
                throw TorridorConflictException.Busy(ex);
            }
        }

        /// <summary>
        /// Defer an action until the active transaction commits, or drop it on rollback.
        /// </summary>
        public bool TryDeferUntilCommit(Func<Task> action)
        {
            lock (DeferLock)
            {
                // A null/closed context or no active transaction means "can't defer" -> false.
                if (TorridorDbContext == null || ActiveTransaction == null || DeferredActions == null)
                    return false;

                DeferredActions.Add(action);
                return true;
            }
        }

        /// <summary>
        /// Atomically detach the transaction's deferred actions. committed=true
        /// hands them to the caller to run AFTER COMMIT; false drops them
        /// (rollback / natural Dispose).
        /// </summary>
        internal IReadOnlyList<Func<Task>> EndTransaction(EfTransaction transaction, bool committed)
        {
            List<Func<Task>> deferred;
            lock (DeferLock)
            {
                // A transaction that is no longer active, for example one already ended or
                // replaced by a later BeginTransaction, gets an empty list and leaves the current
                // state untouched.
                if (!ReferenceEquals(ActiveTransaction, transaction))
                    return Array.Empty<Func<Task>>();

                deferred = DeferredActions;
                ActiveTransaction = null;
                DeferredActions = null;
            }

            // Detaching happens before these checks, so the slot is cleared even when nothing was
            // queued.
            if (deferred == null || deferred.Count == 0)
                return Array.Empty<Func<Task>>();

            if (!committed)
            {
                Logger?.LogDebug("Transaction '{Name}' ended without commit; dropped {Count} deferred action(s)",
                    transaction.Name, deferred.Count);
                return Array.Empty<Func<Task>>();
            }

            return deferred;
        }

        /// <summary>
        /// Run deferred post-commit actions strictly after the commit; each is
        /// isolated so one failure can't strand the rest.
        /// </summary>
        internal async Task RunDeferred(IReadOnlyList<Func<Task>> deferred, string transactionName)
        {
            if (deferred.Count == 0)
                return;

            Logger?.LogDebug("Transaction '{Name}' committed; running {Count} deferred action(s)",
                transactionName, deferred.Count);

            // Actions run one after another in queue order; each failure is logged and swallowed,
            // so CommitAsync never throws because of them.
            foreach (Func<Task> action in deferred)
            {
                try
                {
                    await action();
                }
                catch (Exception ex)
                {
                    Logger?.LogWarning(ex,
                        "Deferred post-commit action failed for transaction '{Name}'", transactionName);
                }
            }
        }

        public async Task<int> ExecuteSql(string sql, params object[] parameters)
        {
            return await TorridorDbContext.Database.ExecuteSqlRawAsync(sql, parameters);
        }

        /// <summary>
        /// ExecuteSql with a command timeout around the call; the previous
        /// timeout is restored afterwards.
        /// </summary>
        public async Task<int> ExecuteSqlWithTimeout(string sql, int timeoutSeconds, params object[] parameters)
        {
            var db = TorridorDbContext.Database;
            // The previous timeout may be null, meaning the provider default, and is restored as
            // is.
            var prevTimeout = db.GetCommandTimeout();
            db.SetCommandTimeout(timeoutSeconds);
            try
            {
                return await db.ExecuteSqlRawAsync(sql, parameters);
            }
            finally
            {
                db.SetCommandTimeout(prevTimeout);
            }
        }

        /// <summary>
        /// Snapshot of pending tracked-entity changes (DetectChanges first so
        /// manual index fixups are captured). Used by insert-observed hooks.
        /// </summary>
        public IReadOnlyList<PendingEntityChange> GetPendingChanges()
        {
            var tracker = TorridorDbContext.ChangeTracker;
            // DetectChanges runs first because AutoDetectChanges may be suspended, and Entries
            // alone would then miss edits made since the last scan.
            tracker.DetectChanges();

            var changes = new List<PendingEntityChange>();
            foreach (var entry in tracker.Entries())
            {
                PendingChangeKind kind;
                switch (entry.State)
                {
                    case Microsoft.EntityFrameworkCore.EntityState.Added: kind = PendingChangeKind.Added; break;
                    case Microsoft.EntityFrameworkCore.EntityState.Modified: kind = PendingChangeKind.Modified; break;
                    case Microsoft.EntityFrameworkCore.EntityState.Deleted: kind = PendingChangeKind.Deleted; break;
                    // Unchanged and Detached entries are not reported.
                    default: continue;
                }

                var modifiedProps = entry.Properties
                    .Where(p => p.IsModified)
                    .Select(p => p.Metadata.Name)
                    .ToList();

                // Reports the current value for Added entries, which have no stored original, and
                // the original value otherwise, as it was before the pending change.
                var captured = entry;
                changes.Add(new PendingEntityChange(
                    entry.Entity,
                    kind,
                    modifiedProps,
                    name => captured.State == Microsoft.EntityFrameworkCore.EntityState.Added
                        ? captured.Property(name).CurrentValue
                        : captured.Property(name).OriginalValue));
            }
            return changes;
        }

        /// <summary>
        /// Set ROW-LOAD semantics (CurrentValue == OriginalValue, IsModified
        /// cleared) for an entity without lowering its tracker state, so
        /// post-save hooks (OnModified) treat later edits as really modified.
        /// </summary>
        public void SetLoadedValue<T>(T entity, string propertyName, object value) where T : class
        {
            var propertyEntry = TorridorDbContext.Entry(entity).Property(propertyName);
            // OriginalValue is set too, so a later comparison sees no difference for this value;
            // IsModified false keeps it out of the next UPDATE.
            propertyEntry.CurrentValue = value;
            propertyEntry.OriginalValue = value;
            propertyEntry.IsModified = false;
        }

        /// <summary>
        /// Pause change detection for the scope (restored on dispose).
        /// </summary>
        public IDisposable SuspendChangeDetection()
        {
            var tracker = TorridorDbContext.ChangeTracker;
            var previous = tracker.AutoDetectChangesEnabled;
            tracker.AutoDetectChangesEnabled = false;

            // The returned scope restores the earlier setting rather than forcing true, so nested
            // suspensions unwind correctly.
            return new ActionDisposable(() => tracker.AutoDetectChangesEnabled = previous);
        }

        /// <summary>
        /// Runs the action once, whether disposed explicitly or via `using`
        /// (double-dispose guarded via Interlocked).
        /// </summary>
        [method: SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "diag")]
        [method: SuppressMessage("Microsoft.Usage", "CA2219:ExceptionsShouldNotBeThrownInFinallyBlocks", Justification = "diag")]
        private sealed class ActionDisposable(Action onDispose) : IDisposable
        {
            private Action _onDispose = onDispose;

            public void Dispose()
            {
                // Exchange takes the action and leaves null in one step, so a second Dispose, even
                // on another thread, invokes nothing.
                System.Threading.Interlocked.Exchange(ref _onDispose, null)?.Invoke();
            }
        }
    }
}
