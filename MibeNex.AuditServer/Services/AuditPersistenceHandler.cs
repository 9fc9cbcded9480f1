/*
 * Turns a batch of received audit entries into database entities and hands them to the repository
 * in one insert call. Each entry's JSON payload is parsed into fixed fields; a missing or
 * unparsable payload still produces a row, with empty fields and the raw text kept. Parse problems
 * are logged through a static logger set once at startup, while batch failures go through the
 * injected logger and are rethrown.
 */
using System.Text.Json;
using MibeNex.AuditServer.Entities;
using Alvezo.Shared.Modules.Feature.Audit.Common;
using Microsoft.Extensions.Logging;
using MibeNex.AuditServer.Persistence;

namespace MibeNex.AuditServer.Services;

internal sealed class AuditPersistenceHandler : IAuditPersistenceHandler
{
    private readonly IAuditRepository _repository;
    private readonly ILogger<AuditPersistenceHandler> _logger;

    /// <summary>
    /// Shared by all instances; when null, payload warnings are silently skipped.
    /// </summary>
    private static ILogger<AuditPersistenceHandler>? _mappingLogger;

    internal static void ConfigureMappingLogger(ILogger<AuditPersistenceHandler>? logger)
        => _mappingLogger = logger;

    /// <summary>
    /// Web defaults match camelCase JSON property names case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Properties absent from the JSON arrive as null and are later stored as empty strings.
    /// </summary>
    private sealed record AuditPayload(
        string AuditType,
        string AuditSubType,
        string SourceSystem,
        string User,
        string IpAddress,
        string Message,
        string Target);

    public AuditPersistenceHandler(IAuditRepository repository, ILogger<AuditPersistenceHandler> logger)
    {
        _repository = repository;
        _logger = logger;
    }

    public async Task PersistAsync(
        IReadOnlyCollection<AuditLogEntryServerBase> entries,
        CancellationToken ct)
    {
        try
        {
            // Mapping does not throw on bad JSON, so one malformed entry never blocks the rest of
            // the batch.
            var entities = entries.Select(MapToEntity).ToList();
            await _repository.InsertBatchAsync(entities, ct);
            _logger.LogDebug("AuditServer: persisted {Count} audit entries.", entities.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "AuditServer: failed to persist {Count} audit entries.", entries.Count);
            // Rethrown after logging so the caller sees that the whole batch failed.
            throw;
        }
    }

    private static AuditEntryEntity MapToEntity(AuditLogEntryServerBase entry)
    {
        AuditPayload? payload = null;
        if (string.IsNullOrWhiteSpace(entry.AuditJsonMessage))
        {
            _mappingLogger?.LogWarning(
                "AuditPersistenceHandler: received audit entry with empty payload. ClientInstanceId={ClientInstanceId}, ServerInstanceId={ServerInstanceId}.",
                entry.ClientInstanceId,
                entry.ServerInstanceId);
        }
        else
        {
            try
            {
                // Only JsonException is caught; the literal null also yields a null payload.
                payload = JsonSerializer.Deserialize<AuditPayload>(entry.AuditJsonMessage, _jsonOptions);
            }
            catch (JsonException ex)
            {
                _mappingLogger?.LogWarning(
                    ex,
                    "AuditPersistenceHandler: failed to deserialize audit payload. ClientInstanceId={ClientInstanceId}, ServerInstanceId={ServerInstanceId}.",
                    entry.ClientInstanceId,
                    entry.ServerInstanceId);
            }
        }

        // Example: a payload of {"auditType":"Login","user":"a"} gives AuditType "Login" and User
        // "a", with every other field empty. RawJson keeps the original text, so nothing is lost
        // even when parsing failed.
        return new AuditEntryEntity
        {
            ClientInstanceId = entry.ClientInstanceId,
            ClientTimestamp = entry.ClientTimestamp,
            ServerInstanceId = entry.ServerInstanceId,
            ServerTimestamp = entry.ServerTimestamp,
            AuditType = payload?.AuditType ?? string.Empty,
            AuditSubType = payload?.AuditSubType ?? string.Empty,
            SourceSystem = payload?.SourceSystem ?? string.Empty,
            User = payload?.User ?? string.Empty,
            IpAddress = payload?.IpAddress ?? string.Empty,
            Message = payload?.Message ?? string.Empty,
            Target = payload?.Target ?? string.Empty,
            HashChain = entry.Hash.Hash,
            RawJson = entry.AuditJsonMessage,
        };
    }
}
