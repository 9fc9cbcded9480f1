/*
 * Single entry point bundling the user, group, role, permission, permission set, resource group
 * and system setting services. It also holds setup calls for the administrator account, the admin
 * group and role, default password rules, token lease times and the external address. The
 * ExecuteInTransactionAsync overloads wrap a synchronous action, an async action or an async
 * function with a result.
 */
using MibeNex.Identity.Core.Models;
using MibeNex.Identity.Models;

namespace MibeNex.Identity.Interfaces;

public interface IManagementService
{
    IGroupService GroupService { get; }
    IUserService UserService { get; }
    IPermissionSetService PermissionSetService { get; }
    IRoleService RoleService { get; }
    AllaDor.Identity.Interfaces.IResourceGroupService ResourceGroupService { get; }
    IPermissionService PermissionService { get; }
    ISystemSettingService SystemSettingService { get; }
    Task<Response<PasswordRequirements>> HasAdministratorAccountAsync();
    Task<Response<PasswordRequirements>> CreateAdministratorAccountAsync(AdminUserCreate adminUserCreate);
    Task ExecuteInTransactionAsync(Action action);
    Task ExecuteInTransactionAsync(Func<Task> action);
    Task<TResult> ExecuteInTransactionAsync<TResult>(Func<Task<TResult>> action);
    Task<Response<TResult>> ExecuteInTransactionAsync<TResult>(Func<Task<Response<TResult>>> action);
    Task CreateAdministratorGroupAndRoleAsync();
    Task CreateDefaultPasswordRequirementsAsync();
    Task CreateDefaultTokenLeaseTimesAsync();
    Task CreateDefaultMibeNexAddressAsync();
}
