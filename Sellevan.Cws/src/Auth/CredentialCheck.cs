using System.Collections.Generic;

namespace Sellevan.Cws.Auth
{
    /// <summary>
    /// The answer from a place that knows how to check a user name and password.
    /// </summary>
    /// <remarks>
    /// It carries the account's access as a plain name rather than as the access types the PImage code uses,
    /// so that the code which lets a user in can be compiled and tested without a running host. Mapping the
    /// answer onto an access type is the adapter's business.
    /// </remarks>
    public class CredentialCheck
    {
        public CredentialCheck(bool authenticated, string access, IEnumerable<string> groups)
        {
            Authenticated = authenticated;
            Access = access;
            // A null list of groups becomes empty, so Groups is never null.
            Groups = groups ?? new string[0];
        }

        /// <summary>True when the user name and password were accepted.</summary>
        public bool Authenticated { get; }

        /// <summary>The access the account is given, for example <c>Administrator</c> or <c>User</c>.</summary>
        public string Access { get; }

        /// <summary>The name of every group the account belongs to.</summary>
        public IEnumerable<string> Groups { get; }
    }
}
