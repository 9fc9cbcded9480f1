/*
 * Wraps one scoped AppDbContext in a read-committed transaction opened at construction, hands out
 * cached generic repositories over that context, and saves or commits only when asked. Callers
 * save changes with Complete and then end the transaction with a commit or rollback.
 */
using MibeNex.Shared.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace MibeNexService
{
    public class UnitOfWork : IUnitOfWork
    {
        private readonly AppDbContext _context;
        private readonly Dictionary<Type, object> _repositories = new();
        private bool _disposed;
        /// <summary>
        /// Opened in the constructor and never replaced, so each instance supports only one commit
        /// or rollback.
        /// </summary>
        private IDbContextTransaction _transaction;

        public UnitOfWork(AppDbContext context)
        {
            this._context = context;
            _transaction = _context.Database.BeginTransaction(IsolationLevel.ReadCommitted);
        }

        public IRepo<T, K> GetRepository<T, K>() where T : class, IEntity<K>
        {
            // The cache is keyed by entity type alone, so each entity type gets one repository
            // instance per unit of work.
            if (!_repositories.ContainsKey(typeof(T)))
            {
                var repository = new GenericRepo<T, K>(_context);
                _repositories.Add(typeof(T), repository);
            }

            return (IRepo<T, K>)_repositories[typeof(T)];
        }

        public int Complete()
        {
            return _context.SaveChanges();
        }

        public async Task<int> CompleteAsync()
        {
            return await _context.SaveChangesAsync();
        }

        public void CommitTransaction()
        {
            // Commit does not save pending changes; Complete must run first or tracked edits are
            // not written.
            _transaction.Commit();
        }

        public async Task CommitTransactionAsync()
        {
            await _transaction.CommitAsync();
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    Complete();
                    _context.Dispose();
                }
            }

            _disposed = true;
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
            _context.Dispose();
        }

        /// <summary>
        /// Reads go through the same context, so they see this transaction's saved but uncommitted
        /// rows.
        /// </summary>
        public IQueryable<T> Query<T>() where T : class => _context.Set<T>().AsQueryable();

        public void Rollback()
        {
            _transaction.Rollback();
        }

        public async Task RollbackAsync()
        {
            await _transaction.RollbackAsync();
        }
    }
}
