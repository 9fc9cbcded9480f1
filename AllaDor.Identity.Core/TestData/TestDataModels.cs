/*
 * Generated test items for prefilling the identity database. Every test user has the password
 * Prefill-Password-1; Password holds its stored hash.
 */
namespace TestData.Identity.Models;

public class TestUser
{
    public const string PlainPassword = "Prefill-Password-1";

    public string Email { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string Password { get; set; } = "AQAAAAIAAYagAAAAEPnAeEDwY1VCiFqeVDh+WuEPDgqQWVDu2ypbSnno6Tyiek93lFSOzd5OMxOW6CBjRA==";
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
    public string Path { get; set; } = string.Empty;
}
