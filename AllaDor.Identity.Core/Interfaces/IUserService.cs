/*
 * User management over the shared Guid-keyed list operations. It adds role lookup, password
 * setting and rehashing, password expiry checks and resets, and registration link resets.
 * Password-setting calls return a Response of PasswordRequirements, and
 * GetPasswordRequirementsAsync exposes the policy.
 */
using MibeNex.Identity.Core.Models;
using MibeNex.Identity.Models;

namespace MibeNex.Identity.Interfaces
{
    public interface IUserService : IListService<UserCreate, UserUpdate, UserEntity, UserCreateOrUpdate, Guid>
    {
        Task<IEnumerable<RoleEntity>> GetUserRolesAsync(Guid userId);
        Task<Response<PasswordRequirements>> SetUserPasswordAsync(SetPassword requestData);
        Task<Response<PasswordRequirements>> SetUserPasswordAsync(UserEntity user, string password);
        Task RehashPasswordAsync(UserEntity user, string password);

        Task<T> ResetRegistrationLinkAsync<T>(Guid userId, Func<UserEntity, T> convert);

        // Password policy with defaults
        Task<PasswordRequirements> GetPasswordRequirementsAsync();
        bool CheckPasswordExpired(UserEntity user);
        Task<T> ResetPassword<T>(Guid userId, Func<UserEntity, T> convert);

        
    }
}
