/*
 * Sets up and maintains default access-control records: the Administrator role, the Administrators
 * group, the consolidated administrator permission set, the all-resources resource group, password
 * and token-lease settings, the external hub address, and the first administrator user.
 * ManagementService exposes its sub-services as properties. It runs each multi-step change through
 * ExecuteInTransactionAsync, which calls the action, then SaveChangesAsync, then commits, so edits
 * made to returned entities inside an action are saved together or rolled back together. Every
 * setup step looks records up by fixed names and creates only what is missing, so repeated runs
 * add nothing new.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

using MibeNex.Identity.Core.Exceptions;
using MibeNex.Identity.Core.Models;
using MibeNex.Identity.Core.Mappings;
using MibeNex.Identity.Interfaces;
using MibeNex.Identity.Models;
using AllaDor.Identity.Interfaces;

using Alvezo.Permission.Shared;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;


namespace MibeNex.Identity.Services
{

    /// <summary>
    /// Pairs the sub-service properties with one shared DbContext, so a caller gets both the entity
    /// services and a transaction wrapper from a single object.
    /// </summary>
    public class ManagementService : IManagementService
    {
        #region Fields
        /// <summary>
        /// Every ExecuteInTransactionAsync overload opens its transaction with this level.
        /// </summary>
        private const IsolationLevel isolationLevel = IsolationLevel.ReadCommitted;

        private readonly IdentityMapper mapper;
        private readonly IPasswordService passwordService;
        /// <summary>
        /// All transactions are started on this context's Database, and all saves in the wrappers
        /// go through this same instance.
        /// </summary>
        private readonly DbContext context;

        private ILogger<ManagementService> logger;
        private IOptions<TokenOptions> tokenOptions;
        /// <summary>
        /// Each provider's GetAllPermissions output forms the permission catalogue that
        /// CreateAdministratorGroupAndRoleAsync registers in the database and adds to the
        /// administrator set.
        /// </summary>
        private readonly IList<IPermissionProvider> permissionProviders;
        #endregion

        #region Constructor
        /// <summary>
        /// Every dependency is required: a null argument throws ArgumentNullException naming that
        /// parameter, so a constructed instance never holds a null service.
        /// </summary>
        public ManagementService(
            IdentityMapper mapper,
            IPasswordService passwordService,
            DbContext context,

            IUserService userService,
            IRoleService roleService,
            IGroupService groupService,
            IPermissionService permissionService,
            ISystemSettingService systemSettingService,
            IPermissionSetService permissionSetService,
            IResourceGroupService resourceGroupService,

            IOptions<TokenOptions> tokenOptions,
            IList<IPermissionProvider> permissionProviders,
            ILogger<ManagementService> logger)
        {
            this.mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
            this.passwordService = passwordService ?? throw new ArgumentNullException(nameof(passwordService));
            this.context = context ?? throw new ArgumentNullException(nameof(context));

            // These services back the public properties below, so callers and this class use the
            // same instances.
            this.UserService = userService ?? throw new ArgumentNullException(nameof(userService));
            this.RoleService = roleService ?? throw new ArgumentNullException(nameof(roleService));
            this.GroupService = groupService ?? throw new ArgumentNullException(nameof(groupService));
            this.PermissionService = permissionService ?? throw new ArgumentNullException(nameof(permissionService));
            this.SystemSettingService = systemSettingService ?? throw new ArgumentNullException(nameof(systemSettingService));
            this.PermissionSetService = permissionSetService ?? throw new ArgumentNullException(nameof(permissionSetService));
            this.ResourceGroupService = resourceGroupService ?? throw new ArgumentNullException(nameof(resourceGroupService));

            this.tokenOptions = tokenOptions ?? throw new ArgumentNullException(nameof(tokenOptions));
            this.permissionProviders = permissionProviders ?? throw new ArgumentNullException(nameof(permissionProviders));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }
        #endregion

        #region IManagementService Members
        /// <summary>
        /// Exposed so that callers can combine sub-service calls with ExecuteInTransactionAsync on
        /// the same service object.
        /// </summary>
        public IUserService UserService { get; }

        public IRoleService RoleService { get; }

        public IGroupService GroupService { get; }

        public IPermissionService PermissionService { get; }

        public ISystemSettingService SystemSettingService { get; }

        public IPermissionSetService PermissionSetService { get; }

        public IResourceGroupService ResourceGroupService { get; }

        /// <summary>
        /// Runs the action, then SaveChangesAsync, then CommitAsync, in that order, so changes made
        /// by the action are written inside the open transaction before it commits. Any exception,
        /// including one from the save or the commit, is logged, rolled back and rethrown
        /// unchanged, and the using declaration disposes the transaction on every path.
        /// </summary>
        public virtual async Task ExecuteInTransactionAsync(Func<Task> action)
        {
            using IDbContextTransaction transaction = await context.Database.BeginTransactionAsync(isolationLevel);
            // Both the action and the save sit inside the try, so a failed save rolls back the
            // action's work too.
            try
            {
                await action();
                await context.SaveChangesAsync();
                await transaction.CommitAsync();
                
            }
            catch(Exception exception)
            {
                logger.LogError(exception, $"Exception during executing of action {exception.Message}");
                await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Same sequence as the Func&lt;Task&gt; overload, but the action is invoked synchronously
        /// and is not awaited.
        /// </summary>
        public virtual async Task ExecuteInTransactionAsync(Action action)
        {
            using IDbContextTransaction transaction = await context.Database.BeginTransactionAsync(isolationLevel);
            try
            {
                // Only work finished before this call returns is covered by the save and commit
                // that follow.
                action();
                await context.SaveChangesAsync();
                await transaction.CommitAsync();

            }
            catch (Exception exception)
            {
                logger.LogError(exception, $"Exception during executing of action {exception.Message}");
                await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// The result is returned only after the commit succeeds; if the save or commit throws, the
        /// caller gets the exception and no result.
        /// </summary>
        public virtual async Task<TResult> ExecuteInTransactionAsync<TResult>(Func<Task<TResult>> action)
        {
            using IDbContextTransaction transaction = await context.Database.BeginTransactionAsync(isolationLevel);
            try
            {
                TResult result = await action();
                await context.SaveChangesAsync();
                await transaction.CommitAsync();
                return result;

            }
            catch (Exception exception)
            {
                logger.LogError(exception, $"Exception during executing of action {exception.Message}");
                await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Unlike the other overloads, this one treats a Response with IsSuccess false as a failure
        /// without throwing. For example, a failed password check inside the action rolls back
        /// every entity added earlier in the action, and the failure Response is still returned to
        /// the caller.
        /// </summary>
        public virtual async Task<Response<TResult>> ExecuteInTransactionAsync<TResult>(Func<Task<Response<TResult>>> action)
        {
            using IDbContextTransaction transaction = await context.Database.BeginTransactionAsync(isolationLevel);
            try
            {
                Response<TResult> result = await action();
                // The save runs only on success, so pending changes from a failed response are not
                // written before the rollback.
                if (result.IsSuccess)
                {
                    await context.SaveChangesAsync();
                    await transaction.CommitAsync();
                }
                else
                {
                    // A failed Response is returned rather than thrown, so the catch block and its
                    // error log are skipped on this path.
                    await transaction.RollbackAsync();
                }
                return result;
            }
            catch (Exception exception)
            {
                logger.LogError(exception, $"Exception during executing of action {exception.Message}");
                await transaction.RollbackAsync();
                throw;
            }
        }
        #endregion

        #region Initialization
        /// <summary>
        /// Brings the role, permission set, resource group and user group into the expected linked
        /// state in one transaction. Each record is first looked up by its fixed name, so running
        /// this on every start creates only what is missing and links only what is unlinked.
        /// </summary>
        public async Task CreateAdministratorGroupAndRoleAsync()
        {
            // Any failure is logged and swallowed here, so the caller cannot tell that setup
            // failed; the wrapper has already rolled back all seven steps together.
            try
            {
                await ExecuteInTransactionAsync(async () =>
                {
                    logger.LogInformation("Initializing default Administrator group, role and consolidated permission set");

                    // 1. Ensure Default Administrator Role exists
                    var adminRole = await this.RoleService.GetByNameAsync(ManagementConstants.AdministratorRole);
                    // Lookup is by name, so a role renamed from "Administrator" is not
                    // found and a second role with that name is created.
                    if (adminRole == null)
                    {
                        // The entity returned by AddAsync is used directly in the linking steps
                        // below.
                        adminRole = await this.RoleService.AddAsync(new RoleCreateEx(ManagementConstants.AdministratorRole, "Default Administrator Role", true));
                        logger.LogInformation("Default Administrator Role created");
                    }

                    // 2. Ensure Default Administrator Permissions set exists
                    var adminPermissionSet = await this.PermissionSetService.GetByNameAsync(ManagementConstants.AdminPermissionSetName);
                    if (adminPermissionSet == null)
                    {
                        adminPermissionSet = await this.PermissionSetService.AddAsync(new PermissionSetCreateEx(ManagementConstants.AdminPermissionSetName, "Default Permission Set", true));
                        logger.LogInformation("Consolidated Administrator Permission Set created");
                    }

                    // 3. Ensure the consolidated permission set is linked to the Default Administrator Role
                    if (!adminRole.PermissionSets.Any(ps => ps.Id == adminPermissionSet.Id))
                    {
                        // Only the in-memory navigation collection is changed here; it is written
                        // by the SaveChangesAsync that ExecuteInTransactionAsync runs after this
                        // action.
                        adminRole.PermissionSets.Add(adminPermissionSet);
                        // LastModified is updated only when a link is actually added, so a run
                        // that changes nothing leaves the timestamps as they are.
                        adminRole.LastModified = DateTimeOffset.Now;
                        logger.LogInformation("Linked Administrator Permission Set to Administrator Role");
                    }

                    // 4. Iterate through all registered permission providers and ensure all permissions are registered
                    var newPermissionsCount = 0;
                    var totalPermissionsCount = 0;

                    // Collect all permission IDs from registered providers
                    var allProviderPermissions = permissionProviders.SelectMany(p => p.GetAllPermissions()).ToList();
                    // Only Ids are used to find which provider permissions already exist, so a
                    // stored permission with a matching Id counts as registered even if its other
                    // fields differ.
                    var allProviderPermissionIds = allProviderPermissions.Select(p => p.Id).ToList();

                    // Get existing permissions from database that match provider permissions
                    var existingPermissionsInDb = await this.PermissionService.Query(null, false)
                        .Where(p => allProviderPermissionIds.Contains(p.Id))
                        .ToListAsync();

                    // A hash set keeps the membership test below constant time per permission.
                    var existingPermissionIds = existingPermissionsInDb.Select(p => p.Id).ToHashSet();

                    // Create only permissions that don't exist yet
                    var permissionsToCreate = allProviderPermissions.Where(p => !existingPermissionIds.Contains(p.Id)).ToList();

                    // Each new permission is mapped and added one at a time, and the stored entity
                    // is appended to existingPermissionsInDb, so that list then holds every
                    // provider permission for the next loop.
                    foreach (var permission in permissionsToCreate)
                    {
                        var permissionCreate = this.mapper.ToPermissionCreate(permission);
                        var permissionEntity = await this.PermissionService.AddAsync(permissionCreate);
                        // Without this append, permissions created in this run would be left out
                        // of the administrator set until the next run.
                        existingPermissionsInDb.Add(permissionEntity);
                        logger.LogInformation($"Registered new permission: {permissionEntity.Name} (ID: {permissionEntity.Id})");
                        newPermissionsCount++;
                    }

                    // This counts every provider permission, whether it already existed or was
                    // created now. For example, with 10 from providers of which 3 are new, the
                    // summary reads 3 new and 10 total.
                    totalPermissionsCount = allProviderPermissions.Count;

                    // The set's current members are captured once; the loop below adds only Ids
                    // missing from this snapshot.
                    var consolidatedPermissionIds = adminPermissionSet.Permissions.Select(p => p.Id).ToHashSet();
                    foreach (var permissionEntity in existingPermissionsInDb)
                    {
                        if (!consolidatedPermissionIds.Contains(permissionEntity.Id))
                        {
                            adminPermissionSet.Permissions.Add(permissionEntity);
                            adminPermissionSet.LastModified = DateTimeOffset.Now;
                            logger.LogInformation($"Added permission '{permissionEntity.Name}' to consolidated Administrator Permission Set");
                        }
                    }

                    // The total in this message is the provider count from above, not a count of
                    // the set's members.
                    logger.LogInformation($"Permission registration summary: {newPermissionsCount} new permissions added, {totalPermissionsCount} total permissions in consolidated set");

                    // 5. Add custom permissions created via API to the Administrator Permission Set
                    logger.LogInformation("Checking for custom permissions not registered by providers...");

                    // Get the IDs of all permissions stored in the database
                    var customPermissionIds = await this.PermissionService.Query(null, true)
                        .Select(p => p.Id)
                        .ToListAsync();

                    // Anything in the database whose Id no provider returned is treated as custom.
                    // For example, providers returning {A, B} with the database holding {A, B, C}
                    // leaves only C for this step.
                    var providerPermissionIds = allProviderPermissionIds.ToHashSet();
                    var nonStandardPermissionIds = customPermissionIds.Where(id => !providerPermissionIds.Contains(id)).ToList();

                    // When there are no custom Ids, the second query and the loop are skipped
                    // entirely.
                    if (nonStandardPermissionIds.Any())
                    {
                        var customPermissions = await this.PermissionService.Query(null, false)
                            .Where(p => nonStandardPermissionIds.Contains(p.Id))
                            .ToListAsync();

                        int addedCustomPermissionsCount = 0;
                        foreach (var customPermission in customPermissions)
                        {
                            // This tests the live collection instead of the earlier snapshot, so
                            // permissions added in step 4 are not added twice.
                            if (!adminPermissionSet.Permissions.Any(p => p.Id == customPermission.Id))
                            {
                                adminPermissionSet.Permissions.Add(customPermission);
                                adminPermissionSet.LastModified = DateTimeOffset.Now;
                                logger.LogInformation($"Added custom permission '{customPermission.Name}' (ID: {customPermission.Id}) to Default Administrator permissions set");
                                addedCustomPermissionsCount++;
                            }
                        }
                        if (addedCustomPermissionsCount > 0)
                        {
                            logger.LogInformation($"Added {addedCustomPermissionsCount} custom permissions to Administrator Permission Set");
                        }
                    }

                    // 6. Create Default Administrator Resource Group with HasAllResources enabled
                    var adminResourceGroup = await this.ResourceGroupService.GetByNameAsync(ManagementConstants.AdminResourceGroupName);
                    // A group created here gets HasAllResources true; an existing one is corrected
                    // below rather than replaced, so its Id and existing links are kept.
                    if (adminResourceGroup == null)
                    {
                        adminResourceGroup = await this.ResourceGroupService.AddAsync(new ResourceGroupCreate
                        {
                            Name = ManagementConstants.AdminResourceGroupName,
                            Description = "Default Administrator Resource Group granting access to all resources",
                            HasAllResources = true
                        });
                        // The flag is set on the returned entity after creation, so it is stored
                        // only through the later SaveChangesAsync in the wrapper.
                        adminResourceGroup.IsSystemGenerated = true;
                        logger.LogInformation("Default Administrator Resource Group created with HasAllResources enabled");
                    }
                    else if (!adminResourceGroup.HasAllResources)
                    {
                        // Update existing resource group to ensure HasAllResources is true
                        adminResourceGroup.HasAllResources = true;
                        // A group someone set to HasAllResources false is switched back to true on
                        // every run of this method.
                        adminResourceGroup.LastModified = DateTimeOffset.Now;
                        logger.LogInformation("Updated Default Administrator Resource Group to enable HasAllResources");
                    }

                    // Ensure the resource group is linked to the Default Administrator Role
                    if (!adminRole.ResourceGroups.Any(rg => rg.Id == adminResourceGroup.Id))
                    {
                        // The link uses the group's Id, so a renamed group that is still linked
                        // will not be found by the name lookup above.
                        adminRole.ResourceGroups.Add(adminResourceGroup);
                        adminRole.LastModified = DateTimeOffset.Now;
                        logger.LogInformation("Linked Default Administrator Resource Group to Administrator Role");
                    }

                    // 7. Create Default Administrator Group and link to role
                    var adminGroup = await this.GroupService.GetByNameAsync(ManagementConstants.AdminGroupName);
                    // The group name "Administrators" is also what HasAdministratorAccountAsync
                    // and CreateAdministratorAccountAsync search for.
                    if (adminGroup == null)
                    {
                        adminGroup = await this.GroupService.AddAsync(new UserGroupCreateEx(ManagementConstants.AdminGroupName, "Default Administrator user group", true));
                        logger.LogInformation("Default Administrator user group created");
                    }

                    // Linking the role to the group is what gives the group's members the
                    // permission set and resource group linked to that role above.
                    if (!adminGroup.Roles.Any(r => r.Id == adminRole.Id))
                    {
                        adminGroup.Roles.Add(adminRole);
                        adminGroup.LastModified = DateTimeOffset.Now;
                        logger.LogInformation("Assigned Administrator Role to Administrator user group");
                    }

                    logger.LogInformation("Administrator group, role, and resource group initialization completed successfully");
                });
            }
            catch (Exception exception)
            {
                // Not rethrown, unlike the Ensure methods below.
                this.logger.LogError(exception, "Exception during CreateAdministratorGroupAndRole");
            }
        }

        /// <summary>
        /// Writes each password default only if its key is absent, so values an operator changed
        /// later are never overwritten. All values are stored as strings, and a failure anywhere
        /// rolls back every key and is logged but not rethrown.
        /// </summary>
        public async Task CreateDefaultPasswordRequirementsAsync()
        {
            try
            {
                await this.ExecuteInTransactionAsync(async () =>
                {
                    // A minimum length of "14" applies only on first creation; otherwise the
                    // stored value stays.
                    await AddSystemSettingAsync(ManagementConstants.MinPasswordLengthKey, ManagementConstants.MinPasswordLengthValue);
                    await AddSystemSettingAsync(ManagementConstants.RequiresNumbersKey, ManagementConstants.RequiresNumbersValue);
                    await AddSystemSettingAsync(ManagementConstants.RequiresUpperCaseLetterKey, ManagementConstants.RequiresUpperCaseLetterValue);
                    await AddSystemSettingAsync(ManagementConstants.RequiresLowerCaseLetterKey, ManagementConstants.RequiresLowerCaseLetterValue);
                    await AddSystemSettingAsync(ManagementConstants.RequiresSymbolesKey, ManagementConstants.RequiresSymbolesValue);
                });
            }
            catch (Exception exception)
            {
                this.logger.LogError(exception, "Exception during CreateDefaultPasswordRequirements");
            }
        }
        /// <summary>
        /// Creates the setting with the given value only when GetByIdAsync finds no setting for the
        /// key; an existing setting is left untouched whatever its value.
        /// </summary>
        private async Task AddSystemSettingAsync(string key, string defaultValue)
        {
            this.logger.LogInformation($"Check if {key} exists");
            var systemSetting = await this.SystemSettingService.GetByIdAsync(key);
            if (systemSetting == null)
            {
                await this.SystemSettingService.AddAsync(new SystemSettingCreate
                {
                    Id = key,
                    Value = defaultValue
                });
                this.logger.LogInformation($"{key} is created");
            }
        }
        /// <summary>
        /// Same check-then-add as the string overload, but the default is computed lazily, so the
        /// factory runs only when the key is missing.
        /// </summary>
        private async Task AddSystemSettingAsync(string key, Func<string> getDefaultValue)
        {
            this.logger.LogInformation($"Check if {key} exists");
            var systemSetting = await this.SystemSettingService.GetByIdAsync(key);
            if (systemSetting == null)
            {
                // The factory is called inside the transaction, so an exception from it rolls back
                // the whole call.
                var defaultValue = getDefaultValue();
                await this.SystemSettingService.AddAsync(new SystemSettingCreate
                {
                    Id = key,
                    Value = defaultValue
                });
                this.logger.LogInformation($"{key} is created");
            }
        }
        public async Task CreateDefaultTokenLeaseTimesAsync()
        {
            try
            {
                await this.ExecuteInTransactionAsync(async () =>
                {
                    // Each lease value is the options value converted with ToString and is written
                    // only if the key is missing, so later changes to TokenOptions do not update
                    // stored settings.
                    await AddSystemSettingAsync(ManagementConstants.UserTokenLeaseKey, tokenOptions.Value.UserTokenLeaseTime.ToString());
                    await AddSystemSettingAsync(ManagementConstants.UserRefreshTokenLeaseKey, tokenOptions.Value.UserRefreshTokenLeaseTime.ToString());
                    await AddSystemSettingAsync(ManagementConstants.UserRegisterTokenLeaseKey, tokenOptions.Value.UserRegisterTokenLeaseTime.ToString());
                    await AddSystemSettingAsync(ManagementConstants.ServiceTokenLeaseKey, tokenOptions.Value.ServiceTokenLeaseTime.ToString());    
                    await AddSystemSettingAsync(ManagementConstants.ServiceRefreshTokenLeaseKey, tokenOptions.Value.ServiceRefreshTokenLeaseTime.ToString());
                });
            }
            catch (Exception exception)
            {
                this.logger.LogError(exception, "Exception during CreateDefaultTokenLeaseTimes");
            }
        }
        public async Task CreateDefaultMibeNexAddressAsync()
        {
            try
            {
                await this.ExecuteInTransactionAsync(async () =>
                {
                    // A factory is passed so that the hostname lookup runs only when the address
                    // setting does not exist yet.
                    await AddSystemSettingAsync(ManagementConstants.MibeNexExternalAddressKey, () =>
                    {
                        string hostname = string.Empty;
                        // A Dns failure is logged as a warning and treated as an empty name, so
                        // the fallbacks below still produce a value.
                        try
                        {
                            hostname = Dns.GetHostName();
                        }
                        catch (Exception exception)
                        {
                            logger.LogWarning(exception, $"Dns.GetHostName failed. {exception.Message}");
                        }

                        // An empty result from Dns.GetHostName falls back to the machine name.
                        if (string.IsNullOrEmpty(hostname))
                        {
                            hostname = Environment.MachineName;
                        }

                        if (string.IsNullOrEmpty(hostname))
                        {
                            // Last fallback when both lookups give empty, so the stored address is
                            // never empty.
                            hostname = "127.0.0.1";
                        }

                        return hostname;
                    });
                });
            }
            catch (Exception exception)
            {
                this.logger.LogError(exception, "Exception during CreateDefaultMibeNexAddress");
            }
        }

        /// <summary>
        /// Adds one permission to the administrator set, creating the set first if it is missing.
        /// Unlike CreateAdministratorGroupAndRoleAsync, no role link is made here. Exceptions are
        /// logged and rethrown after the wrapper has rolled back.
        /// </summary>
        public async Task EnsurePermissionInDefaultAdminSetAsync(Guid permissionId)
        {
            try
            {
                await ExecuteInTransactionAsync(async () =>
                {
                    // Ensure the Default Administrator Permissions set exists
                    var adminPermissionSet = await this.PermissionSetService.GetByNameAsync(ManagementConstants.AdminPermissionSetName);
                    // The name must match the one used by CreateAdministratorGroupAndRoleAsync, or
                    // a second set would be created.
                    if (adminPermissionSet == null)
                    {
                        this.logger.LogWarning("Default Administrator Permissions set 'Default Administrator Permissions' not found. Creating it now.");
                        adminPermissionSet = await this.PermissionSetService.AddAsync(new PermissionSetCreateEx(
                            ManagementConstants.AdminPermissionSetName,
                            "Consolidated permission set containing all registered permissions",
                            true));
                        this.logger.LogInformation("Created Default Administrator Permissions set");
                    }

                    // Get the permission
                    var permission = await this.PermissionService.GetByIdAsync(permissionId);
                    // A missing permission is reported only in the log; the caller gets no
                    // exception.
                    if (permission == null)
                    {
                        this.logger.LogError($"Permission with ID {permissionId} not found in database. Cannot add to Default Administrator Permissions set.");
                        // Returning from the action still leads the wrapper to save and commit, so
                        // a set created above is kept even though no permission is added.
                        return;
                    }

                    // Add permission to the set if not already there
                    if (!adminPermissionSet.Permissions.Any(p => p.Id == permissionId))
                    {
                        adminPermissionSet.Permissions.Add(permission);
                        adminPermissionSet.LastModified = DateTimeOffset.Now;
                        this.logger.LogInformation($"Added permission '{permission.Name}' (ID: {permissionId}) to Default Administrator Permissions set");
                    }
                    else
                    {
                        this.logger.LogDebug($"Permission '{permission.Name}' (ID: {permissionId}) is already in Default Administrator Permissions set");
                    }
                });
            }
            catch (Exception exception)
            {
                this.logger.LogError(exception, $"Exception during EnsurePermissionInDefaultAdminSet for permission {permissionId}");
                // Rethrown so that a caller registering a permission sees the failure, unlike the
                // swallowed errors in the initialization methods.
                throw;
            }
        }

        /// <summary>
        /// Records a resource in the administrator resource group, creating the group first if it
        /// is missing. If the group has HasAllResources set, nothing is recorded. Exceptions are
        /// logged, rolled back and rethrown.
        /// </summary>
        public async Task EnsureResourceInDefaultAdminGroupAsync(Guid resourceId, string resourceName)
        {
            try
            {
                await ExecuteInTransactionAsync(async () =>
                {
                    // Ensure the Default Administrator Resources group exists
                    var adminResourceGroup = await this.ResourceGroupService.GetByNameAsync(ManagementConstants.AdminResourceGroupName);
                    // A group created here is also linked to the Administrator role, but only if
                    // that role already exists; otherwise it is left unlinked.
                    if (adminResourceGroup == null)
                    {
                        this.logger.LogWarning("Default Administrator Resources group 'Default Administrator Resources' not found. Creating it now.");
                        adminResourceGroup = await this.ResourceGroupService.AddAsync(new ResourceGroupCreate
                        {
                            Name = ManagementConstants.AdminResourceGroupName,
                            Description = "Default Administrator Resource Group granting access to all resources",
                            HasAllResources = true
                        });
                        adminResourceGroup.IsSystemGenerated = true;
                        this.logger.LogInformation("Created Default Administrator Resources group with HasAllResources enabled");

                        // Ensure the resource group is linked to the Administrator Role
                        var adminRole = await this.RoleService.GetByNameAsync(ManagementConstants.AdministratorRole);
                        // The null check makes this method work before the role exists, without
                        // failing the transaction.
                        if (adminRole != null && !adminRole.ResourceGroups.Any(rg => rg.Id == adminResourceGroup.Id))
                        {
                            adminRole.ResourceGroups.Add(adminResourceGroup);
                            adminRole.LastModified = DateTimeOffset.Now;
                            this.logger.LogInformation("Linked Default Administrator Resources group to Administrator Role");
                        }
                    }

                    // If HasAllResources is enabled, skip explicit resource assignment (access is universal)
                    if (adminResourceGroup.HasAllResources)
                    {
                        // A group created just above always has HasAllResources true, so it always
                        // takes this return; explicit entries are added only to an existing group
                        // whose flag is false.
                        this.logger.LogDebug($"Default Administrator Resources group has HasAllResources enabled. Skipping individual resource tracking for '{resourceName}' (ID: {resourceId})");
                        return;
                    }

                    // Add resource to the group if not already there
                    if (!adminResourceGroup.Resources.Any(r => r.ResourceId == resourceId))
                    {
                        // Duplicates are found by ResourceId rather than by this new Id, so
                        // calling again for the same resource adds no second entry.
                        var assignedResource = new AssignedResourceEntity
                        {
                            Id = Guid.NewGuid(),
                            ResourceId = resourceId,
                            Name = resourceName,
                            ResourceGroup = adminResourceGroup
                        };
                        adminResourceGroup.Resources.Add(assignedResource);
                        adminResourceGroup.LastModified = DateTimeOffset.Now;
                        this.logger.LogInformation($"Added resource '{resourceName}' (ID: {resourceId}) to Default Administrator Resources group");
                    }
                    else
                    {
                        this.logger.LogDebug($"Resource '{resourceName}' (ID: {resourceId}) is already in Default Administrator Resources group");
                    }
                });
            }
            catch (Exception exception)
            {
                this.logger.LogError(exception, $"Exception during EnsureResourceInDefaultAdminGroup for resource {resourceId}");
                throw;
            }
        }
        #endregion

        #region Administrator User Management
        /// <summary>
        /// IsSuccess here means an administrator exists: a user in a group named "Administrators".
        /// When none is found, the failure response carries the current password requirements from
        /// UserService.
        /// </summary>
        public async Task<Response<PasswordRequirements>> HasAdministratorAccountAsync()
        {
            // Only the group name is checked, so a user who is in a renamed administrator group
            // does not count.
            var admin = await this.UserService.Query(r =>
                   r.Include(t => t.Groups), true)
                   .FirstOrDefaultAsync(t => t.Groups.Any(p => p.Name == ManagementConstants.AdminGroupName));
            logger.LogDebug($"Administrator account exists {admin != null}");

            // The success response carries no data; password requirements are fetched only on the
            // not-found path.
            return admin != null ? new Response<PasswordRequirements> { IsSuccess = true } : new Response<PasswordRequirements>
            {
                IsSuccess = false,
                Data = await this.UserService.GetPasswordRequirementsAsync()
            };
        }
        /// <summary>
        /// Creates the first administrator in one transaction. It refuses if one already exists,
        /// returns a failed Response if the password is rejected, and throws if the Administrators
        /// group is missing. Since the lambda returns a Response, the Response overload of
        /// ExecuteInTransactionAsync is used, so a rejected password rolls back the newly added
        /// user.
        /// </summary>
        public async Task<Response<PasswordRequirements>> CreateAdministratorAccountAsync(AdminUserCreate adminUserCreate)
        {
            var result = await this.ExecuteInTransactionAsync(async () =>
            {
                // check whether the administrator user has been already created
                var hasAdmin = await HasAdministratorAccountAsync();
                // The check runs inside the same transaction as the insert, so the existence test
                // and the creation are committed together.
                if (hasAdmin.IsSuccess)
                {
                    // Thrown from inside the action, so the wrapper logs it, rolls back and
                    // rethrows it to the caller.
                    throw new ValidationException("Administrator account already created");
                }

                // Create administrator user
                var user = await this.UserService.AddAsync(this.mapper.ToUserCreateFromAdmin(adminUserCreate));

                // Check password
                var setPasswordResult = await this.UserService.SetUserPasswordAsync(user, adminUserCreate.Password);
                // The user added just above is discarded by the rollback on this path, because the
                // returned Response has IsSuccess false.
                if (!setPasswordResult.IsSuccess)
                {
                    logger.LogInformation("Password Requirements not met");
                    return setPasswordResult;
                }
                // The status is set only after the password is accepted, and it is written by the
                // wrapper's save.
                user.Status = UserStatus.Registered;

                // This group must already exist, for example from
                // CreateAdministratorGroupAndRoleAsync; this method never creates it.
                var adminGroup = await this.GroupService.GetByNameAsync(ManagementConstants.AdminGroupName);
                if (adminGroup == null)
                {
                    this.logger.LogError($"Default Administrator user group is absent");
                    throw new ValidationException("Administrator user group is absent");
                }
                // Joining this group is what makes HasAdministratorAccountAsync report an
                // administrator from now on, so a second call would be refused.
                user.Groups.Add(adminGroup);
                adminGroup.LastModified = DateTimeOffset.Now;
                this.logger.LogInformation($"Administrator account is created");
                return new Response<PasswordRequirements> { IsSuccess = true };

            });
            // Holds either the success response or the password failure response; other failures
            // arrive as exceptions.
            return result;
        }
        #endregion
    }
}
