namespace Alvezo.Modules.Feature.Audit.Server;

/// <summary>
/// Identifies a registered audit callback.
/// </summary>
/// <param name="Id">The numeric identifier of the callback.</param>
public record AuditCallbackId(int Id);
