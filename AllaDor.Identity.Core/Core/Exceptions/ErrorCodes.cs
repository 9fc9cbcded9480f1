/*
 * Codes carried by GenericException. NotFoundException uses NotFound and ValidationException uses
 * Validation, while Unknown is -1, apart from the positive codes.
 */
namespace MibeNex.Identity.Core.Exceptions;

public enum ErrorCodes
{
    /// <summary>
    /// Unknow -> no error mapping planed
    /// </summary>
    Unknown = -1,
    /// <summary>
    /// Requested entity/entities could not be found
    /// </summary>
    NotFound = 1,
    /// <summary>
    /// Validation of given entity/entities failed. Something went wrong during creating/updating a particular entity.
    /// </summary>
    Validation = 2
}
