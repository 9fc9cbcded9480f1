/*
 * Shared names and default setting keys and values used by the management setup. It holds the
 * administrator role, group, permission set and resource group names, the password policy keys
 * with their defaults, the token lease keys and the external address key.
 */
namespace MibeNex.Identity.Services;

public static class ManagementConstants
{
    public const string AdministratorRole = "Administrator";
    public const string ServiceName = "Service";
    public const string AdminGroupName = "Administrators";
    public const string AdminPermissionSetName = "Default Administrator Permissions";
    public const string AdminResourceGroupName = "Default Administrator Resources";

    /// <summary>
    /// Default values are strings that consumers must parse: a minimum length of 14, with all four
    /// character-class requirements off.
    /// </summary>
    public const string MinPasswordLengthValue = "14";
    public const string MinPasswordLengthKey = "minPasswordLength";

    public const string RequiresLowerCaseLetterValue = "false";
    public const string RequiresLowerCaseLetterKey = "reqLowerCase";

    public const string RequiresUpperCaseLetterValue = "false";
    public const string RequiresUpperCaseLetterKey = "reqUpperCase";

    public const string RequiresSymbolesValue = "false";
    public const string RequiresSymbolesKey = "reqSymboles";

    public const string RequiresNumbersValue = "false";
    public const string RequiresNumbersKey = "reqNumbers";

    /// <summary>
    /// The lease keys have no default values in this class.
    /// </summary>
    public const string UserTokenLeaseKey = "UserTokenLease";
    public const string UserRefreshTokenLeaseKey = "UserRefreshTokenLease";
    public const string UserRegisterTokenLeaseKey = "UserRegisterTokenLease";
    public const string ServiceTokenLeaseKey = "ServiceTokenLease";
    public const string ServiceRefreshTokenLeaseKey = "ServiceRefreshTokenLease";

    // External configuration
    public const string MibeNexExternalAddressKey = "AlvezoHubExternalAddress";
}
