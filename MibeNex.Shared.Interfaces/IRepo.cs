/*
 * Declares data operations for one entity type keyed by TKey: adds, reads by id, by id set or by
 * filter, updates, deletes, and a composable query.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore.Query;

namespace MibeNex.Shared.Interfaces;

/// <summary>
/// The constraint ties the repository key type to the entity's Id type.
/// </summary>
public interface IRepo<TEntity, TKey> where TEntity : IEntity<TKey>
{
    void Add(TEntity entity);
    Task AddAsync(TEntity entity);
    /// <summary>
    /// An array or List argument binds to its exact overload instead of the IEnumerable one.
    /// </summary>
    void AddRange(TEntity[] range);
    void AddRange(IEnumerable<TEntity> range);
    void AddRange(List<TEntity> range);
    TKey AddAndReturnId(TEntity entity);
    TEntity Get(TKey id);
    IEnumerable<TEntity> GetAll();
    void Update(TEntity entity);

    bool Delete(TKey id);
    Task<bool> DeleteAsync(TKey id);
    /// <summary>
    /// Predicates are expression trees, so a LINQ provider can translate them; includes receives the
    /// query and returns it with Include calls chained.
    /// </summary>
    Task<TEntity> GetAsync(
        TKey id,
        Expression<System.Func<TEntity, bool>>? predicate = null,
        System.Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>>? includes = null);
    Task<IEnumerable<TEntity>> GetByIdsAsync(
        IEnumerable<TKey> ids,
        Expression<System.Func<TEntity, bool>>? predicate = null,
        System.Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>>? includes = null);
    Task<IEnumerable<TEntity>> GetAllAsync(
        Expression<System.Func<TEntity, bool>>? predicate = null,
        System.Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>>? includes = null,
        System.Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>>? orderBy = null);
    /// <summary>
    /// Returns an unexecuted IQueryable for further composition; disableTracking defaults to true
    /// and ignoreQueryFilters to false.
    /// </summary>
    IQueryable<TEntity> Query(
        Expression<System.Func<TEntity, bool>>? predicate = null,
        System.Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>>? includes = null,
        System.Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>>? orderBy = null,
        bool disableTracking = true,
        bool ignoreQueryFilters = false);
}
