/*
 * A stored user account. Email is required and uniquely indexed, and Status is indexed for lookups
 * by state. Groups links the user to roles.
 */
using MibeNex.Shared.Interfaces;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;

namespace MibeNex.Identity.Models;

[Index(nameof(Email), IsUnique = true)]
[Index(nameof(Status))]
public class UserEntity : Entity, IEntity<Guid>, IEntityWithLastModified
{
    [Required]
    [StringLength(255)]
    [EmailAddress]
    public string Email { get; set; }

    [StringLength(255)]
    public string FirstName { get; set; }

    [StringLength(255)]
    public string LastName { get; set; }

    public string Phone { get; set; }

    /// <summary>
    /// Holds the registration token while Status is Created, and a hash from the password service
    /// after a password is set.
    /// </summary>
    [Required]
    public string PasswordHash { get; set; }

    [Required]
    public UserStatus Status { get; set; }

    public int FailedAuthentications { get; set; }

    [Required]
    public DateTimeOffset CreatedOn { get; set; } = DateTimeOffset.Now;

    [Required]
    public DateTimeOffset LastModified { get; set; } = DateTimeOffset.Now;

    public List<UserGroupEntity> Groups { get; } = [];
}
