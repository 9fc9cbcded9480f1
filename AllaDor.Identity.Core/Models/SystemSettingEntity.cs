/*
 * A setting row keyed by a string Id of up to 255 characters. GetPasswordRequirementsAsync treats
 * a null Value like a missing row and uses its default.
 */
using MibeNex.Shared.Interfaces;
using System.ComponentModel.DataAnnotations;

namespace MibeNex.Identity.Models
{
    public class SystemSettingEntity : IEntity<string>, IEntityWithLastModified
    {
        [Key]
        [StringLength(255)]
        public string Id { get; set; }

        public string? Value { get; set; }

        [Required]
        public DateTimeOffset CreatedOn { get; set; } = DateTimeOffset.Now;
        [Required]
        public DateTimeOffset LastModified { get; set; } = DateTimeOffset.Now;
    }
}
