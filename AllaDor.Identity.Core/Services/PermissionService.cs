/*
 * Creates, updates and looks up permissions through a generic list service base class, adding name
 * checks and mapping. A new permission is validated for a unique, non-empty name, mapped, and
 * stored. It is then linked into the permission set named "Default Administrator Permissions", so
 * that set accumulates every permission created here. That linking step never makes creation fail:
 * a missing set or an error is only logged.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using MibeNex.Identity.Core.Exceptions;
using MibeNex.Identity.Core.Mappings;
using MibeNex.Identity.Core.Models;
using MibeNex.Identity.Interfaces;
using MibeNex.Identity.Models;
using MibeNex.Shared.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.Extensions.Logging;

namespace MibeNex.Identity.Services
{
    public class PermissionService : BaseListServiceKeyGuid<PermissionCreate, PermissionUpdate, PermissionEntity, PermissionCreateOrUpdate>, IPermissionService
    {
        private readonly IdentityMapper _identityMapper;
        /// <summary>
        /// Repository for permission sets, used only to find and update the default administrator
        /// set.
        /// </summary>
        private readonly IRepo<PermissionSetEntity, Guid> _permissionSetRepo;

        public PermissionService(
            IdentityMapper mapper,
            IRepo<PermissionEntity, Guid> repo,
            ILogger<PermissionService> logger,
            IRepo<PermissionSetEntity, Guid> permissionSetRepo)
            : base(logger, repo)
        {
            _identityMapper = mapper;
            _permissionSetRepo = permissionSetRepo ?? throw new ArgumentNullException(nameof(permissionSetRepo));
        }

        //###########################################

        public override async Task<PermissionEntity> AddAsync(PermissionCreate create)
        {
            // Validation runs before mapping, so an empty or duplicate name throws
            // ValidationException and nothing reaches the repo or the admin set.
            await ValidateAddAsync(create);

            var entity = MapToEntity(create);
            
            // The same entity instance passed to the repo is the one later added to the admin
            // set's Permissions collection.
            await _repo.AddAsync(entity);
            
            // Automatically add the new permission to the "Default Administrator Permissions" set
            // Permissions are target-independent, so all permissions are added to the standard admin set
            await AddToDefaultAdminSetAsync(entity);
            
            return entity;
        }

        /// <summary>
        /// Automatically adds a newly created permission to the "Default Administrator Permissions" set.
        /// This ensures administrators automatically get permissions for new features.
        /// Note: Permissions are target-independent, so all permissions are added to the standard admin set.
        /// </summary>
        private async Task AddToDefaultAdminSetAsync(PermissionEntity permission)
        {
            // Any exception is logged and swallowed, so AddAsync still returns the new permission
            // even when linking it to the admin set fails.
            try
            {
                // Get the default admin admin set with permissions
                var defaultAdminSet = await _permissionSetRepo.Query(null, disableTracking: false)
                    .Include(ps => ps.Permissions)
                    .FirstOrDefaultAsync(ps => ps.Name == ManagementConstants.AdminPermissionSetName);

                // The set is found by exact name; if nobody has created it, new permissions simply
                // stay unassigned.
                if (defaultAdminSet == null)
                {
                    _logger.LogWarning("Default Administrator Permissions set 'Default Administrator Permissions' not found. Skipping auto-assignment.");
                    return;
                }

                // Check if permission is already in the set (shouldn't happen, but check anyway)
                if (defaultAdminSet.Permissions.Any(p => p.Id == permission.Id))
                {
                    // The check compares Ids, so it relies on the new entity already carrying its
                    // Id at this point.
                    _logger.LogDebug($"Permission '{permission.Name}' (ID: {permission.Id}) is already in Default Administrator Permissions set");
                    return;
                }

                // Add the permission to the default admin set
                defaultAdminSet.Permissions.Add(permission);
                // Local time with its offset is recorded on the set, not on the permission.
                defaultAdminSet.LastModified = DateTimeOffset.Now;
                // The set is tracked, so the new link is saved with the permission when the
                // caller's unit of work completes.

                _logger.LogInformation($"Added permission '{permission.Name}' (ID: {permission.Id}) to Default Administrator Permissions set");
            }
            catch (Exception ex)
            {
                // Log error but don't fail the permission creation
                // The admin can manually add the permission later if needed
                _logger.LogError(ex, $"Failed to add permission {permission.Id} to Default Administrator Permissions set: {ex.Message}");
            }
        }

        //###########################################

        public override async Task<PermissionEntity> GetByNameAsync(string name, Func<IQueryable<PermissionEntity>, IIncludableQueryable<PermissionEntity, object>> includes = null)
        {
            // Returns null when no permission has this name; validation keeps names unique, so at
            // most one row should match.
            return await Query(includes)
                .Where(t => t.Name == name)
                .FirstOrDefaultAsync();
        }

        //###########################################

        protected override Func<IQueryable<PermissionEntity>, IIncludableQueryable<PermissionEntity, object>> GetIncludeAllFunc()
        {
            // Full loads bring the permission sets each permission belongs to.
            return i => i
                .Include(t => t.PermissionSets);
        }

        /// <summary>
        /// Validate add
        /// </summary>
        /// <param name="create"></param>
        /// <returns></returns>
        /// <exception cref="ValidationException"></exception>
        protected override async ValueTask ValidateAddAsync(PermissionCreate create)
        {
            await base.ValidateAddAsync(create);

            if (string.IsNullOrEmpty(create.Name))
            {
                throw new ValidationException($"Name should not be empty");
            }

            // Non-tracking query that only checks existence; the comparison runs in the database,
            // so its collation decides case sensitivity.
            var exists = await Query(disableTracking: true).AnyAsync(t => t.Name == create.Name);

            if (exists)
            {
                throw new ValidationException($"Another Permission with name {create.Name} already exists");
            }
        }

        /// <summary>
        /// Validate entity and update
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="update"></param>
        /// <returns></returns>
        protected override async ValueTask ValidateUpdateAsync(PermissionEntity entity, PermissionUpdate update)
        {
            await base.ValidateUpdateAsync(entity, update);

            if (string.IsNullOrEmpty(update.Name))
            {
                throw new ValidationException($"Name should not be empty");
            }
            
            // The entity itself is excluded, so keeping the current name passes. Example: renaming
            // "Read" to "Read" finds no other row, but renaming it to "Write" fails if another
            // permission is already named "Write".
            var exists = await Query(disableTracking: true).AnyAsync(t => t.Id != entity.Id && t.Name == update.Name);

            if (exists)
            {
                throw new ValidationException($"Another Permission with name {update.Name} already exists");
            }
        }

        //###########################################

        /// <summary>
        /// Map a create model to an entitly
        /// </summary>
        /// <param name="create"></param>
        /// <returns></returns>
        protected override PermissionEntity MapToEntity(PermissionCreate create)
        {
            // Field mapping from the create model is left entirely to IdentityMapper.
            return _identityMapper.ToPermissionEntity(create);
        }

        /// <summary>
        /// Update entity using update model
        /// </summary>
        /// <param name="source"></param>
        /// <param name="target"></param>
        protected override void UpdateEntity(PermissionUpdate source, PermissionEntity target)
        {
            _identityMapper.UpdatePermissionEntity(source, target);
        }

        //###########################################

        protected override PermissionCreate MapToCreate(PermissionCreateOrUpdate item)
        {
            // Turns a combined create-or-update item into the create model, again through
            // IdentityMapper.
            return _identityMapper.ToPermissionCreate(item);
        }

        protected override PermissionUpdate MapToUpdate(PermissionCreateOrUpdate item)
        {
            return _identityMapper.ToPermissionUpdate(item);
        }
    }
}
