/*
 * Password hashing, checking and policy contract. HashPassword produces the stored value,
 * VerifyPassword compares a plain password against it, and VerifyPasswordWithRehashCheck also
 * reports whether the stored hash should be replaced.
 */
using MibeNex.Identity.Core.Models;

namespace MibeNex.Identity.Interfaces;

public interface IPasswordService
{
    /// <summary>
    /// Hashed a password with a secure hash algorith and the iteration/complextity count included in the hash
    /// </summary>
    /// <param name="password"></param>
    /// <returns>Hashed password</returns>
    string HashPassword(string password);

    /// <summary>
    /// Verify if a providedPassword is the same as a passed hashed password
    /// </summary>
    /// <param name="hashedPassword"></param>
    /// <param name="providedPassword"></param>
    /// <returns>returns true if hashs were the same</returns>
    bool VerifyPassword(string hashedPassword, string providedPassword);

    /// <summary>
    /// To upgrade securitiness, if a hash must be rehashed cause of complexity change, ..., provide information if a rehashed is needed
    /// </summary>
    /// <param name="hashedPassword"></param>
    /// <param name="providedPassword"></param>
    /// <returns>Returns if password is correct, and if a rehash is needed</returns>
    PasswordVerifyResult VerifyPasswordWithRehashCheck(string hashedPassword, string providedPassword);

    /// <summary>
    /// Can be used to check new passwords if they fulfil password policy, to ensure a save hash with a given password policy
    /// </summary>
    /// <param name="password"></param>
    /// <param name="passwordSettings"></param>
    /// <returns>Retruns false if one criteria is not fullfilled</returns>
    bool PasswordFulfillsCriteria(string password, PasswordRequirements passwordSettings);
}
