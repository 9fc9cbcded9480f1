/*
 * Generated test items for prefilling the identity database. Every test user has the password
 * Prefill-Password-1, which the prefill stores hashed.
 */
namespace TestData.Identity.Models;

public class TestUser
{
    public string Email { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    /// <summary>
    /// TestUsersDataService never sets Password, so each user it generates keeps this default; only
    /// a caller that assigns the property gets another value.
    /// </summary>
    public string Password { get; set; } = "Prefill-Password-1";
}

public class TestUserGroup
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}

public class TestRole
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}

public class TestPermissionSet
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}

public class TestPermission
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// TestPermissionsDataService fills Path with "Test/" and the generated name, so a Path keeps
    /// the space from the name, as in Test/Echo 000042.
    /// </summary>
    public string Path { get; set; } = string.Empty;
}
