/*
 * Creates and checks signed JSON web tokens (JwtSecurityToken). Claim types are written as given
 * and read back unchanged. Validation checks the signature and the lifetime, not issuer or
 * audience, as the bearer scheme does; a failed check throws its SecurityTokenException.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Microsoft.IdentityModel.Tokens;

namespace Alvezo.Modules.Feature.Authentication;

public static class JwtToken
{
    private static readonly JwtSecurityTokenHandler Handler = new()
    {
        MapInboundClaims = false,
        OutboundClaimTypeMap = new Dictionary<string, string>()
    };

    public static string Generate(SigningCredentials credentials, string issuer, string audience, IEnumerable<Claim> claims, int expireOffsetMinutes)
    {
        return Handler.WriteToken(Handler.CreateToken(new SecurityTokenDescriptor
        {
            Issuer = issuer,
            Audience = audience,
            Subject = new ClaimsIdentity(claims),
            Expires = DateTime.UtcNow.AddMinutes(expireOffsetMinutes),
            SigningCredentials = credentials
        }));
    }

    public static ClaimsPrincipal Validate(string token, SecurityKey key, out SecurityToken validatedToken)
    {
        var parameters = ValidationParameters();
        parameters.IssuerSigningKey = key;
        return Handler.ValidateToken(token, parameters, out validatedToken);
    }

    internal static TokenValidationParameters ValidationParameters() => new()
    {
        ValidateIssuer = false,
        ValidateAudience = false,
        ValidateLifetime = true,
        ValidateIssuerSigningKey = true,
        ClockSkew = TimeSpan.Zero
    };
}
