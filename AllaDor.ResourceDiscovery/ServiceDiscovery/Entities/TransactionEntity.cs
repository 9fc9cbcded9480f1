/*
 * Pairs a Root string with an integer last transaction number, keyed by a Guid.
 */
using System;
using MibeNex.Shared.Interfaces;

namespace MibeNex.ServiceDiscovery.Entities;

/// <summary>
/// Transaction entity
/// </summary>
public class TransactionEntity : IEntity<Guid>
{
    public int LastTransactionId { get; set; }
    public Guid Id { get; set; }

    public string Root { get; set; } = string.Empty;
}
