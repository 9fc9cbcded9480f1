/*
 * Marks an entity that carries a settable last-modified timestamp with offset.
 */
namespace MibeNex.Identity.Models;

public interface IEntityWithLastModified
{
    DateTimeOffset LastModified { get; set; }
}
