/*
 * Lets a call through only when the caller holds one of the named permissions. A permission is
 * named by its Guid or by the name of a Guid property of the controller (nameof(EditPermission)).
 * A caller with all rights (a service token) always passes; with no permission named, any
 * signed-in caller passes. Others get 403, and callers who are not signed in 401.
 */
using Alvezo.MibeNex.Sdk.Interfaces;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace MibeNex.Identity.Api.Filters;

/// <summary>
/// The kind of a named permission.
/// </summary>
public enum PermissionType
{
    Admin,
    Property,
    Local,
    Configuration
}

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
public class AuthorizePermissionAttribute : Attribute, IAsyncActionFilter
{
    public AuthorizePermissionAttribute() : this([], [])
    {
    }

    public AuthorizePermissionAttribute(string permission, PermissionType type = PermissionType.Admin) : this([permission], [type])
    {
    }

    public AuthorizePermissionAttribute(string[] permissions, PermissionType[] types)
    {
        Permissions = permissions;
        Types = types;
    }

    public string[] Permissions { get; }

    public PermissionType[] Types { get; }

    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        if (context.HttpContext.User.Identity?.IsAuthenticated != true)
        {
            context.Result = new UnauthorizedResult();
            return;
        }
        if (Permissions.Length > 0)
        {
            var profile = await context.HttpContext.RequestServices.GetRequiredService<ICallerPermissionProfileService>()
                .GetCallerPermissionProfileAsync(context.HttpContext.Request);
            if (!profile.HasAll && !Permissions.Select(p => Resolve(p, context.Controller)).Any(profile.Permissions.Contains))
            {
                context.Result = new StatusCodeResult(StatusCodes.Status403Forbidden);
                return;
            }
        }
        await next();
    }

    private static Guid Resolve(string permission, object controller)
    {
        if (Guid.TryParse(permission, out var id))
            return id;
        return controller.GetType().GetProperty(permission)?.GetValue(controller) as Guid?
            ?? throw new InvalidOperationException($"{controller.GetType().Name} has no Guid property {permission}.");
    }
}
