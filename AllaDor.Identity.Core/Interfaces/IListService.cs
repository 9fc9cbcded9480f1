/*
 * Generic contract shared by the management services for one entity type with keys of type TKey:
 * create, create-or-update, update, delete and lookups by id, id list or name. Overloads taking a
 * convert function map each entity to a shape the caller chooses. Overloads taking includes let
 * the caller say which related data EF Core loads with the entity.
 */
using Microsoft.EntityFrameworkCore.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace MibeNex.Identity.Interfaces
{
    public interface IListService<TCreate, TUpdate, TEntity, TCreateOrUpdate, TKey>
    {
        string EntityName { get; }
        public Task<TEntity> AddAsync(TCreate entity);
        public Task<T> AddAsync<T>(TCreate create, Func<TEntity, T> convert);
        public Task<IEnumerable<TEntity>> AddRangeAsync(IEnumerable<TCreate> listToCreate);
        public Task<IEnumerable<T>> AddRangeAsync<T>(IEnumerable<TCreate> listToCreate, Func<TEntity, T> convert);
        /// <summary>
        /// Takes create-or-update models in one batch, with deleteNotExisting passed through as a
        /// flag on the same call.
        /// </summary>
        public Task<IEnumerable<TEntity>> SetRangeAsync(IEnumerable<TCreateOrUpdate> listToUpdate, bool deleteNotExisting);
        public Task<IEnumerable<T>> SetRangeAsync<T>(IEnumerable<TCreateOrUpdate> listToUpdate, bool deleteNotExisting, Func<TEntity, T> convert);
        public Task UpdateAsync(TKey id, TUpdate entity);
        public Task DeleteAsync(TKey id);
        public Task DeleteRangeAsync(IEnumerable<TKey> ids);

        public Task<IEnumerable<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includes);
        public Task<IEnumerable<T>> GetAllAsync<T>(Func<TEntity, T> convert);
        public Task<IEnumerable<TEntity>> GetAllAsync();
        public Task<TEntity> GetByIdAsync(TKey id, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includes);
        public Task<IEnumerable<TEntity>> GetByIdsAsync(IEnumerable<TKey> ids);
        public Task<TEntity> GetByIdAsync(TKey id);
        public Task<T> GetByIdAsync<T>(TKey id, Func<TEntity, T> convert);
        public Task<TEntity> GetByNameAsync(string name, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> includes);
        public Task<T> GetByNameAsync<T>(string name, Func<TEntity, T> convert);
        public Task<TEntity> GetByNameAsync(string name);
        /// <summary>
        /// Returns an IQueryable rather than a loaded list, so filters the caller composes on it
        /// run only when it is enumerated. disableTracking is true unless the caller passes false.
        /// </summary>
        public IQueryable<TEntity> Query(
            Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>>? includes = null,
            bool disableTracking = true);

    }
}
