using System;
using System.Linq;

namespace Sellevan.Cws.Auth
{
    /// <summary>
    /// Who can sign in, decided from the answer of a credential check alone, so that the rule comes from
    /// one place and not from the module that takes the request.
    /// </summary>
    /// <remarks>
    /// Kept apart from <see cref="SignInService"/> so that it can be tested without a running host.
    /// </remarks>
    public static class SignInRules
    {
        /// <summary>The group whose members may sign in without being administrators.</summary>
        public const string SellevanGroup = "SELLEVAN";

        /// <summary>
        /// True when <paramref name="check"/> should be let in: the account is known AND it is either an
        /// administrator or a member of <see cref="SellevanGroup"/>.
        /// </summary>
        public static bool IsAllowed(CredentialCheck check)
        {
            if (!IsKnownAccount(check))
            {
                return false;
            }

            if (IsAdministrator(check.Access))
            {
                return true;
            }

            // Group names are matched trimmed and case-insensitively; null group entries count as
            // empty.
            return check.Groups.Any(group => string.Equals((group ?? string.Empty).Trim(), SellevanGroup, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>True when the name and password are an account the checking code recognised and gave an access to.</summary>
        public static bool IsKnownAccount(CredentialCheck check)
        {
            return check != null && check.Authenticated && HasAccess(check.Access);
        }

        private static bool HasAccess(string access)
        {
            var name = (access ?? string.Empty).Trim();

            // Empty, "None" and "NoAccess" access names mean the account is not known, whatever
            // Authenticated says.
            return name.Length > 0
                && !string.Equals(name, "None", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(name, "NoAccess", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsAdministrator(string access)
        {
            return string.Equals((access ?? string.Empty).Trim(), "Administrator", StringComparison.OrdinalIgnoreCase);
        }
    }
}
