/*
 * Manages named sets of permissions stored through a Guid-keyed repository, adding its own rules
 * on top of the generic list service it extends. Public calls look a set up by id and check that
 * each referenced permission exists through the permission service. They then change the set's
 * Permissions collection in memory and flag the set with SetModified. Create and update finish the
 * base create or update with a mapped model before the permission list is replaced. Overridden
 * hooks supply the name checks, eager loading and model mapping for the base class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using MibeNex.Identity.Core.Mappings;
using MibeNex.Identity.Core.Models;
using MibeNex.Identity.Interfaces;
using MibeNex.Identity.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.Extensions.Logging;

namespace AllaDor.Identity.Core.Services
{
    public class PermissionSetService : MibeNex.Identity.Services.BaseListServiceKeyGuid<PermissionSetCreate,
        PermissionSetUpdate, PermissionSetEntity, PermissionSetCreateOrUpdate>, IPermissionSetService
    {
        private readonly IdentityMapper _identityMapper;
        /// <summary>
        /// Looks up permissions by id for every add, remove and replace; the constructor rejects
        /// null here but not for the mapper.
        /// </summary>
        private readonly IPermissionService permissionService;

        public PermissionSetService(IdentityMapper mapper, MibeNex.Shared.Interfaces.IRepo<PermissionSetEntity, Guid> repo,
            ILogger<PermissionSetService> logger,
            IPermissionService permissionService)
            : base(logger, repo)
        {
            _identityMapper = mapper;
            this.permissionService = permissionService ?? throw new ArgumentNullException(nameof(permissionService));
        }


        /// <summary>
        /// Removes each listed permission in list order. It throws NotFoundException for an unknown
        /// set or permission and ValidationException for a permission not in the set. Removals made
        /// before a failing id stay applied to the loaded set in memory. A repeated id fails on its
        /// second pass: for [A, A], A is removed first, then the membership check finds it gone.
        /// </summary>
        public async Task DeletePermissionsFromSetAsync(Guid id, IEnumerable<Guid> permissionIds)
        {
            var set = await GetByIdAsync(id);

            if (set == null)
            {
                throw new MibeNex.Identity.Core.Exceptions.NotFoundException(EntityName, id);
            }

            foreach (var permissionId in permissionIds)
            {
                var permission = await permissionService.GetByIdAsync(permissionId);

                if (permission == null)
                {
                    throw new MibeNex.Identity.Core.Exceptions.NotFoundException(permissionService.EntityName,
                        permissionId);
                }

                if (set.Permissions.Any(t => t.Id == permission.Id) == false)
                {
                    throw new MibeNex.Identity.Core.Exceptions.ValidationException(
                        $"Permission {permissionId} not exists in the Permission Set {set.Id}");
                }

                set.Permissions.Remove(permission);
                SetModified(set);
            }
        }


        /// <summary>
        /// Adds each listed permission in list order, with the same not-found checks as removal,
        /// and throws ValidationException when the set already holds it. For [A, A], A is added,
        /// then the Id check finds it present. An empty list changes nothing and never reaches
        /// SetModified.
        /// </summary>
        public async Task AddPermissionsToSetAsync(Guid id, IEnumerable<Guid> permissionIds)
        {
            var set = await GetByIdAsync(id);

            if (set == null)
            {
                throw new MibeNex.Identity.Core.Exceptions.NotFoundException(EntityName, id);
            }

            foreach (var permissionId in permissionIds)
            {
                var permission = await permissionService.GetByIdAsync(permissionId);

                if (permission == null)
                {
                    throw new MibeNex.Identity.Core.Exceptions.NotFoundException(permissionService.EntityName,
                        permissionId);
                }

                if (set.Permissions.Any(t => t.Id == permission.Id))
                {
                    throw new MibeNex.Identity.Core.Exceptions.ValidationException(
                        $"Permission {permissionId} already exists in the Set {set.Id}");
                }

                set.Permissions.Add(permission);
                SetModified(set);
            }
        }

        /// <summary>
        /// Replaces the whole list. The collection is cleared before any lookup, so an unknown id
        /// throws after the set has already been emptied in memory. Ids are not checked for
        /// duplicates here. An empty list leaves the set with no permissions, and SetModified still
        /// runs once at the end.
        /// </summary>
        private async Task SetPermissionsToSetAsync(PermissionSetEntity set, IEnumerable<Guid> permissionIds)
        {
            set.Permissions.Clear();

            foreach (var permissionId in permissionIds)
            {
                var permission = await permissionService.GetByIdAsync(permissionId);

                if (permission == null)
                {
                    throw new MibeNex.Identity.Core.Exceptions.NotFoundException(permissionService.EntityName,
                        permissionId);
                }

                set.Permissions.Add(permission);
            }

            SetModified(set);
        }

        /// <summary>
        /// Throws NotFoundException when the set is missing, otherwise hands the loaded set to the
        /// private overload.
        /// </summary>
        public async Task SetPermissionsToSetAsync(Guid id, IEnumerable<Guid> permissionIds)
        {
            var set = await GetByIdAsync(id);

            if (set == null)
            {
                throw new MibeNex.Identity.Core.Exceptions.NotFoundException(EntityName, id);
            }

            await SetPermissionsToSetAsync(set, permissionIds);
        }

        /// <summary>
        /// The converter is checked first, so a null one fails before anything is created. The base
        /// AddAsync then builds the set from the mapped create model, the permission list is
        /// applied to the returned entity, and that entity goes to convert.
        /// </summary>
        public async Task<T> AddAsync<T>(PermissionSetCreateWithPermissions permissionSet,
            Func<PermissionSetEntity, T> convert)
        {
            if (convert == null)
            {
                throw new ArgumentNullException(nameof(convert));
            }

            var createdSet = await AddAsync(_identityMapper.ToPermissionSetCreate(permissionSet));

            await SetPermissionsToSetAsync(createdSet, permissionSet.Permissions);

            return convert(createdSet);
        }

        /// <summary>
        /// Updates the set's own fields through the base UpdateAsync before replacing its
        /// permissions, so if the first step throws, the permissions are untouched. The second step
        /// loads the set again by id.
        /// </summary>
        public async Task UpdateAsync(PermissionSetCreateOrUpdateWithPermissions permissionSet)
        {
            await UpdateAsync(permissionSet.Id, _identityMapper.ToPermissionSet(permissionSet));

            await SetPermissionsToSetAsync(permissionSet.Id, permissionSet.Permissions);
        }

        /// <summary>
        /// Exact match on Name: returns null when no set has that name, and the first match if
        /// several do.
        /// </summary>
        public override async Task<PermissionSetEntity> GetByNameAsync(string name,
            Func<IQueryable<PermissionSetEntity>, IIncludableQueryable<PermissionSetEntity, object>> includes)
        {
            return await
                Query(includes, false)
                    .Where(t => t.Name == name)
                    .FirstOrDefaultAsync();
        }

        protected override Func<IQueryable<PermissionSetEntity>, IIncludableQueryable<PermissionSetEntity, object>>
            GetIncludeAllFunc()
        {
            // Eager-loads both collections, Roles and Permissions.
            return i => i.Include(t => t.Roles).Include(t => t.Permissions);
        }

        /// <summary>
        /// Rejects null or empty names, though a name of only spaces passes, and any name already
        /// used by a stored set.
        /// </summary>
        protected override async ValueTask ValidateAddAsync(PermissionSetCreate create)
        {
            await base.ValidateAddAsync(create);

            if (string.IsNullOrEmpty(create.Name))
            {
                throw new MibeNex.Identity.Core.Exceptions.ValidationException("Name should not be empty");
            }

            if (await Query(null, true).AnyAsync(t => t.Name == create.Name))
            {
                throw new MibeNex.Identity.Core.Exceptions.ValidationException("Another Permission Set with name " +
                                                                             create.Name + " already exists");
            }
        }

        protected override async ValueTask ValidateUpdateAsync(PermissionSetEntity entity, PermissionSetUpdate update)
        {
            await base.ValidateUpdateAsync(entity, update);

            // System-generated sets are rejected before the name is looked at, so even a valid
            // name can't get one edited.
            if (entity.IsSystemGenerated)
            {
                throw new MibeNex.Identity.Core.Exceptions.ValidationException(
                    "Edit of system generated Permission Sets is forbidden");
            }

            if (string.IsNullOrEmpty(update.Name))
            {
                throw new MibeNex.Identity.Core.Exceptions.ValidationException("Name should not be empty");
            }

            // The set being updated is excluded, so keeping its current name passes: set X named
            // Ops updated to Ops matches only itself, which is skipped.
            if (await Query(null, true).AnyAsync(t => t.Id != entity.Id && t.Name == update.Name))
            {
                throw new MibeNex.Identity.Core.Exceptions.ValidationException("Another Permission Set with name " +
                                                                             update.Name + " already exists");
            }
        }

        /// <summary>
        /// A built-in set throws ValidationException here, and the base delete never runs for it.
        /// </summary>
        public override async Task DeleteAsync(Guid id)
        {
            var set = await GetByIdAsync(id);

            if (set == null)
            {
                throw new MibeNex.Identity.Core.Exceptions.NotFoundException(EntityName, id);
            }

            if (set.IsSystemGenerated)
            {
                throw new MibeNex.Identity.Core.Exceptions.ValidationException(
                    "Deletion of system generated permission set is forbidden");
            }

            await base.DeleteAsync(id);
        }

        protected override PermissionSetEntity MapToEntity(PermissionSetCreate create)
        {
            // Overloads are chosen by static type, so without this type test a
            // PermissionSetCreateEx would go to the PermissionSetCreate mapping.
            if (create is PermissionSetCreateEx ex)
            {
                return _identityMapper.ToPermissionSetEntity(ex);
            }

            return _identityMapper.ToPermissionSetEntity(create);
        }

        protected override void UpdateEntity(PermissionSetUpdate source, PermissionSetEntity target)
        {
            _identityMapper.UpdatePermissionSetEntity(source, target);
        }

        protected override PermissionSetCreate MapToCreate(PermissionSetCreateOrUpdate item)
        {
            return _identityMapper.ToPermissionSetCreate(item);
        }

        protected override PermissionSetUpdate MapToUpdate(PermissionSetCreateOrUpdate item)
        {
            return _identityMapper.ToPermissionSetUpdate(item);
        }
    }
}
