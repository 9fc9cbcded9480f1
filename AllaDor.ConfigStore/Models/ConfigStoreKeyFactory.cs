/*
 * Builds and checks config keys of the form "[guid]rest", where the Guid belongs to the principal
 * of the current HTTP request. A name claim equal to "Service" means the id is read from the
 * service-id cookie; otherwise it comes from the nameidentifier claim. Configure must be called
 * first so the shared static accessor is set. GetPrefixedValue and IsPrefixed read the request
 * through it, while ExtractId works on the string alone.
 */
using Microsoft.AspNetCore.Http;
using Alvezo.MibeNex.Sdk.Models;

namespace MibeNex.ConfigStore.Models;

public static class ConfigStoreKeyFactory
{
  #region Fields
  /// <summary>
  /// Null until Configure runs, and shared by every caller, so the last Configure call wins.
  /// </summary>
  private static IHttpContextAccessor _httpContextAccessor = default!;

  /// <summary>
  /// Same URIs as ClaimTypes.Name and ClaimTypes.NameIdentifier in System.Security.Claims.
  /// </summary>
  private const string CLAIM_NAME = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name";
  private const string CLAIM_NAMEIDENTIFIER = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier";
  private const string CLAIM_NAME_SERVICE = "Service";
  private const string COOKIE_SERVICEID = "service-id";
  #endregion

  #region methods
  /// <summary>
  /// Configure the ConfigStore key factory with the given IHttpContextAccessor
  /// </summary>
  /// <param name="httpContextAccessor"></param>
  /// <exception cref="ArgumentNullException"></exception>
  public static void Configure(IHttpContextAccessor httpContextAccessor)
  {
    _httpContextAccessor = httpContextAccessor ?? throw new ArgumentNullException(nameof(httpContextAccessor));
  }

  /// <summary>
  /// Get user or service id from HttpContext
  /// </summary>
  /// <returns></returns>
  /// <exception cref="InvalidOperationException"></exception>
  /// <exception cref="FormatException"></exception>
  private static Guid GetId()
  {
    var httpContext = _httpContextAccessor.HttpContext ?? throw new InvalidOperationException("No HttpContext found");
    var claims = httpContext.User.Claims ?? throw new InvalidOperationException("No claims found in HttpContext");
    // Only the first name claim counts. With no name claim, claimName stays empty and the user
    // branch is taken.
    var claimName = string.Empty;

    foreach (var claim in claims)
      if (claim.Type == CLAIM_NAME)
      {
        claimName = claim.Value;
        break;
      }

    if (claimName == CLAIM_NAME_SERVICE)
    {
      var cookies = httpContext.Request.Cookies ?? throw new InvalidOperationException("Service id not found in cookie");

      // The first cookie with a matching key decides. A non-Guid value throws FormatException
      // instead of searching further.
      foreach (var cookie in cookies)
        if (cookie.Key == COOKIE_SERVICEID)
        {
          if (!Guid.TryParse(cookie.Value, out Guid serviceId))
            throw new FormatException($"Invalid service id in cookie: {cookie.Value}");

          return serviceId;
        }

      throw new InvalidOperationException("Service id not found in cookie");
    }
    else // if part of a user session
    {
      var userId = string.Empty;
      foreach (var claim in claims)
        if (claim.Type == CLAIM_NAMEIDENTIFIER)
        {
          userId = claim.Value;
          break;
        }
      // A missing nameidentifier claim and one with an empty value both end up here.
      if (userId == string.Empty)
        throw new InvalidOperationException("User id not found in claims");

      if (!Guid.TryParse(userId, out Guid guid))
        throw new FormatException($"Invalid user id in claims: {userId}");

      return guid;
    }
  }

  /// <summary>
  /// Get value with id in front
  /// </summary>
  /// <param name="value"></param>
  /// <returns></returns>
  public static string GetPrefixedValue(string value)
  {
    // Throws whatever GetId throws when there is no request or no usable caller id.
    return ConfigStoreKey.Generate(GetId(), value);
  }

  /// <summary>
  /// Exctract id from given value
  /// </summary>
  /// <param name="value"></param>
  /// <returns></returns>
  /// <exception cref="FormatException"></exception>
  public static string ExtractId(string value)
  {
    // Returns the text between the leading '[' and the first ']' without checking that it is a
    // Guid. For example, "[abc]x" gives "abc" and "[]x" gives an empty string.
    if (string.IsNullOrEmpty(value) || value[0] != '[')
      throw new FormatException($"Invalid key format (missing '['): {value}");

    var closingBracketIndex = value.IndexOf(']');
    if (closingBracketIndex == -1)
      throw new FormatException($"Invalid key format (missing ']'): {value}");

    return value.Substring(1, closingBracketIndex - 1);
  }

  /// <summary>
  /// Check if given value is prefixed with an id
  /// </summary>
  /// <param name="value"></param>
  /// <returns></returns>
  public static bool IsPrefixed(string value)
  {
    if (string.IsNullOrEmpty(value))
      return false;

    var closingBracketIndex = value.IndexOf(']');

    // An index below 1 rejects both a missing ']' (-1) and a ']' at position 0. "[]x" has index 1,
    // so it passes here but then fails the Guid parse.
    if (closingBracketIndex < 1 || value[0] != '[')
      return false;

    if (!Guid.TryParse(value.Substring(1, closingBracketIndex - 1), out Guid id))
      return false;

    // A well-formed key owned by another principal throws here instead of returning false, so
    // ConfigStoreKeyString cannot re-prefix it with the caller's id. Because GetId is called, this
    // throws outside a request as well.
    if (id != GetId())
      throw new UnauthorizedAccessException($"Key belongs to a different principal: {value}");

    return true;
  }
#endregion
}
