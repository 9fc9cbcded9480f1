/*
 * Hands an implementer the EF Core ModelBuilder to configure its own entities.
 */
using Microsoft.EntityFrameworkCore;

namespace MibeNex.Shared.Interfaces;

public interface IModelCreator
{
    void OnModelCreating(ModelBuilder modelBuilder);
}
