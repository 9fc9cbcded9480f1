/*
 * Publishes OpenID Connect metadata for other services. It serves a discovery document built per
 * request from the incoming scheme and host, a JSON Web Key Set holding the key of the
 * access-token signing credentials, and a user-info endpoint for callers who are already
 * authenticated. Discovery and the key set call the signing credentials provider with the same
 * arguments, so the advertised ID-token algorithm and the published key describe the same
 * credentials. The discovery document points at this controller's certs and userinfo routes and at
 * the OAuth controller's token and authorize actions.
 */
using MibeNex.Identity.Api.Services;
using MibeNex.Identity.Interfaces;
using MibeNex.Identity.Core.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace MibeNex.Identity.Controllers;

/// <summary>
/// Has no route prefix, so each action template below is rooted at the host, which matches the
/// paths the discovery document advertises.
/// </summary>
[ApiController]
public class OpenIdDiscoveryController : ControllerBase
{
	private readonly ISigningCredentialsProviderService signingKeyProviderService;
	private readonly ITokenAuthenticationService authenticationService;
	private readonly ILogger<OpenIdDiscoveryController> logger;

	public OpenIdDiscoveryController(
		ISigningCredentialsProviderService signingKeyProviderService,
		ITokenAuthenticationService authenticationService,
		ILogger<OpenIdDiscoveryController> logger)
	{
		this.signingKeyProviderService = signingKeyProviderService ?? throw new ArgumentNullException(nameof(signingKeyProviderService));
		this.authenticationService = authenticationService ?? throw new ArgumentNullException(nameof(authenticationService));
		this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
	}

	/// <summary>
	/// Exposes OpenId configuration for implementation of other services
	/// </summary>
	/// <returns></returns>
	[AllowAnonymous]
	[HttpGet(".well-known/openid-configuration")]
	[ProducesResponseType(200)]
	[SwaggerOperation(Summary = "OpenId discovery - get configuration", OperationId = "GetOpenIdConfiguration")]
	[SwaggerResponse(200, "Success", typeof(OpenIdConnectConfiguration))]
	public IActionResult GetOpenIdConfiguration()
	{
		// The issuer is the request scheme, then ://, then the host including any port. Every URL
		// in the document therefore reflects the request that fetched it; a request on port 5001
		// yields an issuer ending in :5001.
		var issuer = HttpContext.Request.Scheme + "://" + HttpContext.Request.Host.ToString();
		// Only the token and authorize endpoints carry this version segment, because they are
		// versioned OAuth controller actions. The certs and userinfo URLs target this controller's
		// unversioned routes.
		var version = "/api/v1";
		var configuration = new OpenIdConnectConfiguration()
		{
			Issuer = issuer ?? "",
			TokenEndpoint = issuer + version + "/oauth/token",
			AuthorizationEndpoint = issuer + version + "/oauth/authorize",
			ServiceDocumentation = issuer + "/service_documentation.html",
			JwksUri = issuer + "/protocol/openid-connect/certs",
			UserInfoEndpoint = issuer + "/protocol/openid-connect/userinfo",
			ClaimsParameterSupported = true,
		};
		configuration.TokenEndpointAuthMethodsSupported.Add("client_secret_basic");
		configuration.TokenEndpointAuthMethodsSupported.Add("private_key_jwt");
		configuration.TokenEndpointAuthSigningAlgValuesSupported.Add("RS256");
		configuration.AcrValuesSupported.Add("urn:mace:incommon:iap:silver");
		configuration.AcrValuesSupported.Add("urn:mace:incommon:iap:bronze");
		configuration.GrantTypesSupported.Add("authorization_code");
		configuration.GrantTypesSupported.Add("refresh_token");
		configuration.GrantTypesSupported.Add("password");

		configuration.ResponseTypesSupported.Add("code");
		configuration.ResponseTypesSupported.Add("code id_token");
		configuration.ResponseTypesSupported.Add("id_token");
		configuration.ResponseTypesSupported.Add("token id_token");

		configuration.SubjectTypesSupported.Add("public");
		configuration.SubjectTypesSupported.Add("pairwise");

		configuration.UserInfoEndpointEncryptionAlgValuesSupported.Add("A128CBC-HS256");

		configuration.IdTokenEncryptionAlgValuesSupported.Add("RSA1_5");
		// Unlike the fixed values listed around it, the ID-token signing algorithm is read from
		// the current access-token credentials. It therefore changes whenever those credentials
		// use a different algorithm.
		configuration.IdTokenSigningAlgValuesSupported.Add(signingKeyProviderService.GetSignValidateCredentials(TokenType.Access, "Token").Algorithm);
		configuration.IdTokenEncryptionEncValuesSupported.Add("A128CBC-HS256");
		configuration.RequestObjectSigningAlgValuesSupported.Add("none");
		configuration.RequestObjectSigningAlgValuesSupported.Add("RS256");

		configuration.DisplayValuesSupported.Add("page");
		configuration.DisplayValuesSupported.Add("popup");

		configuration.ClaimsSupported.Add("normal");
		configuration.ClaimsSupported.Add("distributed");

		configuration.ScopesSupported.Add("openid");
		configuration.UILocalesSupported.Add("en-US");

		configuration.LogoutSessionSupported = false;
		configuration.FrontchannelLogoutSessionSupported = "false";
		configuration.FrontchannelLogoutSupported = "false";

		return Ok(configuration);
	}

	/// <summary>
	/// Exposes JWKs for validation of issued tokens
	/// </summary>
	/// <returns></returns>
	[AllowAnonymous]
	[HttpGet("protocol/openid-connect/certs")]
	[ProducesResponseType(200)]
	[SwaggerOperation(Summary = "Get openid json web keys", OperationId = "GetOpenIdJsonWebKeys")]
	[SwaggerResponse(200, "Success", typeof(Microsoft.IdentityModel.Tokens.JsonWebKeySet))]
	public IActionResult GetOpenIdJsonWebKeys()
	{

		//Since we will use same credentials for signing with bbe across crypto instances we need to use JsonWebKeys
		//in future if format of public key chenges, client should be supplied with new method to resolve token.
		var jwkList = new Microsoft.IdentityModel.Tokens.JsonWebKeySet();

		// The key is derived from the same access-token credentials used by discovery. When no key
		// can be derived, the endpoint still returns 200 with an empty key set and only logs the
		// error.
		var jwk = CertificateHelper.GetJWK(signingKeyProviderService.GetSignValidateCredentials(TokenType.Access, "Token"));
		if (jwk != null)
		{
			jwkList.Keys.Add(jwk);
		}
		else
		{
			logger.LogError("Access tokens signing key is absent");
		}

		return Ok(jwkList);
	}

	/// <summary>
	/// Get OpenIdConnect user info - Parse header and accept only 
	/// </summary>
	/// <returns></returns>
	[Authorize]
	[HttpGet("protocol/openid-connect/userinfo")]
	[ProducesResponseType(200)]
	[SwaggerOperation(Summary = "Get open id user info", OperationId = "GetopenIdUserInfo")]
	[SwaggerResponse(200, "Success", typeof(AuthUserInfo))]
	[SwaggerResponse(400, "Get open id user info failed", typeof(Alvezo.MibeNex.Sdk.Models.ErrorResponse))]
	[SwaggerResponse(404, "User not found", typeof(Alvezo.MibeNex.Sdk.Models.ErrorResponse))]
	public async Task<IActionResult> GetOpenIdUserInfoAsync()
	{
		// Takes the first Authorization header value and keeps the text after its last space. So
		// Bearer abc yields abc, and a value without spaces is used whole. The result is null only
		// when the header is absent.
		string? token = HttpContext.Request.Headers.Authorization.FirstOrDefault()?.Split(" ").Last();
		if (token == null)
		{
			// Token is present due to authentication, can't be null
			throw new MibeNex.Identity.Core.Exceptions.ValidationException("Token can't be null, because it already passed authentication");
		}
		// The service resolves the raw token string into user info, rather than using the already
		// authenticated principal.
		var info = await authenticationService.UserInfoAsync(token);

		return Ok(info);
	}
}
