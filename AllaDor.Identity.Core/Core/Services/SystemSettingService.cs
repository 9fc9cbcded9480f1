/*
 * Stores named system settings through the shared list service, using the setting name as its
 * string Id, and adds a typed read that falls back to a caller-supplied default. Adding a setting
 * checks that the name is present and not yet taken before IdentityMapper maps it to an entity for
 * the repository.
 */
using MibeNex.Identity.Core.Exceptions;
using MibeNex.Identity.Interfaces;
using MibeNex.Identity.Core.Mappings;
using MibeNex.Identity.Core.Models;
using MibeNex.Identity.Models;
using MibeNex.Identity.Services;
using MibeNex.Shared.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;

namespace MibeNex.Identity.Core.Services
{
    public class SystemSettingService : BaseListService<SystemSettingCreate, SystemSettingUpdate,
        SystemSettingEntity, SystemSettingCreateOrUpdate, string>, ISystemSettingService
    {
        private readonly IdentityMapper _identityMapper;

        public SystemSettingService(IdentityMapper mapper, IRepo<SystemSettingEntity, string> repo, ILogger<SystemSettingService> logger) : base(logger, repo)
        {
            _identityMapper = mapper;
        }

        public override async Task<SystemSettingEntity> GetByNameAsync(string name, Func<IQueryable<SystemSettingEntity>, IIncludableQueryable<SystemSettingEntity, object>>? includes = null)
        {
            // The name is matched against Id because a setting's name is its key; the result is
            // null when no setting has that name.
            return await Query(includes, false).Where(t => t.Id == name).FirstOrDefaultAsync();
        }

        /// <summary>
        /// The default is returned when the setting is missing, its value is null, or
        /// Convert.ChangeType cannot turn the value into T; only that last case logs a warning.
        /// </summary>
        public async Task<T?> GetByIdAsync<T>(string id, T? defaultValue)
        {
            var setting = await GetByIdAsync(id);
            if (setting == null) return defaultValue;
            if (setting.Value == null) return defaultValue;
            try
            {
                return (T?)Convert.ChangeType(setting.Value, typeof(T));
            }
            catch (Exception)
            {
                _logger.LogWarning(id + " not valid value. Apply default value.");
                return defaultValue;
            }
        }

        /// <summary>
        /// Ids are never generated for settings: AddAsync here does not call GetId, and the Id
        /// comes from the create model, which validation requires to be non-empty.
        /// </summary>
        protected override string GetId()
        {
            throw new NotSupportedException();
        }

        public override async Task<SystemSettingEntity> AddAsync(SystemSettingCreate create)
        {
            // Validation runs before mapping, so an empty or duplicate name throws
            // ValidationException and nothing reaches the repository.
            await ValidateAddAsync(create);
            var entity = MapToEntity(create);
            await _repo.AddAsync(entity);
            return entity;
        }

        /// <summary>
        /// No related data is loaded for settings, so the include-all function is null.
        /// </summary>
        protected override Func<IQueryable<SystemSettingEntity>,
            IIncludableQueryable<SystemSettingEntity, object>>?
            GetIncludeAllFunc() => null;

        protected override async ValueTask ValidateAddAsync(SystemSettingCreate create)
        {
            // Base validation runs first, then the empty-name check, so the duplicate query is
            // never run with a null or empty Id.
            await base.ValidateAddAsync(create);
            if (string.IsNullOrEmpty(create.Id))
                throw new ValidationException("Name should not be empty");
            var exists =
                await Query().AnyAsync(t => t.Id == create.Id);
            if (exists)
                throw new ValidationException(
                    $"Another SystemSetting with name {create.Id} already exists");
        }

        protected override SystemSettingEntity MapToEntity(SystemSettingCreate create)
        {
            return _identityMapper.ToSystemSettingEntity(create);
        }

        protected override void UpdateEntity(SystemSettingUpdate source, SystemSettingEntity target)
        {
            _identityMapper.UpdateSystemSettingEntity(source, target);
        }

        protected override SystemSettingCreate MapToCreate(SystemSettingCreateOrUpdate item)
        {
            return _identityMapper.ToSystemSettingCreate(item);
        }

        protected override SystemSettingUpdate MapToUpdate(SystemSettingCreateOrUpdate item)
        {
            return _identityMapper.ToSystemSettingUpdate(item);
        }
    }
}
