/*
 * A uniquely named set of permissions, tied to roles. Roles and Permissions form many-to-many
 * links with RoleEntity.PermissionSets and PermissionEntity.PermissionSets. Both lists are
 * get-only, so callers change their contents rather than replacing them.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using MibeNex.Shared.Interfaces;

namespace MibeNex.Identity.Models
{
    [Index(nameof(Name), IsUnique = true)]
    public class PermissionSetEntity : Entity, IEntity<Guid>, IEntityWithLastModified
    {
        [Required]
        [StringLength(255)]
        public string Name { get; set; }

        [StringLength(512)]
        public string Description { get; set; }

        public bool IsSystemGenerated { get; set; }

        public List<RoleEntity> Roles { get; } = new List<RoleEntity>();

        public List<PermissionEntity> Permissions { get; } = new List<PermissionEntity>();

        [Required]
        public DateTimeOffset CreatedOn { get; set; } = DateTimeOffset.Now;
        [Required]
        public DateTimeOffset LastModified { get; set; } = DateTimeOffset.Now;
    }
}
