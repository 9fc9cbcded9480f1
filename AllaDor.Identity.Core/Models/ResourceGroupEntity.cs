/*
 * A uniquely named group of assigned resources that is linked to roles. It also stores a
 * HasAllResources flag. Resources holds the AssignedResourceEntity rows whose ResourceGroup points
 * back to this group.
 */
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using MibeNex.Shared.Interfaces;

namespace MibeNex.Identity.Models;

[Index(nameof(Name), IsUnique = true)]
public class ResourceGroupEntity : Entity, IEntity<Guid>, IEntityWithLastModified
{
    [Required]
    [StringLength(255)]
    public string Name { get; set; }

    [StringLength(512)]
    public string Description { get; set; }

    public bool HasAllResources { get; set; }

    public bool IsSystemGenerated { get; set; }

    [Required]
    public DateTimeOffset CreatedOn { get; set; } = DateTimeOffset.Now;
    [Required]
    public DateTimeOffset LastModified { get; set; } = DateTimeOffset.Now;

    public List<RoleEntity> Roles { get; } = new List<RoleEntity>();
    public List<AssignedResourceEntity> Resources { get; } = new List<AssignedResourceEntity>();
}
