/*
 * Declares the permission IDs required to edit and to view items.
 */
using System;

namespace MibeNex.Identity.Api.Interfaces
{
    public interface IHasPermissions
    {
        Guid EditPermission { get; }
        Guid ViewPermission { get; }
    }
}
