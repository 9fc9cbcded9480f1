/*
 * A consumed refresh token, keyed by a string Id of up to 64 characters, with the times it was
 * consumed and expires.
 */
using MibeNex.Shared.Interfaces;
using System.ComponentModel.DataAnnotations;

namespace MibeNex.Identity.Models;

public class UsedRefreshTokenEntity : IEntity<string>
{
    [Required]
    public DateTimeOffset ConsumedAt { get; set; }

    [Required]
    public DateTimeOffset ExpiresAt { get; set; }

    [Key]
    [StringLength(64)]
    public string Id { get; set; } = string.Empty;
}
