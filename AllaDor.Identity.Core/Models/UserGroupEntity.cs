/*
 * A uniquely named group joining users to roles. GetUserRolesAsync walks from a user into Groups
 * and then into each group's Roles, so a user without groups has no roles.
 */
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;

namespace MibeNex.Identity.Models;

[Index(nameof(Name), IsUnique = true)]
public class UserGroupEntity : Entity, MibeNex.Shared.Interfaces.IEntity<Guid>, IEntityWithLastModified
{
    [Required]
    [StringLength(255)]
    public string Name { get; set; }

    [StringLength(512)]
    public string Description { get; set; }

    public bool IsSystemGenerated { get; set; }

    [Required]
    public DateTimeOffset CreatedOn { get; set; } = DateTimeOffset.Now;
    [Required]
    public DateTimeOffset LastModified { get; set; } = DateTimeOffset.Now;

    public List<UserEntity> Users { get; } = new List<UserEntity>();
    public List<RoleEntity> Roles { get; } = new List<RoleEntity>();
}
