/*
 * Manages role records and the permission sets and resource groups attached to them. Read methods
 * load roles by id, flatten their permission-set or resource-group collections, and project each
 * item through a caller-supplied converter. Add and delete methods look up each referenced id one
 * by one and change the tracked role's collections in place. Set methods clear a collection and
 * rebuild it, then mark the role modified. Validation overrides enforce non-empty, unique names
 * and guard the role named "Administrator" against deletion and edits.
 */
using MibeNex.Identity.Core.Exceptions;
using MibeNex.Identity.Core.Mappings;
using MibeNex.Identity.Core.Models;
using MibeNex.Identity.Interfaces;
using MibeNex.Identity.Models;
using MibeNex.Shared.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.Extensions.Logging;

namespace MibeNex.Identity.Services;

public class RoleService : BaseListServiceKeyGuid<RoleCreate, RoleUpdate, RoleEntity, RoleCreateOrUpdate>, IRoleService
{
    private readonly IdentityMapper _identityMapper;
    private readonly IPermissionSetService permissionSetService;
    private readonly AllaDor.Identity.Interfaces.IResourceGroupService resourceGroupService;

    public RoleService(
        IdentityMapper mapper,
        IRepo<RoleEntity, Guid> repo,
        ILogger<RoleService> logger,
        IPermissionSetService permissionSetService,
        AllaDor.Identity.Interfaces.IResourceGroupService resourceGroupService
        )
        : base(logger, repo)
    {
        _identityMapper = mapper;
        this.permissionSetService = permissionSetService ?? throw new ArgumentNullException(nameof(permissionSetService));
        this.resourceGroupService = resourceGroupService ?? throw new ArgumentNullException(nameof(resourceGroupService));
    }

    /// <summary>
    /// Flattens role, then permission set, then permission, keeping only ids; Distinct drops
    /// repeats, so if two roles share a set containing permission P, P is returned once. The result
    /// is not materialised with ToList, so it is enumerated lazily by the caller.
    /// </summary>
    public async Task<IEnumerable<Guid>> GetPermissionsFromRolesByIdsAsync(IEnumerable<Guid> ids)
    {
        var roles = await GetByIdsAsync(ids);
        return roles.SelectMany(t => t.PermissionSets)
            .SelectMany(t => t.Permissions)
                .Select(t => t.Id).Distinct();
    }

    public async Task<IEnumerable<T>> GetPermissionsFromRoleAsync<T>(Guid id, Func<PermissionEntity, T> convert)
    {
        // The converter is checked before the role lookup, so a null converter fails even when the
        // id does not exist.
        if (convert == null) throw new ArgumentNullException(nameof(convert));

        RoleEntity? role = await GetByIdAsync(id);

        if (role == null)
        {
            throw new NotFoundException(EntityName, id);
        }

        // There is no Distinct here, so a permission present in two of the role's sets is
        // converted and returned twice. ToList runs the converter immediately rather than on later
        // enumeration.
        return role.PermissionSets
            .SelectMany(t => t.Permissions)
            .Select(t => convert(t)).ToList();
    }


    public async Task<IEnumerable<T>> GetResourcesFromRoleAsync<T>(Guid id, Func<AssignedResourceEntity, T> convert)
    {
        if (convert == null) throw new ArgumentNullException(nameof(convert));

        RoleEntity? role = await GetByIdAsync(id);

        if (role == null)
        {
            throw new NotFoundException(EntityName, id);
        }

        return role.ResourceGroups
            .SelectMany(t => t.Resources)
            .Select(t => convert(t)).ToList();
    }

    public async Task<IEnumerable<T>> GetResourcesFromRolesByIdsAsync<T>(IEnumerable<Guid> ids, Func<AssignedResourceEntity, T> convert)
    {
        if (convert == null) throw new ArgumentNullException(nameof(convert));

        var roles = await GetByIdsAsync(ids);
        var data = roles.SelectMany(t => t.ResourceGroups)
            .SelectMany(t => t.Resources);
        // Distinct is applied to the entities before conversion, so the converter runs once per
        // distinct resource entity rather than once per group membership.
        return data.Distinct().Select(t => convert(t)).ToList();
    }

    public async Task DeletePermissionSetsFromRoleAsync(Guid id, IEnumerable<Guid> permissionSetIds)
    {
        RoleEntity? role = await GetByIdAsync(id);

        if (role == null)
        {
            throw new NotFoundException(EntityName, id);
        }

        // Each id is resolved and checked in turn, and nothing is rolled back here. If the third
        // id is unknown, the first two sets have already been removed from the in-memory
        // collection before the exception is thrown.
        foreach (Guid permissionSetId in permissionSetIds)
        {
            PermissionSetEntity? permissionSet = await permissionSetService.GetByIdAsync(permissionSetId);
            if (permissionSet == null)
            {
                throw new NotFoundException(permissionSetService.EntityName, permissionSetId);
            }

            // Membership is checked by Id, not by reference, so the set loaded from the
            // permission-set service counts as present when the role holds an entity with the same
            // key.
            if (!role.PermissionSets.Any(t => t.Id == permissionSet.Id))
            {
                throw new ValidationException($"Permission Set {permissionSetId} not exists in the Role {role.Id}");
            }

            // This check runs only after both existence checks pass. Only system-generated sets
            // are protected on the system Administrator role, so other sets can still be removed
            // from it.
            if (role.IsSystemGenerated && role.Name == ManagementConstants.AdministratorRole && permissionSet.IsSystemGenerated)
            {
                throw new ValidationException("Edit of Administrator Role is forbidden");
            }

            role.PermissionSets.Remove(permissionSet);

            // This call sits inside the loop, so an empty id list leaves the role unmarked.
            SetModified(role);
        }

        return;
    }

    public async Task AddPermissionSetsToRoleAsync(Guid id, IEnumerable<Guid> permissionSetIds)
    {
        RoleEntity? role = await GetByIdAsync(id);

        if (role == null)
        {
            throw new NotFoundException(EntityName, id);
        }

        foreach (Guid permissionSetId in permissionSetIds)
        {
            PermissionSetEntity? permissionSet = await permissionSetService.GetByIdAsync(permissionSetId);
            if (permissionSet == null)
            {
                throw new NotFoundException(permissionSetService.EntityName, permissionSetId);
            }

            // A duplicate already on the role rejects the whole call at that id. Ids earlier in
            // the list have already been added.
            if (role.PermissionSets.Any(t => t.Id == permissionSet.Id))
            {
                throw new ValidationException($"Permission Set {permissionSetId} already exists in the Role {role.Id}");
            }

            role.PermissionSets.Add(permissionSet);

            SetModified(role);
        }

        return;
    }

    public async Task SetPermissionSetsToRoleAsync(Guid id, IEnumerable<Guid> permissionSetIds)
    {
        RoleEntity? role = await GetByIdAsync(id);

        if (role == null)
        {
            throw new NotFoundException(EntityName, id);
        }

        // As in the delete method, the system-generated sets of the system Administrator role are
        // protected: a list that leaves one of them out is refused before anything is changed.
        if (role.IsSystemGenerated && role.Name == ManagementConstants.AdministratorRole && role.PermissionSets.Any(t => t.IsSystemGenerated && !permissionSetIds.Contains(t.Id)))
        {
            throw new ValidationException("Edit of Administrator Role is forbidden");
        }

        // The clear happens before any lookup, so an unknown id throws after the role's previous
        // sets were removed from the tracked collection. An empty list leaves the role with no
        // permission sets.
        role.PermissionSets.Clear();

        foreach (Guid permissionSetId in permissionSetIds)
        {
            var permissionSet = await permissionSetService.GetByIdAsync(permissionSetId);
            if (permissionSet == null)
            {
                throw new NotFoundException(permissionSetService.EntityName, permissionSetId);
            }

            role.PermissionSets.Add(permissionSet);
        }
        // This runs once after the loop and also for an empty list, unlike the add and delete
        // methods.
        SetModified(role);

    }

    public async Task DeleteResourceGroupsFromRoleAsync(Guid id, IEnumerable<Guid> resourceGroupIds)
    {
        RoleEntity? role = await GetByIdAsync(id);

        if (role == null)
        {
            throw new NotFoundException(EntityName, id);
        }

        foreach (Guid resourceGroupId in resourceGroupIds)
        {
            var resourceGroup = await resourceGroupService.GetByIdAsync(resourceGroupId);
            if (resourceGroup == null)
            {
                throw new NotFoundException(resourceGroupService.EntityName, resourceGroupId);
            }

            if (!role.ResourceGroups.Any(t => t.Id == resourceGroup.Id))
            {
                throw new ValidationException($"Resource Group {resourceGroupId} not exists in the Role {role.Id}");
            }

            role.ResourceGroups.Remove(resourceGroup);

            SetModified(role);
        }

        return;
    }

    public async Task AddResourceGroupsToRoleAsync(Guid id, IEnumerable<Guid> resourceGroupIds)
    {
        RoleEntity? role = await GetByIdAsync(id);

        if (role == null)
        {
            throw new NotFoundException(EntityName, id);
        }

        foreach (Guid resourceGroupId in resourceGroupIds)
        {
            var resourceGroup = await resourceGroupService.GetByIdAsync(resourceGroupId);
            if (resourceGroup == null)
            {
                throw new NotFoundException(resourceGroupService.EntityName, resourceGroupId);
            }

            if (role.ResourceGroups.Any(t => t.Id == resourceGroup.Id))
            {
                throw new ValidationException($"Resource Group {resourceGroupId} already exists in the Role {role.Id}");
            }

            role.ResourceGroups.Add(resourceGroup);

            SetModified(role);
        }

        return;
    }

    public async Task SetResourceGroupsToRoleAsync(Guid id, IEnumerable<Guid> resourceGroupIds)
    {
        RoleEntity? role = await GetByIdAsync(id);

        if (role == null)
        {
            throw new NotFoundException(EntityName, id);
        }

        // The Administrator guard runs before the clear, so a forbidden call leaves the role's
        // resource groups untouched.
        if (role.IsSystemGenerated && role.Name == ManagementConstants.AdministratorRole)
        {
            throw new ValidationException("Edit of Administrator Role is forbidden");
        }

        role.ResourceGroups.Clear();

        foreach (Guid resourceGroupId in resourceGroupIds)
        {
            var resourceGroup = await resourceGroupService.GetByIdAsync(resourceGroupId);
            if (resourceGroup == null)
            {
                throw new NotFoundException(resourceGroupService.EntityName, resourceGroupId);
            }

            role.ResourceGroups.Add(resourceGroup);
        }
        SetModified(role);
    }


    public override async Task<RoleEntity?> GetByNameAsync(string name, Func<IQueryable<RoleEntity>, IIncludableQueryable<RoleEntity, object>>? includes = null)
    {
        // AsSplitQuery makes EF Core load each included collection in a separate SQL query instead
        // of one large join. The method returns the first role with an exactly matching name, or
        // null.
        return await Query(includes, false).AsSplitQuery()
            .Where(t => t.Name == name)
            .FirstOrDefaultAsync();
    }

    protected override Func<IQueryable<RoleEntity>, IIncludableQueryable<RoleEntity, object>> GetIncludeAllFunc()
    {
        // These includes load the full graph that the read methods walk: permission sets with
        // their permissions, and resource groups with their resources.
        return i => i.Include(t => t.Groups)
            .Include(t => t.PermissionSets)
            .ThenInclude(t => t.Permissions)
            .Include(t => t.ResourceGroups).ThenInclude(t => t.Resources);
    }

    protected override async ValueTask ValidateAddAsync(RoleCreate create)
    {
        // The base validation runs first, so its failures take precedence over the name checks.
        await base.ValidateAddAsync(create);

        if (string.IsNullOrEmpty(create.Name))
        {
            throw new ValidationException("Name should not be empty");
        }

        // The uniqueness check is done in the database, so whether a difference only in letter
        // case counts as a clash depends on the column collation.
        bool exists = await Query(null, true).AnyAsync(t => t.Name == create.Name);
        if (exists)
        {
            throw new ValidationException($"Another Role with name {create.Name} already exists");
        }
    }

    protected override async ValueTask ValidateDeleteAsync(RoleEntity entity)
    {
        await base.ValidateDeleteAsync(entity);

        // This matches on the name alone, regardless of IsSystemGenerated, so any role named
        // "Administrator" cannot be deleted.
        if (entity.Name == ManagementConstants.AdministratorRole)
        {
            throw new ValidationException("Delete of Administrator Role is forbidden");
        }
    }

    protected override async ValueTask ValidateUpdateAsync(RoleEntity entity, RoleUpdate update)
    {
        await base.ValidateUpdateAsync(entity, update);

        // For the system-generated Administrator, changing either the name or the description
        // fails with the generic edit message. Passing the same name and description lets other
        // updates through.
        if (entity.IsSystemGenerated && entity.Name == ManagementConstants.AdministratorRole && (entity.Name != update.Name || entity.Description != update.Description))
        {
            throw new ValidationException("Edit of Administrator Role is forbidden");
        }

        if (string.IsNullOrEmpty(update.Name))
        {
            throw new ValidationException("Name should not be empty");
        }

        // The role being updated is excluded by Id, so saving a role under its own unchanged name
        // is not reported as a clash.
        bool exists = await Query(null, true).AnyAsync(t => t.Id != entity.Id && t.Name == update.Name);
        if (exists)
        {
            throw new ValidationException($"Another Role with name {update.Name} already exists");
        }

        // This also covers a role named "Administrator" that is not system-generated. For example,
        // renaming such a role passes the first check and fails here.
        if (entity.Name == ManagementConstants.AdministratorRole && entity.Name != update.Name)
        {
            throw new ValidationException("Update of name of the Administrator Role is forbidden");
        }
    }

    public async Task<bool> HasAllResourcesForRolesAsync(IEnumerable<Guid> roleIds)
    {
        IEnumerable<RoleEntity> roles = await GetByIdsAsync(roleIds);

        // Returns true if at least one resource group across all the roles has HasAllResources
        // set. An empty id list, or roles with no groups, yields false.
        return roles.SelectMany(t => t.ResourceGroups).Any(rg => rg.HasAllResources);
    }

    protected override RoleEntity MapToEntity(RoleCreate create)
    {
        // The derived RoleCreateEx type is tested first so that its own mapper overload is chosen.
        // Otherwise every create request would go through the base overload.
        if (create is RoleCreateEx createx)
        {
            return _identityMapper.ToRoleEntity(createx);
        }
        return _identityMapper.ToRoleEntity(create);
    }

    protected override void UpdateEntity(RoleUpdate source, RoleEntity target)
    {
        // Copies the update onto the tracked entity in place rather than returning a new entity.
        _identityMapper.UpdateRoleEntity(source, target);
    }

    protected override RoleCreate MapToCreate(RoleCreateOrUpdate item)
    {
        return _identityMapper.ToRoleCreate(item);
    }

    protected override RoleUpdate MapToUpdate(RoleCreateOrUpdate item)
    {
        return _identityMapper.ToRoleUpdate(item);
    }
}
