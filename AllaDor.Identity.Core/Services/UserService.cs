/*
 * Manages user accounts on a repository base class: it checks that emails are unique regardless of
 * case on add and update, maps models through the mapper, and loads roles through the user's
 * groups. Registration stores a signed user token in PasswordHash and sets Status to Created.
 * SetUserPasswordAsync accepts a token only while it still equals that stored value, then replaces
 * it with a real hash and marks the user Registered. CheckPasswordExpired moves Created users
 * whose token no longer validates to Expired, and the reset methods issue a fresh token.
 */
using MibeNex.Identity.Core.Exceptions;
using MibeNex.Identity.Core.Mappings;
using MibeNex.Identity.Core.Models;
using MibeNex.Identity.Interfaces;
using MibeNex.Identity.Models;
using MibeNex.Shared.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Linq.Expressions;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Nodes;
using TestData.Identity;

namespace MibeNex.Identity.Services;

public class UserService(IdentityMapper mapper, IPasswordService passwordService, ITokenService tokenService, ISystemSettingService systemSettingService
    , IOptions<TokenOptions> tokenOptions
    , IRepo<UserEntity, Guid> repo, ILogger<UserService> logger)
    : BaseListServiceKeyGuid<UserCreate, UserUpdate, UserEntity, UserCreateOrUpdate>(logger, repo), IUserService
{
    private readonly IdentityMapper _identityMapper = mapper;

    /// <summary>
    /// Only Created users are checked, because only then does PasswordHash hold a token. On an
    /// invalid token the Status change is made on the given entity and true is returned.
    /// </summary>
    public bool CheckPasswordExpired(UserEntity user)
    {
        if (user.Status == UserStatus.Created)
        {
            var tokenInfo = tokenService.GetTokenInfo(user.PasswordHash, TokenType.User, user.Id.ToString());
            if (!tokenInfo.isValid)
            {
                user.Status = UserStatus.Expired;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// After the base creates the entity, CreateTokenForUserRegistration sets the token and Created
    /// status, so the returned user holds a token rather than a hash.
    /// </summary>
    public override async Task<UserEntity> AddAsync(UserCreate create)
    {
        var user = await base.AddAsync(create);

        var passwordReq = await GetPasswordRequirementsAsync();
        return await CreateTokenForUserRegistration(user);
    }

    /// <summary>
    /// The name is matched against Email with both sides lowercased, so case is ignored; no match
    /// yields null.
    /// </summary>
    public async override Task<UserEntity> GetByNameAsync(string name, Func<IQueryable<UserEntity>, IIncludableQueryable<UserEntity, object>>? includes)
    {
        name = name.ToLower();
        return await Query(includes).Where(t => t.Email.ToLower() == name).FirstOrDefaultAsync();
    }

    /// <summary>
    /// The user is looked up first, so an unknown id throws NotFoundException instead of giving an
    /// empty result.
    /// </summary>
    public async Task<IEnumerable<RoleEntity>> GetUserRolesAsync(Guid userId)
    {
        var user = await GetByIdAsync(userId);

        if (user == null)
        {
            throw new NotFoundException(EntityName, userId);
        }

        // Roles come only through group membership; Distinct turns a role reached through two
        // groups into one entry.
        return Query(GetIncludeAllFunc(), true).Where(t => t.Id == userId).SelectMany(t => t.Groups).SelectMany(t => t.Roles).Distinct();
    }

    protected override Func<IQueryable<UserEntity>, IIncludableQueryable<UserEntity, object>> GetIncludeAllFunc()
    {
        return (i) =>
        {
            return i.Include(t => t.Groups).ThenInclude(t => t.Roles);
        };
    }

    /// <summary>
    /// The user being updated is excluded by Id, so keeping one's own email, even in different
    /// letter case, passes.
    /// </summary>
    protected override async ValueTask ValidateUpdateAsync(UserEntity entity, UserUpdate update)
    {
        await base.ValidateUpdateAsync(entity, update);

        if (string.IsNullOrEmpty(update.Email))
        {
            throw new ValidationException("Email should not be empty");
        }

        var email = update.Email.ToLower();

        if (await Query(null, true).AnyAsync(t => t.Id != entity.Id && t.Email.ToLower() == email))
        {
            throw new ValidationException($"Another user with email {email} already exists");
        }
    }

    /// <summary>
    /// Any existing user counts here because the new user has no row yet; an email differing only
    /// in case is rejected.
    /// </summary>
    protected override async ValueTask ValidateAddAsync(UserCreate create)
    {
        await base.ValidateAddAsync(create);

        if (string.IsNullOrEmpty(create.Email))
        {
            throw new ValidationException("Email should not be empty");
        }

        var email = create.Email.ToLower();

        if (await Query(null, true).AnyAsync(t => t.Email.ToLower() == email))
        {
            throw new ValidationException($"Another user with email {email} already exists");
        }
    }

    /// <summary>
    /// These are the setting keys fetched by GetPasswordRequirementsAsync; a key read there but
    /// missing here would always fall back to its default.
    /// </summary>
    readonly HashSet<string> passwordSettings = new()
    {
       ManagementConstants.RequiresNumbersKey,
       ManagementConstants.RequiresSymbolesKey,
       ManagementConstants.RequiresLowerCaseLetterKey,
       ManagementConstants.RequiresUpperCaseLetterKey,
       ManagementConstants.MinPasswordLengthKey,
    };

    /// <summary>
    /// A missing key or null value gives false for each flag and 14 for the length. bool.Parse
    /// accepts true or false in any case and throws on other text, as int.Parse does for
    /// non-numbers. Example: only reqNumbers = "True" and minPasswordLength = "10" stored gives
    /// RequiresNumbers true, the other flags false, MinPasswordLength 10.
    /// </summary>
    public async Task<PasswordRequirements> GetPasswordRequirementsAsync()
    {
        var passwordData = await systemSettingService.Query(null, true).Where(i => passwordSettings.Contains(i.Id)).ToDictionaryAsync(i => i.Id, i => i.Value);
        return new PasswordRequirements
        {
            RequiresNumbers = bool.Parse(passwordData.GetValueOrDefault(ManagementConstants.RequiresNumbersKey) ?? ManagementConstants.RequiresNumbersValue),
            RequiresSymbols = bool.Parse(passwordData.GetValueOrDefault(ManagementConstants.RequiresSymbolesKey) ?? ManagementConstants.RequiresSymbolesValue),
            RequiresLowerCaseLetter = bool.Parse(passwordData.GetValueOrDefault(ManagementConstants.RequiresLowerCaseLetterKey) ?? ManagementConstants.RequiresLowerCaseLetterValue),
            RequiresUpperCaseLetter = bool.Parse(passwordData.GetValueOrDefault(ManagementConstants.RequiresUpperCaseLetterKey) ?? ManagementConstants.RequiresUpperCaseLetterValue),
            MinPasswordLength = int.Parse(passwordData.GetValueOrDefault(ManagementConstants.MinPasswordLengthKey) ?? ManagementConstants.MinPasswordLengthValue),
        };
    }

    /// <summary>
    /// The token must validate for this Id, be a JWT, carry a Guid NameIdentifier of an existing
    /// user and still equal that user's PasswordHash. The last check makes it single-use, since
    /// setting a password or issuing a new token overwrites the stored value.
    /// </summary>
    public async Task<Response<PasswordRequirements>> SetUserPasswordAsync(SetPassword requestData)
    {
        var principal = tokenService.ValidateToken(requestData.Token, TokenType.User, out Microsoft.IdentityModel.Tokens.SecurityToken rawValidatedToken, requestData.Id.ToString());

        if (rawValidatedToken is not System.IdentityModel.Tokens.Jwt.JwtSecurityToken validatedToken)
        {
            throw new ValidationException("Invalid RefreshToken. Not a JwtSecurityToken");
        }

        var nameId = principal.FindFirst(ClaimTypes.NameIdentifier);

        if (nameId == null)
        {
            throw new ValidationException("Invalid RefreshToken. No NameIdentifier claim");
        }

        if (!Guid.TryParse(nameId.Value, out var userId))
        {
            throw new ValidationException("Invalid RefreshToken. NameIdentifier claim has wrong format");
        }

        var user = await GetByIdAsync(userId);

        if (user == null)
        {
            throw new NotFoundException("User", userId);
        }
        if (user.PasswordHash != requestData.Token)
        {
            throw new ValidationException("Invalid Token. User has already set Password");
        }

        // On a rule failure the response with the requirements is returned and Status is left
        // unchanged.
        var response = await SetUserPasswordAsync(user, requestData.Password);

        if (!response.IsSuccess)
        {
            return response;
        }

        user.Status = UserStatus.Registered;

        return new Response<PasswordRequirements>() { IsSuccess = true };
    }

    /// <summary>
    /// The password is hashed only after it meets the configured rules; a failure returns IsSuccess
    /// false with the requirements in Data.
    /// </summary>
    public async Task<Response<PasswordRequirements>> SetUserPasswordAsync(UserEntity user, string password)
    {
        var passwordReq = await GetPasswordRequirementsAsync();

        if (!passwordService.PasswordFulfillsCriteria(password, passwordReq))
        {
            return new Response<PasswordRequirements>() { IsSuccess = false, Data = passwordReq };
        }
        user.PasswordHash = passwordService.HashPassword(password);
        return new Response<PasswordRequirements>() { IsSuccess = true };
    }

    /// <summary>
    /// Sets a new hash without applying the configured password rules; only a null user or an empty
    /// password is rejected.
    /// </summary>
    public Task RehashPasswordAsync(UserEntity user, string password)
    {
        if (user == null) { throw new ArgumentNullException(nameof(user)); }
        if (string.IsNullOrEmpty(password)) throw new ArgumentException("Password should not be empty", nameof(password));
        user.PasswordHash = passwordService.HashPassword(password);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Throws NotFoundException where GetByIdAsync would return null.
    /// </summary>
    private async Task<UserEntity> GetUserById(Guid userId)
    {
        var user = await GetByIdAsync(userId);
        if (user == null)
        {
            throw new NotFoundException("User", userId);
        }

        return user;
    }

    private async Task<UserEntity> CreateTokenForUserRegistration(UserEntity user)
    {
        // Registered users are refused, so re-registering needs a prior Status change, as
        // ResetPassword makes.
        if (user.Status == UserStatus.Registered)
        {
            throw new ValidationException("User is already registered");
        }

        var passwordReq = await GetPasswordRequirementsAsync();

        // The lease comes from setting UserRegisterTokenLease, with the TokenOptions value passed
        // as the fallback argument.
        var tokenTimeout = await systemSettingService.GetByIdAsync(ManagementConstants.UserRegisterTokenLeaseKey, tokenOptions.Value.UserRegisterTokenLeaseTime);

        // Embeds the current password requirements as JSON under the extra entry req.
        var tokenExtras = new List<Tuple<string, string>>()
        {
            new("req",JsonSerializer.Serialize(passwordReq))
        };

        // The token goes into PasswordHash, which is what SetUserPasswordAsync later compares
        // against.
        user.PasswordHash = tokenService.GenerateToken(user.Id, user.Email, Array.Empty<Guid>(), tokenTimeout, "", "User Management", TokenType.User, tokenExtras);
        user.LastModified = DateTimeOffset.Now;

        user.Status = UserStatus.Created;

        return user;
    }

    /// <summary>
    /// Only Expired users get a new link; convert shapes the updated entity into the caller's
    /// result.
    /// </summary>
    public async Task<T> ResetRegistrationLinkAsync<T>(Guid userId, Func<UserEntity, T> convert)
    {
        var user = await GetUserById(userId);
        if (user.Status != UserStatus.Expired)
        {
            throw new ValidationException("UserStatus is not Expired");
        }

        return convert(await CreateTokenForUserRegistration(user));
    }

    /// <summary>
    /// Setting Expired first gets past the Registered check in CreateTokenForUserRegistration. The
    /// stored password hash is then replaced by a new registration token.
    /// </summary>
    public async Task<T> ResetPassword<T>(Guid userId, Func<UserEntity, T> convert)
    {
        var user = await GetUserById(userId);

        user.Status = UserStatus.Expired;

        return convert(await CreateTokenForUserRegistration(user));
    }

    protected override UserEntity MapToEntity(UserCreate create)
    {
        return _identityMapper.ToUserEntity(create);
    }

    protected override void UpdateEntity(UserUpdate source, UserEntity target)
    {
        _identityMapper.UpdateUserEntity(source, target);
    }

    protected override UserCreate MapToCreate(UserCreateOrUpdate item)
    {
        return _identityMapper.ToUserCreate(item);
    }

    protected override UserUpdate MapToUpdate(UserCreateOrUpdate item)
    {
        return _identityMapper.ToUserUpdate(item);
    }
}
