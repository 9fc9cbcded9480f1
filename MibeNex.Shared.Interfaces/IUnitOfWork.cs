/*
 * Exposes raw queries and typed repositories together with saving, commit and rollback, each
 * offered in blocking and asynchronous forms.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace MibeNex.Shared.Interfaces;

public interface IUnitOfWork : IDisposable
{
    IQueryable<T> Query<T>() where T : class;
    IRepo<T, K> GetRepository<T, K>() where T : class, IEntity<K>;
    int Complete();
    Task<int> CompleteAsync();
    void CommitTransaction();
    Task CommitTransactionAsync();
    void Rollback();
    Task RollbackAsync();
}
