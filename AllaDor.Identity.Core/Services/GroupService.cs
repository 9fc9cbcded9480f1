/*
 * Adds and removes users and permission roles on a group, and validates creating, updating and
 * deleting groups through overrides that the base list service calls. Each membership method loads
 * the group by id and then walks the ids in order. For each id it resolves the user or role
 * through its service, checks whether it is already in the group, applies the administrators
 * rules, changes the group's collection and calls SetModified. The validation overrides run the
 * base checks first and then their own. Mapping between request models and entities goes to
 * IdentityMapper.
 */
using MibeNex.Identity.Core.Exceptions;
using MibeNex.Identity.Core.Mappings;
using MibeNex.Identity.Core.Models;
using MibeNex.Identity.Interfaces;
using MibeNex.Identity.Models;
using MibeNex.Shared.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;

namespace MibeNex.Identity.Services;

public class GroupService : BaseListServiceKeyGuid<UserGroupCreate, UserGroupUpdate, UserGroupEntity, UserGroupCreateOrUpdate>, IGroupService
{
	private readonly IdentityMapper _identityMapper;
	private readonly IUserService userService;
	private readonly IRoleService roleService;

	public GroupService(IdentityMapper mapper, IRepo<UserGroupEntity, Guid> repo, ILogger<GroupService> logger, IUserService userService, IRoleService permissionRoleService) : base(logger, repo)
	{
		_identityMapper = mapper;
		this.userService = userService;
		roleService = permissionRoleService;
	}

	/// <summary>
	/// Ids are handled one at a time, so the first unknown or duplicate id throws after earlier ids
	/// were already added to group.Users. A repeated id in userIds also throws, because its first
	/// occurrence was added one step earlier.
	/// </summary>
	public async Task AddUsersToGroupAsync(Guid id, IEnumerable<Guid> userIds)
	{
		var group = await GetByIdAsync(id);
		if (group == null)
		{
			throw new NotFoundException(EntityName, id);
		}

		foreach (var userId in userIds)
		{
			var user = await userService.GetByIdAsync(userId);
			if (user == null)
			{
				throw new NotFoundException(userService.EntityName, userId);
			}

			if (group.Users.Any(t => t.Id == user.Id))
			{
				throw new ValidationException($"User {userId} already exists in the Group {group.Id}");
			}

			group.Users.Add(user);
			SetModified(group);
		}
	}

	public async Task DeleteUsersFromGroupAsync(Guid id, IEnumerable<Guid> userIds)
	{
		var group = await GetByIdAsync(id);
		if (group == null)
		{
			throw new NotFoundException(EntityName, id);
		}

		foreach (var userId in userIds)
		{
			var user = await userService.GetByIdAsync(userId);
			if (user == null)
			{
				throw new NotFoundException(userService.EntityName, userId);
			}

			if (!group.Users.Any(t => t.Id == user.Id))
			{
				throw new ValidationException($"User {userId} not exists in the Group {group.Id}");
			}

			// Count is read before the removal, so it limits each step of a batch. For example,
			// with members A and B, removing [A, B] removes A at count 2, then throws on B at
			// count 1.
			if (group.Name == ManagementConstants.AdminGroupName && group.IsSystemGenerated && group.Users.Count <= 1)
			{
				throw new ValidationException("At least one user has to be member of Administrators Group");
			}

			group.Users.Remove(user);
			SetModified(group);
		}
	}

	public async Task AddRolesToGroupAsync(Guid id, IEnumerable<Guid> roleIds)
	{
		var group = await GetByIdAsync(id);
		if (group == null)
		{
			throw new NotFoundException(EntityName, id);
		}

		foreach (var roleId in roleIds)
		{
			var role = await roleService.GetByIdAsync(roleId);
			if (role == null)
			{
				throw new NotFoundException(roleService.EntityName, roleId);
			}

			if (group.Roles.Any(t => t.Id == role.Id))
			{
				throw new ValidationException($"Permission Role {roleId} already exists in the Group {group.Id}");
			}

			group.Roles.Add(role);
			SetModified(group);
		}
	}

	public async Task DeleteRolesFromGroupAsync(Guid id, IEnumerable<Guid> roleIds)
	{
		var group = await GetByIdAsync(id);
		if (group == null)
		{
			throw new NotFoundException(EntityName, id);
		}

		foreach (var roleId in roleIds)
		{
			var role = await roleService.GetByIdAsync(roleId);
			if (role == null)
			{
				throw new NotFoundException(roleService.EntityName, roleId);
			}

			if (!group.Roles.Any(t => t.Id == role.Id))
			{
				throw new ValidationException($"Permission Role {roleId} not exists in the Group {group.Id}");
			}

			// The check needs both the group and the role to be system-generated with these exact
			// names. A role named Administrator that is not system-generated can still be removed.
			if (group.Name == ManagementConstants.AdminGroupName && group.IsSystemGenerated && role.Name == ManagementConstants.AdministratorRole && role.IsSystemGenerated)
			{
				throw new ValidationException($"Deletion of Administrator Permission Role from the Administrators UserGroup is forbidden");
			}

			group.Roles.Remove(role);
			SetModified(group);
		}
	}

	public override async Task<UserGroupEntity?> GetByNameAsync(string name, Func<IQueryable<UserGroupEntity>, IIncludableQueryable<UserGroupEntity, object>>? includes)
	{
		// Returns the first group whose name matches, or null if none does.
		return await Query(includes, false).Where(t => t.Name == name).FirstOrDefaultAsync();
	}

	protected override Func<IQueryable<UserGroupEntity>, IIncludableQueryable<UserGroupEntity, object>>? GetIncludeAllFunc()
	{
		// Loads both the Roles and the Users navigation collections together with the group.
		return i => i.Include(t => t.Roles).Include(t => t.Users);
	}

	protected async override ValueTask ValidateAddAsync(UserGroupCreate create)
	{
		await base.ValidateAddAsync(create);

		// IsNullOrEmpty rejects null and "" but lets a whitespace-only name through.
		if (string.IsNullOrEmpty(create.Name))
		{
			throw new ValidationException("Name should not be empty");
		}

		// Checks the name against every existing group, so no two groups can share a name.
		var any = await Query().AnyAsync(t => t.Name == create.Name);
		if (any)
		{
			throw new ValidationException("Another UserGroup with name " + create.Name + " already exists");
		}
	}

	protected async override ValueTask ValidateDeleteAsync(UserGroupEntity entity)
	{
		await base.ValidateDeleteAsync(entity);

		// Matches on name alone, without IsSystemGenerated, so no group named Administrators can
		// be deleted.
		if (entity.Name == ManagementConstants.AdminGroupName)
		{
			throw new ValidationException("Delete of Administrators UserGroup is forbidden");
		}
	}

	protected async override ValueTask ValidateUpdateAsync(UserGroupEntity entity, UserGroupUpdate update)
	{
		await base.ValidateUpdateAsync(entity, update);

		if (entity.Name == ManagementConstants.AdminGroupName && entity.IsSystemGenerated)
		{
			// An update that repeats the current name and description passes, so the same form can
			// be saved again without error.
			if (entity.Name != update.Name || entity.Description != update.Description)
			{
				throw new ValidationException($"Edit of the Administrators Group is forbidden");
			}
		}

		if (string.IsNullOrEmpty(update.Name))
		{
			throw new ValidationException("Name should not be empty");
		}

		// Leaves out the group's own id, so keeping its current name is not counted as a
		// duplicate.
		var any = await Query().AnyAsync(t => t.Id != entity.Id && t.Name == update.Name);
		if (any)
		{
			throw new ValidationException("Another UserGroup with name " + update.Name + " already exists");
		}

		// Unlike the check above, this one ignores IsSystemGenerated, so a user-created group
		// named Administrators cannot be renamed either.
		if (entity.Name == ManagementConstants.AdminGroupName && entity.Name != update.Name)
		{
			throw new ValidationException("Update of name of the Administrators UserGroup is forbidden");
		}
	}

	protected override UserGroupEntity MapToEntity(UserGroupCreate create)
	{
		// When the runtime type is UserGroupCreateEx, the mapper overload for that type is used.
		// Every other create goes to the general overload.
		if (create is UserGroupCreateEx cr)
		{
			return _identityMapper.ToUserGroupEntity(cr);
		}
		else
		{
			return _identityMapper.ToUserGroupEntity(create);
		}
	}

	protected override void UpdateEntity(UserGroupUpdate source, UserGroupEntity target)
	{
		_identityMapper.UpdateUserGroupEntity(source, target);
	}

	protected override UserGroupCreate MapToCreate(UserGroupCreateOrUpdate item)
	{
		return _identityMapper.ToUserGroupCreate(item);
	}

	protected override UserGroupUpdate MapToUpdate(UserGroupCreateOrUpdate item)
	{
		return _identityMapper.ToUserGroupUpdate(item);
	}
}
