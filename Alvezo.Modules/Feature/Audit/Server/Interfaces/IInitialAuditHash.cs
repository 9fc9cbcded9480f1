using Alvezo.Shared.Modules.Feature.Audit.Common;

namespace Alvezo.Modules.Feature.Audit.Server.Interfaces;

/// <summary>
/// Provides access to the cryptographic hash of the initial or most recently written audit log entry.
/// </summary>
/// <remarks>Use this interface to retrieve or update the audit log's hash, which can be used to verify the
/// integrity of the log or to establish a chain of hashes for tamper detection. The hash value is typically used in
/// auditing scenarios where continuity and verification of log entries are required.</remarks>
public interface IInitialAuditHash
{
    /// <summary>
    /// Gets or sets the cryptographic hash representing the initial or most recently written audit log entry.
    /// </summary>
    /// <remarks>Setting this property allows you to update the tracked hash, which can be used for audit
    /// chaining or integrity verification. The hash value should be a valid hexadecimal string representing the result
    /// of a supported hashing algorithm.</remarks>
    AuditHashChainEntry InitialOrLastWrittenHash { get; set; }
}
