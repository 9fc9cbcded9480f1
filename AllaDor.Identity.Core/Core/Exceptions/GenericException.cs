/*
 * Exceptions that carry an ErrorCodes value alongside their message. NotFoundException and
 * ValidationException fix that code, and NotFoundException builds its message from the entity name
 * and key.
 */
namespace MibeNex.Identity.Core.Exceptions;

public class GenericException : Exception
{
    public ErrorCodes ErrorCode { get; }

    public GenericException(ErrorCodes errorCode, string message) : base(message)
    {
        ErrorCode = errorCode;
    }
}

public class NotFoundException : GenericException
{
    public NotFoundException(string name, object key)
        : base(ErrorCodes.NotFound, $"Entity \"{name}\" ({key}) not found.")
    {
    }
}

public class ValidationException : GenericException
{
    public ValidationException(string message)
        : base(ErrorCodes.Validation, message)
    {
    }
}
