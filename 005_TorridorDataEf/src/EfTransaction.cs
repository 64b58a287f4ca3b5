using Torridor.Business.Services;
using System;
using System.Threading.Tasks;

namespace Torridor.DataEf
{
    /// <summary>
    /// An opened transaction
    /// </summary>
    public class EfTransaction : ITorridorDataTransaction
    {
        private readonly EfRepository Repository;

        /// <summary>
        /// Open a transaction. Use EfRepository.BeginTransaction for a transaction
        /// </summary>
        internal EfTransaction(Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction innerTransaction, string name, EfRepository repository)
        {
            InnerTransaction = innerTransaction;
            Name = name;
            Repository = repository;
        }

        /// <summary>
        /// Commits changes on the transaction
        /// </summary>
        /// <returns></returns>
        public async Task CommitAsync()
        {
            try
            {
                // If the commit throws, EndTransaction still runs with committed false, so queued
                // post-commit actions never fire for a transaction that may not have landed.
                await InnerTransaction.CommitAsync();
            }
            catch
            {
                // Detach without running deferred actions, then propagate the original failure.
                Repository.EndTransaction(this, committed: false);
                throw;
            }

            // Committed: atomically detach, then run the deferred post-commit actions.
            var deferred = Repository.EndTransaction(this, committed: true);
            // Deferred actions run only after EndTransaction has detached them, so an action that
            // opens a new transaction on this repository starts from a clean slot.
            await Repository.RunDeferred(deferred, Name);
        }

        /// <summary>
        /// Aborts a transaction
        /// </summary>
        public void Rollback()
        {
            try
            {
                // EndTransaction runs in finally so the repository slot is cleared even when the
                // database rollback throws.
                InnerTransaction.Rollback();
            }
            finally
            {
                // Deferred actions are dropped on rollback.
                Repository.EndTransaction(this, committed: false);
            }
        }

        /// <summary>
        /// the entity framework tx
        /// </summary>
        public Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction InnerTransaction { get; private set; }

        /// <summary>
        /// Transaction name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Dispose a transaction
        /// </summary>
        public void Dispose()
        {
            // Safe to call after CommitAsync or Rollback: EndTransaction returns nothing once this
            // transaction is no longer the active one.
            Repository.EndTransaction(this, committed: false);
            InnerTransaction?.Dispose();
            InnerTransaction = null;
            Name = null;
        }
    }
}
