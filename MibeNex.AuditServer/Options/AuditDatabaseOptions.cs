namespace MibeNex.AuditServer.Options;

/// <summary>
/// Configuration options for the audit database engine.
/// </summary>
public class AuditDatabaseOptions
{
    /// <summary>
    /// Connection string for the SQLite audit database.
    /// Environment variables are expanded at startup.
    /// </summary>
    public string ConnectionString { get; set; } = "Data Source=%PROGRAMDATA%\\Alvezo\\MibeNex\\MibeNex.Audit.db";

    /// <summary>Number of days audit entries are retained. Entries older than this are deleted. The retention period is in days.</summary>
    public int RetentionDays { get; set; } = 365;

    /// <summary>When true, old audit entries are automatically deleted after <see cref="RetentionDays"/> days.</summary>
    public bool EnableAuditRetention { get; set; } = false;
}
