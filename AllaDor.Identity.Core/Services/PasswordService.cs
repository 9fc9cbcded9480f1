/*
 * Hashes and verifies passwords with ASP.NET Core Identity's PasswordHasher in its IdentityV3
 * format, and checks a password against configurable rules for length and character classes. One
 * hasher instance is built in the constructor and reused by every method. The hasher is given a
 * single shared placeholder object as its user argument. Two verify methods differ only in whether
 * they report that a stored hash uses outdated settings.
 */
using System.Linq;
using MibeNex.Identity.Core.Models;
using MibeNex.Identity.Interfaces;
using MibeNex.Shared.Interfaces;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Options;

namespace MibeNex.Identity.Services
{
    public class PasswordService : IPasswordService
    {
        /// <summary>
        /// Created once with fixed IdentityV3 options; the hash and verify methods all share it.
        /// </summary>
        private readonly PasswordHasher<object> _passwordHasher;
        /// <summary>
        /// Shared placeholder passed as the hasher's user argument, so hashing and verifying need
        /// no user object.
        /// </summary>
        private static readonly object _invalid = new object();

        public PasswordService()
        {
            // IdentityV3 produces salted PBKDF2 hashes that embed their own parameters, so hashes
            // made under older iteration counts can still be verified.
            var options = new PasswordHasherOptions
            {
                CompatibilityMode = PasswordHasherCompatibilityMode.IdentityV3,
            };

            // Explicitly set up options
            var iPasswordHasherOptionsWrapper = Microsoft.Extensions.Options.Options.Create(options);

            _passwordHasher = new PasswordHasher<object>(iPasswordHasherOptionsWrapper);
        }

        #region Public Methods

        /// <summary>
        /// Hash the given password
        /// </summary>
        /// <param name="password"></param>
        /// <returns></returns>
        public string HashPassword(string password)
        {
            // A random salt is stored in the result, so hashing the same password twice gives two
            // different strings that both verify.
            return _passwordHasher.HashPassword(_invalid, password); // We dont need the user!
        }

        /// <summary>
        /// Verify if the provided password matches the hashed password
        /// </summary>
        /// <param name="hashedPassword"></param>
        /// <param name="providedPassword"></param>
        /// <returns></returns>
        public bool VerifyPassword(string hashedPassword, string providedPassword)
        {
            var passwordVerificationResult = _passwordHasher.VerifyHashedPassword(_invalid, hashedPassword, providedPassword);
            var success = (passwordVerificationResult == PasswordVerificationResult.Success);

            // With IdentityV3 PasswordVerificationResult.SuccessRehashNeeded is returned instead of Success if the PasswordHasherOptions IterationCount changed (someone switches from .Net 8 to .Net 9 for example)
            var successWithRehash = (passwordVerificationResult == PasswordVerificationResult.SuccessRehashNeeded);

            return success || successWithRehash;
        }

        /// <summary>
        /// Verify if the provided password matches the hashed password and check if the current passwordhasher configuration is still up to date
        /// </summary>
        /// <param name="hashedPassword"></param>
        /// <param name="providedPassword"></param>
        /// <returns></returns>
        public PasswordVerifyResult VerifyPasswordWithRehashCheck(string hashedPassword, string providedPassword)
        {
            var passwordVerificationResult = _passwordHasher.VerifyHashedPassword(_invalid, hashedPassword, providedPassword);
            // Any result other than Failed counts as a match, so SuccessRehashNeeded gives (true,
            // true) and Success gives (true, false); callers can rehash and store the password
            // when the second flag is set.
            var success = (passwordVerificationResult != PasswordVerificationResult.Failed);
            var needsRehash = (passwordVerificationResult == PasswordVerificationResult.SuccessRehashNeeded);

            return new PasswordVerifyResult(success, needsRehash);
        }

        /// <summary>
        /// Each enabled rule fails fast in order: length, digit, symbol, lower case, upper case.
        /// Example: "Passw0rd" with minimum 8 and all rules on passes length, digit, lower and
        /// upper checks but has no symbol, so the result is false.
        /// </summary>
        public bool PasswordFulfillsCriteria(string password, PasswordRequirements passwordSettings)
        {
            // Nre entity which holds all the various password settings
            if (string.IsNullOrEmpty(password))
            {
                // Null or empty always fails, whatever the settings, and this runs before
                // passwordSettings is read.
                return false;
            }

            if (password.Length < passwordSettings.MinPasswordLength)
            {
                return false;
            }

            if (passwordSettings.RequiresNumbers)
            {
                if (!password.Any(char.IsDigit))
                {
                    return false;
                }
            }

            if (passwordSettings.RequiresSymbols)
            {
                // A symbol is any character that is neither letter nor digit, so a space or
                // punctuation mark counts.
                if (!password.Any(ch => !char.IsLetterOrDigit(ch)))
                {
                    return false;
                }
            }

            if (passwordSettings.RequiresLowerCaseLetter)
            {
                // char.IsLower and char.IsUpper are Unicode-aware, so accented letters also
                // satisfy these rules.
                if (!password.Any(char.IsLower))
                {
                    return false;
                }
            }

            if (passwordSettings.RequiresUpperCaseLetter)
            {
                if (!password.Any(char.IsUpper))
                {
                    return false;
                }
            }

            return true;
        }

        #endregion Public Methods
    }
}
