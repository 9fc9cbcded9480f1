/*
 * Base class giving entities a Guid primary key named Id.
 */
using System.ComponentModel.DataAnnotations;

namespace MibeNex.Identity.Models
{
    public class Entity : IEntityWithId<System.Guid>
    {
        [Key]
        public Guid Id { get; set; }
    }
}
