/*
 * Links a resource, given only by its Guid ResourceId rather than a navigation, to a parent
 * resource group. ResourceId is indexed, and Name is kept alongside.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;

namespace MibeNex.Identity.Models;

[Index(nameof(ResourceId))]
public class AssignedResourceEntity : Entity, MibeNex.Shared.Interfaces.IEntity<Guid>
{
    /// <summary>
    /// <para>Reference to Resource</para>
    /// </summary>
    [Required]
    public Guid ResourceId { get; set; }

    /// <summary>
    /// <para>Name of Resource for debuging</para>
    /// </summary>
    [Required]
    [StringLength(255)]
    public string Name { get; set; } = default!;

    /// <summary>
    /// <para>Reference to parent ResourceGroup</para>
    /// </summary>
    public ResourceGroupEntity? ResourceGroup { get; set; }
}
