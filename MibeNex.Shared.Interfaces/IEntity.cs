/*
 * Gives each stored entity a settable identifier of its own key type.
 */
namespace MibeNex.Shared.Interfaces;

public interface IEntity<TID>
{
    TID Id { get; set; }
}
