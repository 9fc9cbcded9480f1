/*
 * An exception that carries an AuthErrorCode, with its message taken from a fixed table that maps
 * each code to text.
 */
using System;
using System.Collections.Generic;

namespace MibeNex.Identity.Api.Exceptions;

public class AuthException : Exception
{
    public AuthErrorCode ErrorCode { get; }
    
    /// <summary>
    /// A shared static table; a code missing from it gets the message "unknown".
    /// </summary>
    private static Dictionary<AuthErrorCode, string> messages = new Dictionary<AuthErrorCode, string>()
    {
        {AuthErrorCode.Unknown, "Unknown"},
        {AuthErrorCode.UserNameIsEmpty, "User name is empty"},
        {AuthErrorCode.UserNotExists, "User not found"},
        {AuthErrorCode.InvalidPassword, "Password is invalid"}
    };
    public AuthException(AuthErrorCode errorCode)
        : base(messages.ContainsKey(errorCode) ? messages[errorCode] : "unknown") => ErrorCode = errorCode;
    /// <summary>
    /// Keeps the cause as the inner exception, as the password sign-in does for unexpected
    /// failures.
    /// </summary>
    public AuthException(AuthErrorCode errorCode, Exception innerException)
        : base(messages.ContainsKey(errorCode) ? messages[errorCode] : "unknown", innerException) => ErrorCode = errorCode;
}
