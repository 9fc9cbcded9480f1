/*
 * A uniquely named permission with a required Path of up to 512 characters and an Attributes
 * string map. It belongs to permission sets through the many-to-many PermissionSets list, which
 * mirrors PermissionSetEntity.Permissions.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using MibeNex.Shared.Interfaces;

namespace MibeNex.Identity.Models;

[Index(nameof(Name), IsUnique = true)]
public class PermissionEntity : Entity, IEntity<Guid>, IEntityWithLastModified
{
    [Required]
    [StringLength(255)]
    public string Name { get; set; }

    [StringLength(512)]
    public string Description { get; set; } = default!;

    [Required]
    [StringLength(512)]
    public string Path { get; set; } = default!;

    public Attributes Attributes { get; set; }

    public List<PermissionSetEntity> PermissionSets { get; } = new List<PermissionSetEntity>();

    [Required]
    public DateTimeOffset CreatedOn { get; set; } = DateTimeOffset.Now;
    [Required]
    public DateTimeOffset LastModified { get; set; } = DateTimeOffset.Now;
}
