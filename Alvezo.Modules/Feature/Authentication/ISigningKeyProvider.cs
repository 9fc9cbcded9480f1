/*
 * Supplies the public keys that bearer tokens are checked against; the identity module registers
 * the implementation.
 */
using Microsoft.IdentityModel.Tokens;

namespace Alvezo.Modules.Feature.Authentication;

public interface ISigningKeyProvider
{
    void AddSigningKeyAsync(JsonWebKey key);
    Task<ICollection<JsonWebKey>> GetSigningKeysAsync();
}
