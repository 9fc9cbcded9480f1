/*
 * Issues and manages sign-in sessions over HTTP. Password login and refresh both go through the
 * token authentication service. ApplyCookieTransport then decides whether the resulting tokens
 * travel in the JSON body or in HttpOnly secure cookies. The refresh cookie written there is what
 * the refresh and sign-out actions later read back, so cookie clients must log in before either of
 * those works. Login success, login failure and logout are recorded through the optional audit
 * logger. The remaining actions delegate to the permission profile and management services, list
 * external authentication schemes, and start a challenge against a chosen one.
 */
using MibeNex.Identity.Services;
using Alvezo.Permissions;
using Asp.Versioning;
using MibeNex.Identity.Api.Exceptions;
using MibeNex.Identity.Api.Filters;
using MibeNex.Identity.Api.Services;
using MibeNex.Identity.Core.Models;
using MibeNex.Identity.Interfaces;
using Alvezo.MibeNex.Sdk.Interfaces;
using Alvezo.MibeNex.Sdk.Models;
using Alvezo.Shared.Modules.Feature.Audit.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace MibeNex.Identity.Controllers;

[ApiController]
[Route("api/v{version:apiVersion}/[controller]")]
[ApiVersion("1.0")]
public class OAuthController : ControllerBase
{
	private readonly ITokenAuthenticationService _authenticationService;
	private readonly ICallerPermissionProfileService callerSecurityProfileService;
	private readonly IManagementService managementService;
	private readonly ILogger<OAuthController> _logger;
	/// <summary>
	/// Optional: when no audit logger is registered, every audit call below is skipped through the
	/// null-conditional operator. The other dependencies are required, and the constructor throws
	/// on null for them.
	/// </summary>
	private readonly IAuditLogger? _auditLogger;
	/// <summary>
	/// Cookie name for the access token. Login, refresh and sign-out share it with the refresh
	/// cookie name, so renaming either breaks the reads or overwrites in the other actions.
	/// </summary>
	private const string _accessToken = "Authorization";
	private const string _refreshToken = "refresh";
	/// <summary>
	/// Request header a client sends to choose how tokens are returned; ShouldUseCookieTransport
	/// interprets its value.
	/// </summary>
	private const string _tokenTransportHeader = "X-MibeNex-Token-Transport";
	private const string _cookieTransportMode = "cookie";

	public OAuthController(
		ITokenAuthenticationService tokenAuthenticationService,
		ICallerPermissionProfileService callerSecurityProfileService,
		IManagementService managementService,
		ILogger<OAuthController> logger,
		IAuditLogger? auditLogger = null)
	{
		_authenticationService = tokenAuthenticationService ?? throw new ArgumentNullException(nameof(tokenAuthenticationService));
		this.callerSecurityProfileService = callerSecurityProfileService ?? throw new ArgumentNullException(nameof(callerSecurityProfileService));
		this.managementService = managementService ?? throw new ArgumentNullException(nameof(managementService));
		_logger = logger ?? throw new ArgumentNullException(nameof(logger));
		_auditLogger = auditLogger;
	}

	/// <summary>
	/// Handles token creation and identifies the user (postponed)(default IDP).
	/// </summary>
	/// <param name="request">The user credential</param>
	/// <returns></returns>
	[AllowAnonymous]
	[HttpPost("token")]
	[SwaggerOperation(Summary = "OID Login", OperationId = "OIDLogin")]
	[SwaggerResponse(200, "Successfully authenticated", typeof(TokenResponse))]
	[SwaggerResponse(400, "Authentication failed", typeof(ErrorResponse))]
	[EnableRateLimiting("IpLimiter")]
	public async Task<IActionResult> OIDLoginAsync([FromForm] TokenRequest request)
	{
		try
		{
			// Credentials are checked by the service, and a rejection surfaces as AuthException,
			// handled below. Nothing after this line runs for a failed login.
			var tokenResponse = await _authenticationService.AuthenticateAsync(request);
			// Runs before Ok so that, in cookie mode, the tokens are already blanked in the
			// response object and travel only as cookies.
			ApplyCookieTransport(tokenResponse);

			// The success audit is written only after authentication and cookie handling have both
			// completed. A missing username is recorded as unknown for the user and as empty for
			// the target.
			_auditLogger?.LogAudit(new AuditLogModel
			{
				AuditType = "Identity.User",
				AuditSubType = "Login",
				SourceSystem = "MibeNex",
				User = request.Username ?? "unknown",
				IpAddress = HttpContext.Connection.RemoteIpAddress?.ToString() ?? string.Empty,
				Message = $"User '{request.Username}' logged in successfully.",
				Target = request.Username ?? string.Empty
			});

			return Ok(tokenResponse);
		}
		catch (MibeNex.Identity.Api.Exceptions.AuthException)
		{
			// Only credential failures produce a LoginFailed audit entry, and the exception is
			// then rethrown so the failure still propagates.
			LogFailedLoginAttempt(request.Username, "Invalid credentials");
			throw;
		}
		catch (Exception ex)
		{
			// Any other exception is logged without an audit record and rethrown unchanged.
			_logger.LogError(ex, "Unexpected error during login attempt for user '{Username}'.", request.Username);
			throw;
		}
	}

	/// <summary>
	/// Builds the LoginFailed audit record with the client's remote IP, or an empty string when the
	/// connection has none. It does nothing when there is no audit logger.
	/// </summary>
	private void LogFailedLoginAttempt(string? username, string reason)
	{
		_auditLogger?.LogAudit(new AuditLogModel
		{
			AuditType = "Identity.User",
			AuditSubType = "LoginFailed",
			SourceSystem = "MibeNex",
			User = username ?? "unknown",
			IpAddress = HttpContext.Connection.RemoteIpAddress?.ToString() ?? string.Empty,
			Message = $"Failed login attempt for user '{username ?? "unknown"}'. Reason: {reason}.",
			Target = username ?? string.Empty
		});
	}


	/// <summary>
	/// Request of service secret
	/// </summary>
	/// <returns></returns>
	[AuthorizePermission(SystemandSecurityPermissions.ServiceRegistrationIDString, PermissionType.Local)]
	[HttpGet("serviceToken")]
	[SwaggerOperation(Summary = "Request a service secret(token)", OperationId = "RequestServiceSecret")]
	[SwaggerResponse(200, "Returns service secret", typeof(string))]
	[SwaggerResponse(403, "Permissions not met")]
	[EnableRateLimiting("IpLimiter")]
	public async Task<IActionResult> RequestServiceSecret([FromQuery] string audience)
	{
		// The audience comes straight from the query string and is passed to the service as is;
		// the permission attribute above gates access.
		var response = await _authenticationService.RequestServiceSecretAsync(audience);
		return Ok(response);
	}

	[AllowAnonymous]
	[HttpGet("refresh")]
	[SwaggerOperation(Summary = "Authentication via refreshtoken", OperationId = "TokenRefresh")]
	[SwaggerResponse(200, "Successfully authenticated", typeof(TokenResponse))]
	[SwaggerResponse(400, "Authentication via RefreshToken failed", typeof(ErrorResponse))]
	[SwaggerResponse(404, "User not found", typeof(ErrorResponse))]
	[EnableRateLimiting("IpLimiter")]
	public async Task<IActionResult> TokenRefreshAsync()
	{
		// The refresh token is read only from the refresh cookie. When that cookie is absent an
		// empty string is passed, leaving rejection to the service.
		var tokenResponse = await _authenticationService.AuthenticateAsync(Request.Cookies[_refreshToken] ?? string.Empty);
		// Reissued tokens follow the same transport rule as login, so cookie clients get both
		// cookies replaced.
		ApplyCookieTransport(tokenResponse);

		return Ok(tokenResponse);
	}

	/// <summary>
	/// Assumes a non-null response whenever cookie mode applies. It writes both tokens as cookies
	/// with lifetimes taken from expires_in and refresh_token_expires_in. It then clears the two
	/// token fields, so the serialized body carries no tokens.
	/// </summary>
	private void ApplyCookieTransport(TokenResponse? response)
	{
		if (!ShouldUseCookieTransport())
		{
			return;
		}

		AppendCookies(_accessToken, response!.access_token, response.expires_in);
		AppendCookies(_refreshToken, response.refresh_token, response.refresh_token_expires_in);

		response.access_token = string.Empty;
		response.refresh_token = string.Empty;
	}

	private bool ShouldUseCookieTransport()
	{
		// An absent header means cookies. Otherwise only the value body, compared
		// case-insensitively, selects body transport: Body or BODY returns tokens in JSON, while
		// cookie or any other value still uses cookies.
		if (!Request.Headers.TryGetValue(_tokenTransportHeader, out StringValues transportMode))
		{
			// Web-first default.
			return true;
		}

		return !string.Equals(transportMode.ToString(), "body", StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Every cookie is HttpOnly, Secure and SameSite Lax, and expires at now plus the given
	/// seconds. For example, 3600 gives one hour, and 0 gives a cookie that is already expired,
	/// which is how sign-out clears them.
	/// </summary>
	private void AppendCookies(string key, string value, int expiresInSeconds)
	{
		Response.Cookies.Append(key, value, new Microsoft.AspNetCore.Http.CookieOptions()
		{
			HttpOnly = true,
			Secure = true,
			SameSite = SameSiteMode.Lax,
			Expires = DateTimeOffset.UtcNow.AddSeconds(expiresInSeconds)
		});
	}

	/// <summary>
	/// Admin only endpoint
	/// </summary>
	[HttpGet("AdminOnly")]
	[Authorize(Roles = ManagementConstants.AdministratorRole)]
	public IActionResult Force()
	{
		return Ok("Hello world");
	}

	/// <summary>
	/// Get supported list of IDP provider's
	/// </summary>
	[AllowAnonymous]
	[HttpGet("Providers")]
	[SwaggerOperation(Summary = "Get a list of supported external providers", OperationId = "GetOAuthProviders")]
	[SwaggerResponse(200, "Successfully refreshed Token", typeof(List<string>))]
	public IActionResult GetOAuthProviders()
	{
		// External providers are the registered authentication schemes that have a display name,
		// and only their scheme names are returned.
		var schemes = GetExternalProvidersAsync(HttpContext);

		var providers = schemes
				 .Select(p => p.Name)
				 .ToList();

		return Ok(providers);
	}

	/// <summary>
	/// Get list of providers
	/// </summary>
	/// <param name="context"></param>
	/// <returns></returns>
	private static AuthenticationScheme[] GetExternalProvidersAsync(HttpContext context)
	{
		// Resolves the scheme provider from request services and waits for the full scheme list.
		// It keeps only schemes with a non-empty DisplayName, so schemes registered without one
		// are never offered or accepted.
		var schemeProvider = context.RequestServices.GetRequiredService<IAuthenticationSchemeProvider>();

		return schemeProvider.GetAllSchemesAsync().Result
			.Where(scheme => !string.IsNullOrEmpty(scheme.DisplayName))
			.ToArray();
	}

	[AllowAnonymous]
	[HttpGet("signin")]
	[ApiExplorerSettings(IgnoreApi = true)]
	public IActionResult SignInPage()
	{
		// The path is built from the process working directory, so the page is found only when the
		// service starts from a directory containing wwwroot/signin.
		var filePath = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "signin", "signin.html");
		return PhysicalFile(filePath, "text/html");
	}

	/// <summary>
	/// Sign-in evaluation point for selected external provider
	/// </summary>
	[AllowAnonymous]
	[HttpPost("signin")]
	[ApiExplorerSettings(IgnoreApi = true)]
	public IActionResult SignInData([FromForm] SingnInFormData request)
	{
		// With no provider in the form, the action returns an empty 200 and starts no challenge.
		if (request.Provider != null)
		{
			var provider = request.Provider;

			var schemes = GetExternalProvidersAsync(HttpContext);

			// The provider must match a listed scheme name, ignoring case; anything else gets 400
			// before any challenge is attempted.
			var isValid = schemes.Any(scheme =>
			  string.Equals(scheme.Name, provider, StringComparison.OrdinalIgnoreCase));
			if (!isValid)
			{
				return BadRequest($"{provider} is not supported");
			}

			// Hands off to the named scheme's handler, with the Swagger page set as the redirect
			// once sign-in completes.
			return Challenge(
				new AuthenticationProperties { RedirectUri = "/swagger/index.html" },
				provider);
		}

		return Ok();
	}

	/// <summary>
	/// oAuth redirect point
	/// </summary>
	/// <returns></returns>
	[AllowAnonymous]
	[HttpGet("signin-oauth")]
	[ApiExplorerSettings(IgnoreApi = true)]
	public IActionResult OAuthSigninCallback()
	{
		return Ok();
	}

	/// <summary>
	/// Signout
	/// </summary>
	/// <returns></returns>
	[Authorize]
	[HttpGet("signout")]
	[ApiExplorerSettings(IgnoreApi = false)]
	public async Task<IActionResult> SignOut()
	{
		// Capture username before sign-out clears the principal
		var userName = HttpContext.User?.Identity?.Name ?? "unknown";

		// The current refresh cookie, or an empty string, is handed to the service first. Only
		// then does the response overwrite both cookies with empty, already expired values.
		await _authenticationService.AddRefreshTokenAsync(Request.Cookies[_refreshToken] ?? string.Empty);
		AppendCookies(_accessToken, string.Empty, 0);
		AppendCookies(_refreshToken, string.Empty, 0);

		// The logout audit uses the name captured at the start and is written after the cookies
		// are cleared.
		_auditLogger?.LogAudit(new AuditLogModel
		{
			AuditType = "Identity.User",
			AuditSubType = "Logout",
			SourceSystem = "MibeNex",
			User = userName,
			IpAddress = HttpContext.Connection.RemoteIpAddress?.ToString() ?? string.Empty,
			Message = $"User '{userName}' signed out.",
			Target = userName
		});

		return Ok("SignOut");
	}


	/// <summary>
	/// oAuth redirect point
	/// </summary>
	/// <returns></returns>
	[Authorize]
	[HttpPost("authorize")]
	[ApiExplorerSettings(IgnoreApi = true)]
	public IActionResult Authorize()
	{
		return Ok();
	}

	[Authorize]
	[HttpGet("permission-profile")]
	[SwaggerOperation(Summary = "Get caller permission profile", OperationId = "GetCallerPermissionProfile")]
	[SwaggerResponse(200, "Returns Permission Profile of the Caller", typeof(PermissionProfile))]
	[SwaggerResponse(400, "Getting of Permission Profile of the Caller failed", typeof(ErrorResponse))]
	public async Task<IActionResult> GetCallerSecurityProfileAsync()
	{
		// The service receives the whole request and derives the caller's profile from it; this
		// action only wraps the result in 200.
		var callerPermissionProfile = await callerSecurityProfileService.GetCallerPermissionProfileAsync(Request);

		return Ok(callerPermissionProfile);
	}

	/// <summary>
	/// Check if an enabled Administrator account exists in the system.
	/// </summary>
	[AllowAnonymous]
	[HttpGet("has-administrator")]
	[SwaggerOperation(Summary = "Check if Administrator account exists", OperationId = "HasAdministratorAccount")]
	[SwaggerResponse(200, "Administrator account exists", typeof(bool))]
	[SwaggerResponse(404, "Administrator account does not exist", typeof(PasswordRequirements))]
	[SwaggerResponse(400, "Check failed", typeof(ErrorResponse))]
	public async Task<IActionResult> HasAdministratorAccountAsync()
	{
		// Success maps to 200 with true. Any other outcome maps to 404 carrying the result's Data,
		// which the Swagger attribute documents as password requirements.
		var response = await managementService.HasAdministratorAccountAsync();

		if (response.IsSuccess)
		{
			return Ok(true);
		}

		return NotFound(response.Data);
	}

	/// <summary>
	/// Change the password of the currently authenticated user.
	/// The old password must be provided for verification.
	/// </summary>
	[Authorize]
	[HttpPost("change-password")]
	[EnableRateLimiting("IpLimiter")]
	[SwaggerOperation(Summary = "Change own password", OperationId = "ChangePassword")]
	[SwaggerResponse(200, "Password changed successfully")]
	[SwaggerResponse(400, "Old password is incorrect", typeof(ErrorResponse))]
	[SwaggerResponse(409, "New password doesn't meet requirements", typeof(PasswordRequirements))]
	[SwaggerResponse(401, "User is not authenticated")]
	public async Task<IActionResult> ChangePasswordAsync([FromBody] ChangePasswordRequest request)
	{
		// The user id comes from the NameIdentifier claim of the authenticated principal. A
		// missing claim, or a value that is not a GUID, yields 401 without reaching the password
		// service.
		var userIdClaim = User.FindFirst(ClaimTypes.NameIdentifier);

		if (userIdClaim == null || !Guid.TryParse(userIdClaim.Value, out var userId))
		{
			return Unauthorized();
		}

		// The password change runs inside the management service's transaction wrapper. A
		// successful result gives 200 with no body; any failure gives 409 with the result's Data.
		var response = await managementService.ExecuteInTransactionAsync(async () =>
		{
			return await _authenticationService.ChangePasswordAsync(userId, request.CurrentPassword, request.NewPassword);
		});

		return response.IsSuccess ? Ok() : Conflict(response.Data);
	}
}
