/*
 * Seeds the identity store when the options enable it: it creates the requested number of users,
 * user groups, roles, permission sets and permissions, each with an email or name not already
 * stored, then links them level by level at random. All creation and linking happens in one
 * delegate handed to ExecuteInTransactionAsync, and every entity list is filled before any links
 * are drawn. Each kind of item comes from its own test data service, passes through
 * TestDataMapper, and is stored by the matching service on IManagementService. Counts and elapsed
 * time are logged, and any failure is logged rather than thrown.
 */
using System.Diagnostics;
using MibeNex.Identity.Core.Mappings;
using MibeNex.Identity.Core.Models;
using MibeNex.Identity.Core.Models.Options;
using MibeNex.Identity.Interfaces;
using MibeNex.Identity.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using TestData.Identity.Interfaces;
using TestData.Identity.Models;
using TestData.Identity.Services;

namespace MibeNex.Identity.Core.Services
{
    public class PrefillDBWithTestDataService(IManagementService managementService,
        ILogger<PrefillDBWithTestDataService> logger,
        TestDataMapper mapper,
        IRandomGenerator randomGenerator,
        ITestUsersDataService testUsersDataService,
        ITestUserGroupsDataService testUserGroupsDataService,
        ITestRolesDataService testRoleDataService,
        ITestPermissionSetsDataService testPermissionSetsDataService,
        ITestPermissionsDataService testPermissionsDataService,
        IPasswordService passwordService) : IPrefillDBWithTestDataService
    {
        /// <summary>
        /// Every dependency is null-checked here, so a null one fails when the service is built
        /// rather than partway through a fill; these fields share the primary constructor
        /// parameters' names, and method bodies resolve those names to the fields.
        /// </summary>
        private readonly IManagementService managementService = managementService ?? throw new ArgumentNullException(nameof(managementService));
        private readonly ILogger<PrefillDBWithTestDataService> logger = logger ?? throw new ArgumentNullException(nameof(logger));
        private readonly TestDataMapper mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
        private readonly IRandomGenerator randomGenerator = randomGenerator ?? throw new ArgumentNullException(nameof(randomGenerator));
        private readonly ITestUsersDataService testUsersDataService = testUsersDataService ?? throw new ArgumentNullException(nameof(testUsersDataService));
        private readonly ITestUserGroupsDataService testUserGroupsDataService = testUserGroupsDataService ?? throw new ArgumentNullException(nameof(testUserGroupsDataService));
        private readonly ITestRolesDataService testRoleDataService = testRoleDataService ?? throw new ArgumentNullException(nameof(testRoleDataService));
        private readonly ITestPermissionSetsDataService testPermissionSetsDataService = testPermissionSetsDataService ?? throw new ArgumentNullException(nameof(testPermissionSetsDataService));
        private readonly ITestPermissionsDataService testPermissionsDataService = testPermissionsDataService ?? throw new ArgumentNullException(nameof(testPermissionsDataService));
        private readonly IPasswordService passwordService = passwordService ?? throw new ArgumentNullException(nameof(passwordService));

        /// <summary>
        /// Returns normally both when prefill is switched off and when it fails, so callers cannot
        /// tell a logged failure from success by the result.
        /// </summary>
        public async Task PrefillDBAsync(PrefillDBOptions prefillDBOptions)
        {
            // The switch is checked before any timing or database work, so a disabled prefill
            // touches no service.
            if (!prefillDBOptions.PrefillDB)
            {
                logger.LogInformation("PrefillDB option is disabled");
                return;
            }

            try
            {
                var watch = Stopwatch.StartNew();
                logger.LogInformation("PrefillDB started ...");
                await managementService.ExecuteInTransactionAsync(async () =>
                {
                    var users = new List<UserEntity>();
                    // Existing emails are read once into memory so each uniqueness check below is
                    // a set lookup rather than a query; the sets for groups, roles, permission
                    // sets and permissions follow the same pattern with names.
                    var emails = new HashSet<string>(managementService.UserService.Query().Select(
                        t => t.Email));
                    for (var i = 0; i < prefillDBOptions.UsersCount; i++)
                    {
                        // The predicate accepts a test user only if its email is in neither the
                        // stored emails nor those added earlier in this loop.
                        var userTest = testUsersDataService.CreateTestItem(t => !emails.Contains(t.Email));
                        var user = mapper.ToUserCreate(userTest);
                        var userEntity = await managementService.UserService.AddAsync(user);
                        userEntity.PasswordHash = passwordService.HashPassword(userTest.Password);
                        userEntity.Status =  UserStatus.Registered;
                        // Adding the new email keeps later iterations from reusing it, since the
                        // set was filled before the loop and does not see rows added here.
                        emails.Add(userEntity.Email);
                        users.Add(userEntity);
                    }

                    logger.LogInformation($"PrefillDB: {users.Count} Users are created");

                    var userGroups = new List<UserGroupEntity>();
                    var groupNames = new HashSet<string>(managementService.GroupService.Query().Select(
                        t => t.Name));
                    for (var i = 0; i < prefillDBOptions.UserGroupsCount; i++)
                    {
                        var userGroupTest = testUserGroupsDataService.CreateTestItem(t => !groupNames.Contains(t.Name));
                        var userGroup = mapper.ToUserGroupCreate(userGroupTest);
                        var userGroupEntity = await managementService.GroupService.AddAsync(userGroup);
                        groupNames.Add(userGroupEntity.Name);
                        userGroups.Add(userGroupEntity);
                    }

                    logger.LogInformation($"PrefillDB: {userGroups.Count} UserGroups are created");

                    var roles = new List<RoleEntity>();
                    var roleNames = new HashSet<string>(managementService.RoleService.Query().Select(
                        t => t.Name));
                    for (var i = 0; i < prefillDBOptions.RolesCount; i++)
                    {
                        var roleTest = testRoleDataService.CreateTestItem(t => !roleNames.Contains(t.Name));
                        var role = mapper.ToRoleCreate(roleTest);
                        var roleEntity = await managementService.RoleService.AddAsync(role);
                        roleNames.Add(roleEntity.Name);
                        roles.Add(roleEntity);
                    }

                    logger.LogInformation($"PrefillDB: {roles.Count} Roles are created");

                    var permissionSets = new List<PermissionSetEntity>();
                    var permissionSetNames = new HashSet<string>(managementService.PermissionSetService.Query().Select(
                        t => t.Name));
                    for (var i = 0; i < prefillDBOptions.PermissionSetsCount; i++)
                    {
                        var permissionSetTest = testPermissionSetsDataService.CreateTestItem(t => !permissionSetNames.Contains(t.Name));
                        var permissionSetCreate = mapper.ToPermissionSetCreate(permissionSetTest);
                        var permissionSetEntity = await managementService.PermissionSetService.AddAsync(permissionSetCreate);
                        permissionSetNames.Add(permissionSetEntity.Name);
                        permissionSets.Add(permissionSetEntity);
                    }

                    logger.LogInformation($"PrefillDB: {permissionSets.Count} PermissionSets are created");

                    var permissions = new List<PermissionEntity>();
                    var permissionNames = new HashSet<string>(managementService.PermissionService.Query().Select(
                        t => t.Name));
                    for (var i = 0; i < prefillDBOptions.PermissionsCount; i++)
                    {
                        var permissionTest = testPermissionsDataService.CreateTestItem(t => !permissionNames.Contains(t.Name));
                        var permission = mapper.ToPermissionCreate(permissionTest);
                        var permissionEntity = await managementService.PermissionService.AddAsync(permission);
                        permissionNames.Add(permissionEntity.Name);
                        permissions.Add(permissionEntity);
                    }

                    logger.LogInformation($"PrefillDB: {permissions.Count} Permissions are created");

                    // Linking starts only now because each level is wired to the complete list of
                    // the next one: users to groups, groups to roles, roles to permission sets,
                    // and sets to permissions.
                    var random = randomGenerator;
                    var maxUserGroupsPerUser = prefillDBOptions.MaxUserGroupsPerUser;
                    var maxRolesPerUserGroup = prefillDBOptions.MaxRolesPerUserGroup;
                    var maxPermissionSetsPerRole = prefillDBOptions.MaxPermissionSetsPerRole;
                    var maxPermissionsPerPermissionSet = prefillDBOptions.MaxPermissionsPerPermissionSet;

                    // Only entities created in this run take part in linking; rows already in the
                    // store are read solely for their emails and names and are never linked here.
                    foreach (var user in users)
                    {
                        // The draw is capped at the number of groups so the loop below can finish,
                        // as each counted pass adds a distinct group; with a maximum of 3 and 2
                        // groups, a draw of 3 becomes 2 and both groups are linked. With no groups
                        // the count is 0 and no index is drawn.
                        var count = Math.Min(random.Next(maxUserGroupsPerUser + 1), userGroups.Count);
                        // The counter advances only when a new group is added, so a pick already
                        // linked to this user is simply drawn again; the three loops after this
                        // one use the same scheme.
                        for (var i = 0; i < count;)
                        {
                            var group = userGroups[random.Next(userGroups.Count)];
                            // Membership is tested by Id against the user's current Groups, not by
                            // object reference.
                            var currentGroup = user.Groups.Any(t => t.Id == group.Id);
                            if (!currentGroup)
                            {
                                user.Groups.Add(group);
                                i += 1;
                            }
                        }
                    }

                    foreach (var group in userGroups)
                    {
                        var count = Math.Min(random.Next(maxRolesPerUserGroup + 1), roles.Count);
                        for (var i = 0; i < count;)
                        {
                            var role = roles[random.Next(roles.Count)];
                            var currentRole = group.Roles.Any(t => t.Id == role.Id);
                            if (!currentRole)
                            {
                                group.Roles.Add(role);
                                i += 1;
                            }
                        }
                    }

                    foreach (var role in roles)
                    {
                        var count = Math.Min(random.Next(maxPermissionSetsPerRole + 1), permissionSets.Count);
                        for (var i = 0; i < count;)
                        {
                            var permissionSet = permissionSets[random.Next(permissionSets.Count)];
                            var currentPermissionSet = role.PermissionSets.Any(t => t.Id == permissionSet.Id);
                            if (!currentPermissionSet)
                            {
                                role.PermissionSets.Add(permissionSet);
                                i += 1;
                            }
                        }
                    }

                    foreach (var permissionSet in permissionSets)
                    {
                        // Here the cap is the number of permissions created in this run; if
                        // PermissionsCount is 0, every set gets no permissions whatever the
                        // maximum.
                        var count = Math.Min(random.Next(maxPermissionsPerPermissionSet + 1), permissions.Count);
                        for (var i = 0; i < count;)
                        {
                            var permission = permissions[random.Next(permissions.Count)];
                            var currentPermission = permissionSet.Permissions.Any(t => t.Id == permission.Id);
                            if (!currentPermission)
                            {
                                permissionSet.Permissions.Add(permission);
                                i += 1;
                            }
                        }
                    }
                });
                watch.Stop();
                // Integer division truncates, so a run of 2500 ms is logged as 2 s and anything
                // under a second as 0 s.
                logger.LogInformation($"PrefillDB is completed in {watch.ElapsedMilliseconds / 1000} s");
            }
            catch (Exception ex)
            {
                // The exception is written to the log and swallowed, so errors from the
                // transaction, the services or the options all end the fill without reaching the
                // caller.
                logger.LogError($"PrefillDB failed. Exception {ex}");
            }
        }
    }
}
