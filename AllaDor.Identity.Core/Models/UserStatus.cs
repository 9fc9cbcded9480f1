/*
 * Account states of a user, each with a fixed numeric value.
 */
namespace MibeNex.Identity.Models;

public enum UserStatus
{
    Created = 0,
    Registered = 1,
    Expired = 2
}
