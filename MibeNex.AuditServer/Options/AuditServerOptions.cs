namespace MibeNex.AuditServer.Options;

/// <summary>
/// Root configuration options for the audit server module.
/// </summary>
public class AuditServerOptions
{
    /// <summary>The configuration section name.</summary>
    public const string SectionName = "AuditServer";

    /// <summary>Gets or sets the database connection and retention settings.</summary>
    public AuditDatabaseOptions Database { get; set; } = new();

    /// <summary>Gets or sets the query and export settings.</summary>
    public AuditQueryOptions Query { get; set; } = new();
}
