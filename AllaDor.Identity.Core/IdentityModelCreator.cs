/*
 * Maps what the identity entities hold that EF Core can't store as it is: a permission's
 * Attributes map is kept as one JSON text column, compared by its entries.
 */
using System.Text.Json;
using MibeNex.Shared.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace MibeNex.Identity.Models;

public class IdentityModelCreator : IModelCreator
{
    public void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<PermissionEntity>()
            .Property(p => p.Attributes)
            .HasConversion(
                attributes => JsonSerializer.Serialize(attributes, (JsonSerializerOptions?)null),
                json => JsonSerializer.Deserialize<Attributes>(json, (JsonSerializerOptions?)null) ?? new Attributes(),
                new ValueComparer<Attributes>(
                    (a, b) => a == null ? b == null : b != null && a.Count == b.Count && !a.Except(b).Any(),
                    a => a.Aggregate(0, (hash, entry) => hash ^ HashCode.Combine(entry.Key, entry.Value)),
                    a => new Attributes(a)))
            .IsRequired(false);
    }
}
