/*
 * Holds the hash that seeds the audit hash chain, loaded once from the newest persisted record
 * through the repository's GetLastHashAsync. Until InitializeAsync finds a hash or the property is
 * assigned, readers get an entry built from string.Empty.
 */
using Alvezo.Modules.Feature.Audit.Server.Interfaces;
using MibeNex.AuditServer.Persistence;
using Alvezo.Shared.Modules.Feature.Audit.Common;
using Microsoft.Extensions.Logging;

namespace MibeNex.AuditServer.Services;

/// <summary>
/// Provides the initial audit hash chain value from the last hash persisted to the database.
/// Call <see cref="InitializeAsync"/> after applying database migrations but before starting
/// the audit aggregator hosted service.
/// </summary>
internal sealed class InitialAuditHashFromDb: IInitialAuditHash
{
    private AuditHashChainEntry? _hash;
    private readonly ILogger<InitialAuditHashFromDb> _logger;

    /// <summary>Initialising a new instance of the <see cref="InitialAuditHashFromDb"/> class.</summary>
    /// <param name="logger">The logger.</param>
    public InitialAuditHashFromDb(ILogger<InitialAuditHashFromDb> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc/>
    public AuditHashChainEntry InitialOrLastWrittenHash
    {
        // Nothing is cached on the fallback path, so each read without a stored hash returns a new
        // entry.
        get => _hash != null ? _hash : new AuditHashChainEntry(string.Empty);
        set { _hash = value; }
    }

    /// <summary>
    /// Reads the last persisted hash from the database and stores it as the seed for the chain.
    /// If the database is empty the chain starts from an empty string (seed value).
    /// </summary>
    public async Task InitializeAsync(IAuditRepository repository, CancellationToken ct = default)
    {
        // A null result leaves any hash assigned earlier through the property untouched.
        var lastHash = await repository.GetLastHashAsync(ct);
        if (lastHash is not null)
        {
            _hash = new AuditHashChainEntry(lastHash);
            // Only the first 16 characters are logged, so a 64-character hash appears shortened
            // while shorter values are logged whole.
            _logger.LogInformation(
                "AuditServer: hash chain initialized from last persisted hash ({Hash}).",
                lastHash[..Math.Min(lastHash.Length, 16)]);
        }
        else
        {
            _logger.LogInformation(
                "AuditServer: database is empty — hash chain starts from seed value.");
        }
    }
}
