/*
 * Holds the hash that the callback handler reads before it converts a batch and writes back
 * afterwards, so the next batch links to the last entry.
 */
using Alvezo.Modules.Feature.Audit.Server.Interfaces;
using Alvezo.Shared.Modules.Feature.Audit.Common;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;

namespace Alvezo.Modules.Feature.Audit.Server;

public class InitialAuditHash : IInitialAuditHash
{
    private AuditHashChainEntry? _initialHash;
    private readonly ILogger<InitialAuditHash> _logger;
    public InitialAuditHash(ILogger<InitialAuditHash> logger)
    {
        _logger = logger;
    }

    public AuditHashChainEntry InitialOrLastWrittenHash
    {
        get
        {
            // Until a value is set, the getter logs an error and returns a new entry rather than
            // null.
            if (_initialHash == null)
            {
                _logger.LogError("Initial or previous hash is not set. Returning empty hash.");
                // In this example, we just return a hash of an empty string.
                return new(String.Empty);
            }

            return _initialHash;
        }
        set => _initialHash = value;
    }
}
