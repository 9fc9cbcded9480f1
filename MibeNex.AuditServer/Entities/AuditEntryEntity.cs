/*
 * Defines the stored row for one audit entry, keyed by a long Id through IEntity<long>. It holds
 * client-side and server-side instance ids and timestamps, the descriptive fields and a hash chain
 * value.
 */
using MibeNex.Shared.Interfaces;

namespace MibeNex.AuditServer.Entities;

public class AuditEntryEntity : IEntity<long>
{
    public long Id { get; set; }
    public Guid ClientInstanceId { get; set; }
    public DateTimeOffset ClientTimestamp { get; set; }
    public Guid ServerInstanceId { get; set; }
    public DateTimeOffset ServerTimestamp { get; set; }
    /// <summary>
    /// Text fields default to empty rather than null, so mapped DTOs and CSV cells get empty text
    /// for unset values.
    /// </summary>
    public string AuditType { get; set; } = string.Empty;
    public string AuditSubType { get; set; } = string.Empty;
    public string SourceSystem { get; set; } = string.Empty;
    public string User { get; set; } = string.Empty;
    public string IpAddress { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string Target { get; set; } = string.Empty;
    public string HashChain { get; set; } = string.Empty;
    /// <summary>
    /// Kept only on the entity: the DTO has no such field, so the query and export endpoints never
    /// return it.
    /// </summary>
    public string RawJson { get; set; } = string.Empty;
}
