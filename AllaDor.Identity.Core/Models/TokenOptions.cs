/*
 * Default token lifetimes in minutes, read through IOptions. UserService passes
 * UserRegisterTokenLeaseTime as the fallback when it reads the UserRegisterTokenLease setting.
 */
namespace MibeNex.Identity.Models;

/// <summary>
/// Worked values: 1440 is one day, 60 * 24 * 30 = 43,200 is thirty days, and 60 * 24 * 365 * 20 =
/// 10,512,000 is twenty 365-day years.
/// </summary>
public class TokenOptions
{
    /// <summary>
    /// Lifetime (minutes) of a user token in case not override by setting UserTokenLease
    /// </summary>
    public int UserTokenLeaseTime { get; set; } = 30;
    /// <summary>
    /// Lifetime (minutes) of a user refresh token in case not override by setting UserRefreshTokenLease
    /// </summary>
    public int UserRefreshTokenLeaseTime { get; set; } = 1440;
    /// <summary>
    /// Lifetime (minutes) of an user registration token in case not override by setting UserRegisterTokenLease
    /// </summary>
    public int UserRegisterTokenLeaseTime { get; set; } = 60 * 24 * 30;
    /// <summary>
    /// Lifetime (minutes) of a servcie token in case not override by setting ServiceTokenLease
    /// </summary>
    public int ServiceTokenLeaseTime { get; set; } = 60 * 24 * 365 * 20;
    /// <summary>
    /// Lifetime (minutes) of a service refresh token in case not override by setting ServiceRefreshTokenLease
    /// </summary>
    public int ServiceRefreshTokenLeaseTime { get; set; } = 60 * 24 * 30;
}
