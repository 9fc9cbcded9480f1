/*
 * Results and requests of sign-in and password handling: a success flag with data, the password
 * policy, the outcome of a password check, what a checked token says about its caller, the user
 * info of a token, and the provider chosen on the sign-in page.
 */
namespace MibeNex.Identity.Core.Models;

public class Response<T>
{
    public bool IsSuccess { get; set; }
    public T? Data { get; set; }
}

public class PasswordRequirements
{
    public bool RequiresNumbers { get; set; }
    public bool RequiresSymbols { get; set; }
    public bool RequiresLowerCaseLetter { get; set; }
    public bool RequiresUpperCaseLetter { get; set; }
    public int MinPasswordLength { get; set; }
}

public record PasswordVerifyResult(bool Verified, bool NeedsRehash);

/// <summary>
/// A valid token is a service token (all rights) or a user token with the ids of its roles.
/// </summary>
public class TokenInfo
{
    public bool isValid { get; private init; }
    public bool isService { get; private init; }
    public List<Guid> Roles { get; private init; } = [];

    public static TokenInfo ServiceTokenInfo() => new() { isValid = true, isService = true };

    public static TokenInfo AccessTokenInfo(IEnumerable<Guid> roles) => new() { isValid = true, Roles = roles.ToList() };

    public static TokenInfo InvalidTokenInfo() => new();
}

public class AuthUserInfo
{
    public string User { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
}

public class SingnInFormData
{
    public string? Provider { get; set; }
}
