/*
 * Marks an entity that exposes a settable Id of key type TKey.
 */
namespace MibeNex.Identity.Models;

public interface IEntityWithId<TKey>
{
    TKey Id { get; set; }
}
