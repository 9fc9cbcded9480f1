/*
 * Lists reasons an authentication attempt fails, with Unknown as the default.
 */
using Microsoft.AspNetCore.Http;

namespace MibeNex.Identity.Api.Exceptions
{
    public enum AuthErrorCode
    {
        Unknown,
        UserNameIsEmpty,
        UserNotExists,
        InvalidPassword
    }
}
