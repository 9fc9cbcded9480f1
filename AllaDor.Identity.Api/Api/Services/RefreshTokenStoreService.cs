/*
 * Records consumed refresh tokens so that each one can be redeemed only once. The entity Id is a
 * SHA-256 hash of the token, not the token itself. AddUsedRefreshTokenAsync rejects a token whose
 * hash is already stored, detected either by lookup or by the database's uniqueness error. The
 * removal methods delete one entry by token or all entries past their expiry.
 */
using AllaDor.Identity.Api.Interfaces;
using MibeNex.Identity.Models;
using MibeNex.Shared.Interfaces;
using Microsoft.EntityFrameworkCore;
using MibeNex.Identity.Core.Exceptions;
using System.Security.Cryptography;
using System.Text;

namespace AllaDor.Identity.Api.Services;

public class RefreshTokenStoreService : IRefreshTokenStoreService
{
    private static string ComputeHash(string token)
    {
        // The hex string is lower-cased, so an Id is always 64 lowercase hex characters (32 bytes,
        // two characters each), and lookups depend on that exact form.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(token));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    readonly IRepo<UsedRefreshTokenEntity, string> _repo;
    readonly DbContext _db;

    public RefreshTokenStoreService(
        IRepo<UsedRefreshTokenEntity, string> repo,
        DbContext db)
    {
        _repo = repo ?? throw new ArgumentNullException(nameof(repo));
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    /// <summary>
    /// The set holds hashes, not raw tokens, so a token must be hashed the same way before its
    /// membership is tested.
    /// </summary>
    public HashSet<string> RefreshTokens => [.. _repo.GetAll().Select(t => t.Id)];

    public async Task AddUsedRefreshTokenAsync(string token, DateTimeOffset expiresAt)
    {
        if (string.IsNullOrEmpty(token))
            throw new ValidationException("Refresh token cannot be null or empty.");

        var hash = ComputeHash(token);

        var exists = await _repo.GetAsync(hash);
        if (exists != null)
            throw new ValidationException("Refreshtoken was already used");

        await _repo.AddAsync(new UsedRefreshTokenEntity
        {
            Id = hash,
            ConsumedAt = DateTimeOffset.UtcNow,
            ExpiresAt = expiresAt
        });

        try
        {
            await _db.SaveChangesAsync();
        }
        catch (DbUpdateException ex) when (IsUniqueConstraintViolation(ex))
        {
            throw new ValidationException("Refreshtoken was already used");
        }
    }

    private static bool IsUniqueConstraintViolation(DbUpdateException ex)
    {
        // Matching uses only the message text, compared case-insensitively, and takes the inner
        // exception's message when there is one.
        var message = ex.InnerException?.Message ?? ex.Message;
        return message.Contains("UNIQUE", StringComparison.OrdinalIgnoreCase)
            || message.Contains("duplicate key", StringComparison.OrdinalIgnoreCase)
            || message.Contains("PRIMARY KEY", StringComparison.OrdinalIgnoreCase);
    }

    public async Task RemoveInvalidRefreshTokenAsync(string token)
    {
        await _repo.DeleteAsync(ComputeHash(token));
        await _db.SaveChangesAsync();
    }

    public async Task RemoveExpiredByDateAsync()
    {
        var expired = _repo.GetAll()
            .Where(t => t.ExpiresAt < DateTimeOffset.UtcNow)
            .ToList();

        foreach (var token in expired)
            await _repo.DeleteAsync(token.Id);

        if (expired.Count > 0)
            await _db.SaveChangesAsync();
    }
}
