/*
 * Creates the audit SQLite database and its schema on demand, logging the outcome and letting any
 * error propagate.
 */
using MibeNex.AuditServer.Persistence;
using Microsoft.Extensions.Logging;

namespace MibeNex.AuditServer.Services;

internal sealed class AuditDatabaseInitializer
{
    private readonly AuditDbContext _db;
    private readonly ILogger<AuditDatabaseInitializer> _logger;

    public AuditDatabaseInitializer(AuditDbContext db, ILogger<AuditDatabaseInitializer> logger)
    {
        _db = db;
        _logger = logger;
    }

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        try
        {
            // Creates the database and tables only if the database does not exist; an existing
            // database is left as is, with no schema changes.
            await _db.Database.EnsureCreatedAsync(ct);
            _logger.LogInformation("AuditServer: MibeNex.Audit.db initialized successfully.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "AuditServer: failed to initialize MibeNex.Audit.db.");
            // Rethrown so a failed initialization stops the startup path that called it.
            throw;
        }
    }
}
