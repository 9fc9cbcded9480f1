/*
 * Declares a store of used refresh tokens, each added with an expiry and removed one at a time or
 * in bulk once expired.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AllaDor.Identity.Api.Interfaces
{
    public interface IRefreshTokenStoreService
    {
        HashSet<string> RefreshTokens { get; }

        Task AddUsedRefreshTokenAsync(string token, DateTimeOffset expiresAt);
        Task RemoveInvalidRefreshTokenAsync(string token);
        Task RemoveExpiredByDateAsync();
    }
}
