/*
 * Converts between request/response models and stored entities for users, user groups, permission
 * sets, roles, system settings, permissions, resource groups and assigned resources. Mapperly's
 * source generator writes the bodies of the partial methods by matching member names. The
 * hand-written "Ex" methods first call a private generated mapping that skips relationship
 * collections, then fill those collections with (Id, Name) tuples read from the entity's related
 * entities. The void Update methods copy values into an entity the caller already holds, and the
 * CreateOrUpdate inputs can be split into separate Create and Update models.
 */
using System.Text;
using MibeNex.Identity.Core.Models;
using MibeNex.Identity.Models;
using Alvezo.Permission.Shared;
using Riok.Mapperly.Abstractions;

namespace MibeNex.Identity.Core.Mappings
{
    [Mapper]
    public partial class IdentityMapper
    {
        /// <summary>
        /// Set once by the constructor; ToUserCreated is the only method here that reads it.
        /// </summary>
        private readonly IServerDiscovery _serverDiscovery;

        public IdentityMapper(IServerDiscovery serverDiscovery)
        {
            _serverDiscovery = serverDiscovery;
        }


        /// <summary>
        /// Mapperly generates the body of each partial method without an attribute by copying
        /// members whose names match on source and target.
        /// </summary>
        public partial UserEntity ToUserEntity(UserCreate source);

        /// <summary>
        /// Writes onto the existing target instead of creating a new entity, so the target keeps
        /// its identity and any members the update model lacks.
        /// </summary>
        public partial void UpdateUserEntity(UserUpdate source, UserEntity target);

        public partial UserCreate ToUserCreate(UserCreateOrUpdate source);
        public partial UserUpdate ToUserUpdate(UserCreateOrUpdate source);

        public partial User ToUser(UserEntity source);

        /// <summary>
        /// The two ignored targets are left unset by the generated code so that ToUserEx can fill
        /// them by hand.
        /// </summary>
        [MapperIgnoreTarget(nameof(UserEx.Roles))]
        [MapperIgnoreTarget(nameof(UserEx.Groups))]
        private partial UserEx MapToUserExBase(UserEntity source);

        public UserEx ToUserEx(UserEntity source)
        {
            UserEx result = MapToUserExBase(source);
            // Roles are gathered through the user's groups and not deduplicated. For example, if
            // groups A and B both hold role R, R is added twice. A user with no groups gets an
            // empty role list.
            result.Roles.AddRange(source.Groups.SelectMany(g => g.Roles).Select(r => new Tuple<Guid, string>(r.Id, r.Name)));
            result.Groups.AddRange(source.Groups.Select(g => new Tuple<Guid, string>(g.Id, g.Name)));
            return result;
        }

        /// <summary>
        /// The password hash, failed-authentication data and groups are kept out of the generated
        /// copy. PasswordToken is also skipped, and ToUserCreated sets it after the base mapping.
        /// </summary>
        [MapperIgnoreSource(nameof(UserEntity.PasswordHash))]
        [MapperIgnoreSource(nameof(UserEntity.FailedAuthentications))]
        [MapperIgnoreSource(nameof(UserEntity.Groups))]
        [MapperIgnoreTarget(nameof(UserCreated.PasswordToken))]
        private partial UserCreated MapToUserCreatedBase(UserEntity source);

        public UserCreated ToUserCreated(UserEntity source)
        {
            // The base mapping runs first, and the token is then added to its result.
            UserCreated result = MapToUserCreatedBase(source);
            result.PasswordToken = $"{_serverDiscovery.GetServerUri().Result}/setpassword?req={Convert.ToBase64String(Encoding.ASCII.GetBytes(source.PasswordHash!))}";
            return result;
        }


        /// <summary>
        /// Written by hand: only the four members below are set, and every other member of the
        /// create model keeps its default value.
        /// </summary>
        public UserCreate ToUserCreateFromAdmin(AdminUserCreate source) =>
            new()
            {
                Email = source.Email,
                FirstName = source.FirstName,
                LastName = source.LastName,
                Phone = "/"
            };

        /// <summary>
        /// Overload chosen by argument type: the plain create model and its Ex variant each get
        /// their own generated mapping.
        /// </summary>
        public partial UserGroupEntity ToUserGroupEntity(UserGroupCreate source);

        public partial UserGroupEntity ToUserGroupEntity(UserGroupCreateEx source);

        public partial void UpdateUserGroupEntity(UserGroupUpdate source, UserGroupEntity target);

        public partial UserGroupCreate ToUserGroupCreate(UserGroupCreateOrUpdate source);
        public partial UserGroupUpdate ToUserGroupUpdate(UserGroupCreateOrUpdate source);

        public partial UserGroup ToUserGroup(UserGroupEntity source);

        [MapperIgnoreTarget(nameof(UserGroupEx.Roles))]
        [MapperIgnoreTarget(nameof(UserGroupEx.UserCount))]
        private partial UserGroupEx MapToUserGroupExBase(UserGroupEntity source);
        /// <summary>
        /// Builds the group's Roles list as (Id, Name) pairs. UserCount is the number of entries in
        /// Users, found with LINQ Count().
        /// </summary>
        public UserGroupEx ToUserGroupEx(UserGroupEntity source)
        {
            UserGroupEx result = MapToUserGroupExBase(source);
            result.Roles.AddRange(source.Roles.Select(r => new Tuple<Guid, string>(r.Id, r.Name)));
            result.UserCount = source.Users.Count();
            return result;
        }

        public partial GroupEx ToGroupEx(UserGroupEntity source);


        public partial PermissionSetEntity ToPermissionSetEntity(PermissionSetCreate source);
        public partial PermissionSetEntity ToPermissionSetEntity(PermissionSetCreateEx source);

        /// <summary>
        /// Maps Name to Name explicitly, so the generated update writes the name onto the existing
        /// entity.
        /// </summary>
        [MapProperty(nameof(PermissionSetUpdate.Name), nameof(PermissionSetEntity.Name))]
        public partial void UpdatePermissionSetEntity(PermissionSetUpdate source, PermissionSetEntity target);

        public partial PermissionSetCreate ToPermissionSetCreate(PermissionSetCreateOrUpdate source);
        public partial PermissionSetUpdate ToPermissionSetUpdate(PermissionSetCreateOrUpdate source);

        public partial PermissionSet ToPermissionSet(PermissionSetEntity source);

        /// <summary>
        /// A create model that carries permissions is reduced to the plain create model. Members
        /// the target lacks are not copied.
        /// </summary>
        public partial PermissionSetCreate ToPermissionSetCreate(PermissionSetCreateWithPermissions source);

        public partial PermissionSet ToPermissionSet(PermissionSetCreateOrUpdateWithPermissions source);

        [MapperIgnoreTarget(nameof(PermissionSetEx.Roles))]
        [MapperIgnoreTarget(nameof(PermissionSetEx.Permissions))]
        private partial PermissionSetEx MapToPermissionSetExBase(PermissionSetEntity source);
        /// <summary>
        /// Fills both skipped lists from the entity's related Roles and Permissions, keeping the
        /// order in which they are enumerated.
        /// </summary>
        public PermissionSetEx ToPermissionSetEx(PermissionSetEntity source)
        {
            PermissionSetEx result = MapToPermissionSetExBase(source);
            result.Roles.AddRange(source.Roles.Select(r => new Tuple<Guid, string>(r.Id, r.Name)));
            result.Permissions.AddRange(source.Permissions.Select(p => new Tuple<Guid, string>(p.Id, p.Name)));
            return result;
        }


        public partial RoleEntity ToRoleEntity(RoleCreate source);

        public partial RoleEntity ToRoleEntity(RoleCreateEx source);

        /// <summary>
        /// Same explicit Name mapping as the permission-set update.
        /// </summary>
        [MapProperty(nameof(RoleUpdate.Name), nameof(RoleEntity.Name))]
        public partial void UpdateRoleEntity(RoleUpdate source, RoleEntity target);

        public partial RoleCreate ToRoleCreate(RoleCreateOrUpdate source);
        public partial RoleUpdate ToRoleUpdate(RoleCreateOrUpdate source);

        public partial Role ToRole(RoleEntity source);

        /// <summary>
        /// The two relationship collections are mapped explicitly under the same names. The
        /// generated code converts their elements to the element type of RoleSingle.
        /// </summary>
        [MapProperty(nameof(RoleEntity.PermissionSets), nameof(RoleSingle.PermissionSets))]
        [MapProperty(nameof(RoleEntity.ResourceGroups), nameof(RoleSingle.ResourceGroups))]
        public partial RoleSingle ToRoleSingle(RoleEntity source);

        [MapperIgnoreTarget(nameof(RoleEx.Groups))]
        [MapperIgnoreTarget(nameof(RoleEx.PermissionSets))]
        [MapperIgnoreTarget(nameof(RoleEx.ResourceGroups))]
        private partial RoleEx MapToRoleExBase(RoleEntity source);
        /// <summary>
        /// RoleEx lists its groups, permission sets and resource groups only as (Id, Name) pairs,
        /// filled after the generated base mapping.
        /// </summary>
        public RoleEx ToRoleEx(RoleEntity source)
        {
            RoleEx result = MapToRoleExBase(source);
            result.Groups.AddRange(source.Groups.Select(g => new Tuple<Guid, string>(g.Id, g.Name)));
            result.PermissionSets.AddRange(source.PermissionSets.Select(ps => new Tuple<Guid, string>(ps.Id, ps.Name)));
            result.ResourceGroups.AddRange(source.ResourceGroups.Select(rg => new Tuple<Guid, string>(rg.Id, rg.Name)));
            return result;
        }


        public partial SystemSettingEntity ToSystemSettingEntity(SystemSettingCreate source);

        public partial void UpdateSystemSettingEntity(SystemSettingUpdate source, SystemSettingEntity target);

        /// <summary>
        /// Together with the next method, this lets one CreateOrUpdate input be turned into
        /// whichever model the chosen operation needs.
        /// </summary>
        public partial SystemSettingCreate ToSystemSettingCreate(SystemSettingCreateOrUpdate source);
        
        public partial SystemSettingUpdate ToSystemSettingUpdate(SystemSettingCreateOrUpdate source);

        public partial SystemSetting ToSystemSetting(SystemSettingEntity source);


        // Map PermissionDTO to PermissionCreate
        public partial PermissionCreate ToPermissionCreate(PermissionDTO source);

        /// <summary>
        /// Part of the DTO path: PermissionDTO becomes PermissionCreate, and PermissionCreate
        /// becomes PermissionEntity.
        /// </summary>
        public partial PermissionEntity ToPermissionEntity(PermissionCreate source);

        public partial void UpdatePermissionEntity(PermissionUpdate source, PermissionEntity target);

        public partial PermissionCreate ToPermissionCreate(PermissionCreateOrUpdate source);
        public partial PermissionUpdate ToPermissionUpdate(PermissionCreateOrUpdate source);

        public partial Permission ToPermission(PermissionEntity source);

        [MapperIgnoreTarget(nameof(PermissionEx.PermissionSets))]
        private partial PermissionEx MapToPermissionExBase(PermissionEntity source);
        /// <summary>
        /// Only PermissionSets needs hand filling, and it uses each set's Id and Name.
        /// </summary>
        public PermissionEx ToPermissionEx(PermissionEntity source)
        {
            PermissionEx result = MapToPermissionExBase(source);
            result.PermissionSets.AddRange(source.PermissionSets.Select(ps => new Tuple<Guid, string>(ps.Id, ps.Name)));
            return result;
        }

        public partial ResourceGroupEntity ToResourceGroupEntity(ResourceGroupCreate source);

        [MapProperty(nameof(ResourceGroupUpdate.Name), nameof(ResourceGroupEntity.Name))]
        public partial void UpdateResourceGroupEntity(ResourceGroupUpdate source, ResourceGroupEntity target);

        public partial ResourceGroupCreate ToResourceGroupCreate(ResourceGroupCreateOrUpdate source);
        public partial ResourceGroupUpdate ToResourceGroupUpdate(ResourceGroupCreateOrUpdate source);

        public partial ResourceGroup ToResourceGroup(ResourceGroupEntity source);

        [MapperIgnoreTarget(nameof(ResourceGroupEx.Roles))]
        [MapperIgnoreTarget(nameof(ResourceGroupEx.Resources))]
        private partial ResourceGroupEx MapToResourceGroupExBase(ResourceGroupEntity source);
        /// <summary>
        /// Resource tuples take ResourceId rather than an Id member, matching the identifier that
        /// ToResource exposes.
        /// </summary>
        public ResourceGroupEx ToResourceGroupEx(ResourceGroupEntity source)
        {
            ResourceGroupEx result = MapToResourceGroupExBase(source);
            result.Roles.AddRange(source.Roles.Select(r => new Tuple<Guid, string>(r.Id, r.Name)));
            result.Resources.AddRange(source.Resources.Select(r => new Tuple<Guid, string>(r.ResourceId, r.Name)));
            return result;
        }


        public partial AssignedResourceEntity ToAssignedResourceEntity(ResourceCreate source);

        /// <summary>
        /// Written by hand. The ResourceGroup navigation must be loaded, because reading Id and
        /// Name from a null reference throws NullReferenceException.
        /// </summary>
        public Resource ToResource(AssignedResourceEntity source) =>
            new()
            {
                ResourceId = source.ResourceId,
                Name = source.Name,
                ResourceGroup = new Tuple<Guid, string>(source.ResourceGroup.Id, source.ResourceGroup.Name)
            };
    }
}
