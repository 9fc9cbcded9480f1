/*
 * Carries one stored audit entry out to API callers as a query or export result; unlike the
 * entity, it has no RawJson field.
 */
namespace MibeNex.AuditServer.Models;

public record AuditEntryDto(
    long Id,
    Guid ClientInstanceId,
    DateTimeOffset ClientTimestamp,
    Guid ServerInstanceId,
    DateTimeOffset ServerTimestamp,
    string AuditType,
    string AuditSubType,
    string SourceSystem,
    string User,
    string IpAddress,
    string Message,
    string Target,
    string HashChain
);
