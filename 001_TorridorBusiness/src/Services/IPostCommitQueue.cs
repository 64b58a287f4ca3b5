namespace Torridor.Business.Services
{
    /// <summary>
    /// Defers a non-transactional side effect to run AFTER the enclosing domain transaction commits.
    /// </summary>
    public interface IPostCommitQueue
    {
        /// <summary>
        /// Queues <paramref name="action"/> to run after the current transaction commits.
        /// Returns false when the current repository has no pending transaction, in which
        /// case the caller should invoke <paramref name="action"/> directly.
        /// </summary>
        bool TryDeferUntilCommit(Func<Task> action);
    }
}
