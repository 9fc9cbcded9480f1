/*
 * The IRepo of one entity type over the unit of work's DbContext. Adds, updates and deletes are
 * tracked and reach the database when the unit of work completes; AddAndReturnId saves at once so
 * that a generated key is known. Reads by id return null for an unknown id.
 */
using System.Linq.Expressions;
using MibeNex.Shared.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;

namespace MibeNexService;

/// <summary>
/// Wraps one DbSet of the given DbContext and passes each call through to it; only AddAndReturnId
/// calls SaveChanges itself, so other writes wait for whoever saves that context. Repos built on
/// the same context share its change tracker. Reads by id go through Query with tracking on and
/// filter on the Id property through HasId, which EF Core can translate to SQL.
/// </summary>
public class GenericRepo<TEntity, TKey> : IRepo<TEntity, TKey> where TEntity : class, IEntity<TKey>
{
    private readonly DbContext _context;
    private readonly DbSet<TEntity> _set;

    public GenericRepo(DbContext context)
    {
        _context = context;
        _set = context.Set<TEntity>();
    }

    public void Add(TEntity entity) => _set.Add(entity);

    public async Task AddAsync(TEntity entity) => await _set.AddAsync(entity);

    public void AddRange(TEntity[] range) => _set.AddRange(range);

    public void AddRange(IEnumerable<TEntity> range) => _set.AddRange(range);

    public void AddRange(List<TEntity> range) => _set.AddRange(range);

    /// <summary>
    /// SaveChanges here also writes every other change pending on the shared context, not just this
    /// entity.
    /// </summary>
    public TKey AddAndReturnId(TEntity entity)
    {
        _set.Add(entity);
        _context.SaveChanges();
        return entity.Id;
    }

    /// <summary>
    /// Find looks among tracked entities before it queries; the null-forgiving operator only quiets
    /// the compiler, so an unknown id still returns null.
    /// </summary>
    public TEntity Get(TKey id) => _set.Find(id)!;

    /// <summary>
    /// Loads the whole table into memory, with tracking on.
    /// </summary>
    public IEnumerable<TEntity> GetAll() => _set.ToList();

    public void Update(TEntity entity) => _set.Update(entity);

    /// <summary>
    /// A found entity is only marked for removal; the row goes at the next save.
    /// </summary>
    public bool Delete(TKey id)
    {
        var entity = _set.Find(id);
        if (entity == null)
            return false;
        _set.Remove(entity);
        return true;
    }

    public async Task<bool> DeleteAsync(TKey id)
    {
        var entity = await _set.FindAsync(id);
        if (entity == null)
            return false;
        _set.Remove(entity);
        return true;
    }

    /// <summary>
    /// The id condition comes after predicate and includes, so the row must also match the
    /// predicate; otherwise the result is null.
    /// </summary>
    public async Task<TEntity> GetAsync(TKey id, Expression<Func<TEntity, bool>>? predicate = null, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>>? includes = null)
        => (await Query(predicate, includes, disableTracking: false).FirstOrDefaultAsync(HasId(() => id, Expression.Equal)))!;

    public async Task<IEnumerable<TEntity>> GetByIdsAsync(IEnumerable<TKey> ids, Expression<Func<TEntity, bool>>? predicate = null, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>>? includes = null)
    {
        // Materialised once, so the closure holds a list that EF Core sends as a single parameter
        // to the Enumerable.Contains condition.
        var idList = ids.ToList();
        return await Query(predicate, includes, disableTracking: false)
            .Where(HasId(() => idList, (list, key) => Expression.Call(typeof(Enumerable), nameof(Enumerable.Contains), [typeof(TKey)], list, key)))
            .ToListAsync();
    }

    public async Task<IEnumerable<TEntity>> GetAllAsync(Expression<Func<TEntity, bool>>? predicate = null, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>>? includes = null, Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>>? orderBy = null)
        => await Query(predicate, includes, orderBy, disableTracking: false).ToListAsync();

    /// <summary>
    /// A condition on the entity's own Id property (not the interface's), so that EF Core
    /// translates it; the value comes from a closure and becomes a query parameter.
    /// </summary>
    private static Expression<Func<TEntity, bool>> HasId<TValue>(Expression<Func<TValue>> value, Func<Expression, Expression, Expression> condition)
    {
        var entity = Expression.Parameter(typeof(TEntity), "e");
        var key = Expression.Property(entity, typeof(TEntity).GetProperty(nameof(IEntity<TKey>.Id))!);
        return Expression.Lambda<Func<TEntity, bool>>(condition(value.Body, key), entity);
    }

    public IQueryable<TEntity> Query(Expression<Func<TEntity, bool>>? predicate = null, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>>? includes = null, Func<IQueryable<TEntity>, IOrderedQueryable<TEntity>>? orderBy = null, bool disableTracking = true, bool ignoreQueryFilters = false)
    {
        // Steps run in a fixed order, namely tracking and filter switches, includes, predicate,
        // then ordering. With disableTracking left true, later edits to the returned entities are
        // not saved; the Get methods pass false.
        IQueryable<TEntity> query = _set;
        if (disableTracking)
            query = query.AsNoTracking();
        if (ignoreQueryFilters)
            query = query.IgnoreQueryFilters();
        if (includes != null)
            query = includes(query);
        if (predicate != null)
            query = query.Where(predicate);
        return orderBy != null ? orderBy(query) : query;
    }
}
