/*
 * Serves the audit log over HTTP as a paged JSON query and a streamed CSV download, both building
 * an AuditQueryFilter from the same query parameters and passing it to IAuditQueryService. The
 * export writes a header row, then one escaped line per streamed entry straight to the response
 * body. Only after the last row does it log the filter and, when an IAuditLogger was injected,
 * record who exported. Each cell goes through CsvEscape, which first prefixes formula-like values
 * with a quote and then applies CSV quoting.
 */
using Alvezo.Permissions;
using Alvezo.Shared.Modules.Feature.Audit.Interfaces;
using MibeNex.AuditServer.Models;
using MibeNex.AuditServer.Persistence;
using MibeNex.AuditServer.Services;
using MibeNex.Identity.Api.Filters;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using System.Buffers;

namespace MibeNex.AuditServer.Controllers;

/// <summary>
/// Every action needs an authenticated caller, plus the permission named by its AuthorizePermission
/// attribute.
/// </summary>
[ApiController]
[Authorize]
[Route("v1/audit")]
public class AuditController : ControllerBase
{
    private readonly IAuditQueryService _queryService;
    private readonly ILogger<AuditController> _logger;
    /// <summary>
    /// Optional: when no IAuditLogger is registered, the null default makes the export skip its own
    /// audit record.
    /// </summary>
    private readonly IAuditLogger? _auditLogger;

    public AuditController(
        IAuditQueryService queryService,
        ILogger<AuditController> logger,
        IAuditLogger? auditLogger = null)
    {
        _queryService = queryService;
        _logger = logger;
        _auditLogger = auditLogger;
    }

    /// <summary>
    /// Query and export require the same permission id, so any caller who can query can also
    /// export.
    /// </summary>
    [HttpGet]
    [AuthorizePermission(AuditPermissions.AccessAuditIDString)]
    [SwaggerOperation(OperationId = "GetAuditEntries", Summary = "Query audit log")]
    [SwaggerResponse(200, "Paginated audit entries.", typeof(AuditPagedResult))]
    public async Task<IActionResult> GetAsync(
        [FromQuery] DateTimeOffset? from,
        [FromQuery] DateTimeOffset? to,
        [FromQuery] string? auditType,
        [FromQuery] string? sourceSystem,
        [FromQuery] string? user,
        [FromQuery] string? target,
        [FromQuery] string? search,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 50,
        CancellationToken ct = default)
    {
        // A page below 1 is raised to 1 (0 or -3 become 1); PageSize passes through unchanged, so
        // any limit on it lies with the query service.
        var filter = new AuditQueryFilter
        {
            From = from,
            To = to,
            AuditType = auditType,
            SourceSystem = sourceSystem,
            User = user,
            Target = target,
            Search = search,
            Page = Math.Max(1, page),
            PageSize = pageSize
        };

        var result = await _queryService.QueryAsync(filter, ct);
        return Ok(result);
    }

    [HttpGet("export")]
    [AuthorizePermission(AuditPermissions.AccessAuditIDString)]
    [SwaggerOperation(OperationId = "ExportAuditEntries", Summary = "Export audit log as CSV")]
    [SwaggerResponse(200, "CSV file download.")]
    public async Task ExportAsync(
        [FromQuery] DateTimeOffset? from,
        [FromQuery] DateTimeOffset? to,
        [FromQuery] string? auditType,
        [FromQuery] string? sourceSystem,
        [FromQuery] string? user,
        [FromQuery] string? target,
        [FromQuery] string? search,
        CancellationToken ct = default)
    {
        // Page and PageSize are left unset, because the export reads through StreamForExportAsync
        // rather than the paged query.
        var filter = new AuditQueryFilter
        {
            From = from,
            To = to,
            AuditType = auditType,
            SourceSystem = sourceSystem,
            User = user,
            Target = target,
            Search = search
        };

        // Local server time with no offset, giving names of the form
        // Audit-Export-yyyyMMdd-HHmmss.csv.
        var timestamp = DateTimeOffset.Now;
        var fileName = $"Audit-Export-{timestamp:yyyyMMdd-HHmmss}.csv";

        Response.ContentType = "text/csv; charset=utf-8";
        // Headers must be set before the first write, since writing to Response.Body starts the
        // response and fixes its headers.
        Response.Headers.Append("Content-Disposition", $"attachment; filename=\"{fileName}\"");

        // bufferSize -1 selects the default buffer; leaveOpen keeps Response.Body open for ASP.NET
        // Core to complete after the writer is disposed.
        var writer = new StreamWriter(Response.Body, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true), bufferSize: -1, leaveOpen: true);
        // Disposal at method end flushes the last buffered rows; without it the tail of the file
        // could be lost.
        await using var _ = writer;

        // BOM is already emitted by the encoding above.
        await writer.WriteLineAsync("ServerTimestamp,ClientTimestamp,AuditType,AuditSubType,SourceSystem,User,IpAddress,Message,Target");

        // Rows are written as entries arrive rather than collected first, and ct flows into the
        // stream so an aborted request can end enumeration early.
        await foreach (var entry in _queryService.StreamForExportAsync(filter, ct))
        {
            // Timestamps use the round-trip "o" format with invariant culture, keeping full
            // precision and the offset whatever the server culture; column order must match the
            // header line.
            await writer.WriteLineAsync(
                $"{CsvEscape(entry.ServerTimestamp.ToString("o", System.Globalization.CultureInfo.InvariantCulture))}," +
                $"{CsvEscape(entry.ClientTimestamp.ToString("o", System.Globalization.CultureInfo.InvariantCulture))}," +
                $"{CsvEscape(entry.AuditType)}," +
                $"{CsvEscape(entry.AuditSubType)}," +
                $"{CsvEscape(entry.SourceSystem)}," +
                $"{CsvEscape(entry.User)}," +
                $"{CsvEscape(entry.IpAddress)}," +
                $"{CsvEscape(entry.Message)}," +
                $"{CsvEscape(entry.Target)}");
        }

        // Reached only when every row was written; an exception in the loop skips both this log
        // line and the audit record.
        _logger.LogInformation("Audit export completed for filter: {Filter}", filter);

        // The user falls back to "unknown" and the address to empty text when either is
        // unavailable.
        _auditLogger?.LogAudit(new
        {
            AuditType = "Audit",
            AuditSubType = "Export",
            SourceSystem = "MibeNex",
            User = HttpContext.User?.Identity?.Name ?? "unknown",
            IpAddress = HttpContext.Connection.RemoteIpAddress?.ToString() ?? string.Empty,
            Message = $"Audit log exported by '{HttpContext.User?.Identity?.Name ?? "unknown"}'.",
            Target = string.Empty
        });
    }

    // Formula triggers that are active at the start of a spreadsheet cell.
    // Prefixed with a single quote to force text interpretation.
    private static readonly SearchValues<char> FormulaTriggers =
        SearchValues.Create("=+-@\t\r\u2028\u2029".AsSpan());

    /// <summary>
    /// Neutralizes formulas first, then quotes by CSV rules: text containing a comma, quote, CR or
    /// LF is wrapped in quotes with inner quotes doubled, so a"b,c becomes "a""b,c".
    /// </summary>
    private static string CsvEscape(string value)
    {
        var normalized = NeutralizeFormula(value);
        if (normalized.Contains(',') || normalized.Contains('"') || normalized.Contains('\n') || normalized.Contains('\r'))
        {
            return $"\"{normalized.Replace("\"", "\"\"")}\"";
        }
        return normalized;
    }

    /// <summary>
    /// Returns the original value prefixed with a single quote when a spreadsheet could read it as
    /// a formula; otherwise returns it unchanged, including its leading whitespace.
    /// </summary>
    private static string NeutralizeFormula(string value)
    {
        // Empty text returns unchanged, and CsvEscape then writes an empty cell.
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        // Treat leading whitespace as a potential injection vector: " =cmd|..." is
        // dangerous.
        var trimmed = value.TrimStart();
        // Values made only of whitespace return unchanged here, before the first-character check
        // below.
        if (trimmed.Length == 0)
        {
            return value;
        }

        // Tests the first non-whitespace character, so "  =SUM(A1)" becomes "'  =SUM(A1)"; the
        // quote goes before the untouched original.
        if (trimmed[0] is '+' or '-' or '=' or '@')
        {
            return "'" + value;
        }

        // Then tests the raw first character, which catches leading tab, CR and the Unicode line
        // and paragraph separators that TrimStart removed: "\tX" trims to "X" and passes the test
        // above, but is prefixed here.
        if (FormulaTriggers.Contains(value[0]))
        {
            return "'" + value;
        }

        return value;
    }
}
