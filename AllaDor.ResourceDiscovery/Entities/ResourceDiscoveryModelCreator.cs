/*
 * Sets up the two relationships between resources and their relationship rows, each keyed by a
 * different foreign key. Removing a resource also removes the rows where it is the child. Removing
 * a resource is refused while rows still name it as parent.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

using MibeNex.Shared.Interfaces;
using MibeNex.ResourceDiscovery.Entities;

namespace AllaDor.ResourceDiscovery.Entities;

/// <summary>
/// Configures the ResourceDiscovery entity model.
///
/// GenericResourceEntity is linked to other resources through ResourceRelationshipEntity:
///   - ParentRelationships is matched by ResourceRelationshipEntity.Child (ChildId), removed together with the child
///   - ChildRelationships is matched by ResourceRelationshipEntity.Parent (ParentId), deleting the parent is restricted
/// </summary>
public class ResourceDiscoveryModelCreator : IModelCreator
{
    public void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<GenericResourceEntity>(entity =>
        {
            // Cascade means that when a resource is deleted, every relationship row whose ChildId
            // points at it is deleted with it.
            entity.HasMany(e => e.ParentRelationships)
                .WithOne(r => r.Child)
                .HasForeignKey(r => r.ChildId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<ResourceRelationshipEntity>(entity =>
        {
            // Restrict makes deleting a resource fail while any row still uses it as ParentId, so
            // those rows must be removed first.
            entity.HasOne(r => r.Parent)
                .WithMany(e => e.ChildRelationships)
                .HasForeignKey(r => r.ParentId)
                .OnDelete(DeleteBehavior.Restrict);
        });
    }
}
