/*
 * A uniquely named role linking user groups to permission sets and resource groups. UserService
 * reaches roles only from a user's groups, through UserGroupEntity.Roles. Description is capped at
 * 512 characters and Name at 255.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using MibeNex.Shared.Interfaces;

namespace MibeNex.Identity.Models;

[Index(nameof(Name), IsUnique = true)]
public class RoleEntity : Entity, IEntity<Guid>, IEntityWithLastModified
{
    [Required]
    [StringLength(255)]
    public string Name { get; set; }

    [StringLength(512)]
    public string Description { get; set; }

    public bool IsSystemGenerated { get; set; }

    public List<UserGroupEntity> Groups { get; } = new List<UserGroupEntity>();

    public List<PermissionSetEntity> PermissionSets { get; } = new List<PermissionSetEntity>();

    public List<ResourceGroupEntity> ResourceGroups { get; } = new List<ResourceGroupEntity>();

    [Required]
    public DateTimeOffset CreatedOn { get; set; } = DateTimeOffset.Now;
    [Required]
    public DateTimeOffset LastModified { get; set; } = DateTimeOffset.Now;
}
