namespace MibeNex.AuditServer.Options;

/// <summary>
/// Configuration options for audit query and export operations.
/// </summary>
public class AuditQueryOptions
{
    /// <summary>Default number of entries returned per page when no page size is specified.</summary>
    public int DefaultPageSize { get; set; } = 50;

    /// <summary>Maximum number of entries returned per page, regardless of the requested page size.</summary>
    public int MaxPageSize { get; set; } = 500;

    /// <summary>Maximum number of rows returned by the export endpoint.</summary>
    public int ExportMaxRows { get; set; } = 10_000;
}
