/*
 * Provides the shared create, read, update, delete and bulk-sync logic that concrete list services
 * inherit, storing everything through an IRepo and leaving mapping and name lookup to subclasses.
 * Every add goes through ValidateAddAsync, the MapToEntity mapping and GetId before reaching the
 * repo. Updates and deletes first load the stored record, throwing NotFoundException when it is
 * absent, then run their validation hook. SetRangeAsync reuses these same methods, so a subclass
 * hook or override applies to bulk syncs as well. The Guid subclass supplies the id strategy.
 */
using System.Linq.Expressions;
using MibeNex.Identity.Core.Exceptions;
using MibeNex.Identity.Interfaces;
using MibeNex.Identity.Models;
using MibeNex.Shared.Interfaces;
using Alvezo.Shared.Modules.Tools;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.Extensions.Logging;

namespace MibeNex.Identity.Services;

/// <summary>
/// TKey is the id type; TCreateOrUpdate must expose Id so SetRangeAsync can decide between creating
/// and updating each item.
/// </summary>
public abstract class BaseListService<TCreate, TUpdate, TEntity, TCreateOrUpdate, TKey>(ILogger logger, IRepo<TEntity, TKey> repo)
	: IListService<TCreate, TUpdate, TEntity, TCreateOrUpdate, TKey>
	where TEntity : class, IEntity<TKey>
	where TCreateOrUpdate : IEntityWithId<TKey>
{
	protected readonly ILogger _logger = logger;
	protected readonly IRepo<TEntity, TKey> _repo = repo;

	/// <summary>
	/// Subclasses translate between the input models and the stored entity here; the base never
	/// copies fields itself.
	/// </summary>
	protected abstract TEntity MapToEntity(TCreate create);
	protected abstract void UpdateEntity(TUpdate source, TEntity target);
	protected abstract TCreate MapToCreate(TCreateOrUpdate item);
	protected abstract TUpdate MapToUpdate(TCreateOrUpdate item);
	/// <summary>
	/// Called once per new entity, so each call must return a fresh, unused key.
	/// </summary>
	protected abstract TKey GetId();

	/// <summary>
	/// Used as the type name in NotFoundException, for example "Role" for an entity class Role.
	/// </summary>
	public string EntityName => typeof(TEntity).Name;

	public virtual async Task<TEntity> AddAsync(TCreate create)
	{
		await ValidateAddAsync(create);
		var entity = MapToEntity(create);
		// The id is assigned after mapping, so any Id the mapping set is overwritten.
		entity.Id = GetId();
		await _repo.AddAsync(entity);
		return entity;
	}

	public virtual async Task<T> AddAsync<T>(TCreate create, Func<TEntity, T> convert)
	{
		ArgumentNullException.ThrowIfNull(convert);
		var entity = await AddAsync(create);
		return convert(entity);
	}

	public virtual async Task<IEnumerable<TEntity>> AddRangeAsync(IEnumerable<TCreate> listToCreate)
	{
		var results = new List<TEntity>();
		foreach (var create in listToCreate)
		{
			// Items are added one at a time in input order; if one throws, the earlier items have
			// already been passed to the repo and the rest are skipped.
			results.Add(await AddAsync(create));
		}
		return results;
	}

	public virtual async Task<IEnumerable<T>> AddRangeAsync<T>(IEnumerable<TCreate> listToCreate, Func<TEntity, T> convert)
	{
		ArgumentNullException.ThrowIfNull(convert);
		var results = await AddRangeAsync(listToCreate);
		return results.Select(t => convert(t)).ToList();
	}

	public virtual async Task DeleteAsync(TKey id)
	{
		// Loads with the include-all function so that ValidateDeleteAsync can inspect related
		// data.
		var result = await _repo.GetAsync(id, includes: GetIncludeAllFunc())
						   ?? throw new NotFoundException(EntityName, id);
		await ValidateDeleteAsync(result);
		await _repo.DeleteAsync(id);
	}

	public virtual async Task DeleteRangeAsync(IEnumerable<TKey> ids)
	{
		foreach (var id in ids)
		{
			// Stops at the first id that is missing or fails validation.
			await DeleteAsync(id);
		}
	}

	public virtual async Task UpdateAsync(TKey id, TUpdate entity)
	{
		// Loaded without includes, so ValidateUpdateAsync and UpdateEntity see only the entity's
		// own fields.
		var entityToUpdate = await _repo.GetAsync(id)
							 ?? throw new NotFoundException(EntityName, id);
		await ValidateUpdateAsync(entityToUpdate, entity);
		UpdateEntity(entity, entityToUpdate);
		// Stamped only after validation and mapping have succeeded.
		SetModified(entityToUpdate);
	}

	public virtual async Task<IEnumerable<TEntity>> SetRangeAsync(IEnumerable<TCreateOrUpdate> listToUpdate, bool deleteNotExisting)
	{
		var results = new List<TEntity>();
		foreach (var update in listToUpdate)
		{
			// A null result means a create, and the item's own Id is then ignored.
			var entity = await GetByIdAsync(update.Id);
			if (entity == null)
			{
				// Only created entities go into results; updated ones are not returned.
				results.Add(await AddAsync(MapToCreate(update)));
			}
			else
			{
				await UpdateAsync(update.Id, MapToUpdate(update));
			}
		}
		if (deleteNotExisting)
		{
			// Kept ids are the input ids plus the freshly generated ids. Example: stored A and B,
			// input A and X where X is absent; A is updated, X is created as N, then B is deleted
			// because it is in neither list.
			var saveIds = listToUpdate.Select(t => t.Id).Distinct().ToList();
			saveIds.AddRange(results.Select(t => t.Id));
			// Materialized with ToList before any delete runs, so the query is not enumerated
			// while records are being removed.
			var deletingItems = Query()
				.Where(entity => !saveIds.Contains(entity.Id))
				.Select(entity => entity.Id)
				.ToList();
			foreach (var id in deletingItems)
			{
				await DeleteAsync(id);
			}
		}
		return results;
	}

	public virtual async Task<IEnumerable<T>> SetRangeAsync<T>(IEnumerable<TCreateOrUpdate> listToUpdate, bool deleteNotExisting, Func<TEntity, T> convert)
	{
		ArgumentNullException.ThrowIfNull(convert);
		var values = await SetRangeAsync(listToUpdate, deleteNotExisting);
		return values.Select(t => convert(t)).ToList();
	}

	public virtual async Task<TEntity?> GetByIdAsync(TKey id, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>>? includes)
	{
		var result = await _repo.GetAsync(id, includes: includes);
		return result;
	}

	public virtual async Task<TEntity?> GetByIdAsync(TKey id)
	{
		var result = await _repo.GetAsync(id, includes: GetIncludeAllFunc());
		return result;
	}

	public virtual async Task<IEnumerable<TEntity>?> GetByIdsAsync(IEnumerable<TKey> ids)
	{
		var result = await _repo.GetByIdsAsync(ids, includes: GetIncludeAllFunc());
		return result;
	}

	public virtual async Task<T?> GetByIdAsync<T>(TKey id, Func<TEntity, T> convert)
	{
		ArgumentNullException.ThrowIfNull(convert);
		// When no entity is found, convert is never called and default(T) is returned.
		if (await GetByIdAsync(id) is not TEntity entity) return default(T);
		var result = convert(entity);
		return result;
	}

	public virtual async Task<TEntity?> GetByNameAsync(string name)
	{
		var result = await GetByNameAsync(name, GetIncludeAllFunc());
		return result;
	}

	public abstract Task<TEntity?> GetByNameAsync(string name, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>>? includes);

	public virtual async Task<T?> GetByNameAsync<T>(string name, Func<TEntity, T> convert)
	{
		ArgumentNullException.ThrowIfNull(convert);
		if (await GetByNameAsync(name) is not TEntity entity) return default(T);
		var result = convert(entity);
		return result;
	}

	public virtual async Task<IEnumerable<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>>? includes)
	{
		var result = await _repo.GetAllAsync(includes: includes);
		return result;
	}

	public virtual async Task<IEnumerable<TEntity>> GetAllAsync()
	{
		var result = await _repo.GetAllAsync(includes: GetIncludeAllFunc());
		return result;
	}

	public virtual async Task<IEnumerable<T>> GetAllAsync<T>(Func<TEntity, T> convert)
	{
		ArgumentNullException.ThrowIfNull(convert);
		var entities = await GetAllAsync();
		var result = entities.Select(t => convert(t)).ToList();
		return result;
	}

	public virtual IQueryable<TEntity> Query(Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>>? includes = null, bool disableTracking = true)
	{
		return _repo.Query(includes: includes, disableTracking: disableTracking);
	}

	protected virtual Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>>? GetIncludeAllFunc()
	{
		// Returning null means no related data is loaded; subclasses override this to eager-load
		// it for id, name and full-list lookups and for deletes.
		return null;
	}

	protected virtual async ValueTask ValidateUpdateAsync(TEntity entity, TUpdate update)
	{
		await ValueTask.CompletedTask;
	}

	protected virtual async ValueTask ValidateDeleteAsync(TEntity entity)
	{
		await ValueTask.CompletedTask;
	}
	/// <summary>
	/// These hooks do nothing by default; an override throws to abort before any mapping or repo
	/// call.
	/// </summary>
	protected virtual async ValueTask ValidateAddAsync(TCreate create)
	{
		await ValueTask.CompletedTask;
	}


	protected void SetModified(TEntity entity)
	{
		if (entity is IEntityWithLastModified entityWithLastModified)
		{
			// Entities without IEntityWithLastModified are left unchanged.
			entityWithLastModified.LastModified = DateTimeOffset.Now;
		}
	}
}

public abstract class BaseListServiceKeyGuid<TCreate, TUpdate, TEntity, TCreateOrUpdate>(ILogger logger, IRepo<TEntity, Guid> repo) :
	BaseListService<TCreate, TUpdate, TEntity, TCreateOrUpdate, System.Guid>(logger, repo)
	where TEntity : class, IEntity<Guid>
	where TCreateOrUpdate : IEntityWithId<Guid>
{
	protected override Guid GetId()
	{
		// Uses version 7 UUIDs, which embed a timestamp, so new ids sort by creation time.
		return GuidTools.CreateVersionUUIDv7();
	}
}
