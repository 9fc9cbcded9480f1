/*
 * The user models of the identity API: what creates and updates a user, what a caller sees of one
 * (with its groups and roles as id-name pairs), the answer to a creation (with the link that sets
 * the first password), and the requests that create the first administrator and set a password.
 */
using MibeNex.Identity.Models;

namespace MibeNex.Identity.Core.Models;

public class UserCreate
{
    public string Email { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
}

public class UserUpdate : UserCreate
{
}

public class UserCreateOrUpdate : UserUpdate, IEntityWithId<Guid>
{
    public Guid Id { get; set; }
}

public class User : UserCreateOrUpdate
{
    public UserStatus Status { get; set; }
    public DateTimeOffset CreatedOn { get; set; }
    public DateTimeOffset LastModified { get; set; }
}

public class UserEx : User
{
    public List<Tuple<Guid, string>> Roles { get; set; } = [];
    public List<Tuple<Guid, string>> Groups { get; set; } = [];
}

public class UserCreated : User
{
    public string PasswordToken { get; set; } = string.Empty;
}

public class AdminUserCreate
{
    public string Email { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}

public class SetPassword
{
    public Guid Id { get; set; }
    public string Token { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}

public class ChangePasswordRequest
{
    public string CurrentPassword { get; set; } = string.Empty;
    public string NewPassword { get; set; } = string.Empty;
}
