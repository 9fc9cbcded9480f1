namespace MibeNex.AuditServer.Persistence;

/// <summary>
/// Filter, sorting and paging parameters for audit query requests.
/// All filter fields are optional; empty values mean "do not filter by this field".
/// </summary>
public class AuditQueryFilter
{
    /// <summary>Start of the time range (inclusive). Null means no lower bound.</summary>
    public DateTimeOffset? From { get; set; }

    /// <summary>End of the time range (inclusive). Null means no upper bound.</summary>
    public DateTimeOffset? To { get; set; }

    /// <summary>Filter by audit type (exact match). Empty = no filter.</summary>
    public string? AuditType { get; set; }

    /// <summary>Filter by source system (exact match). Empty = no filter.</summary>
    public string? SourceSystem { get; set; }

    /// <summary>Filter by user (exact match). Empty = no filter.</summary>
    public string? User { get; set; }

    /// <summary>Filter by target (partial match, case-insensitive). Empty = no filter.</summary>
    public string? Target { get; set; }

    /// <summary>Search in the message (partial match, case-insensitive). Empty = no filter.</summary>
    public string? Search { get; set; }

    /// <summary>One-based page number.</summary>
    public int Page { get; set; } = 1;

    /// <summary>Number of entries per page.</summary>
    public int PageSize { get; set; } = 50;
}
