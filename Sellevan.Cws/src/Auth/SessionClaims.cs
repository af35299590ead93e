using System;

namespace Sellevan.Cws.Auth
{
    /// <summary>
    /// What a session cookie records about the person who signed in.
    /// </summary>
    /// <remarks>
    /// Kept apart from the SELLEVAN's own types so that the code that decides whether someone is let in -
    /// <see cref="SignInService"/>, <see cref="SessionToken"/> - can be compiled and exercised without the
    /// SELLEVAN's assemblies to hand.
    /// </remarks>
    public class SessionClaims
    {
        public SessionClaims(string user, string access, DateTime issuedAt, DateTime lastSeen)
        {
            User = user;
            Access = access;
            IssuedAt = issuedAt;
            LastSeen = lastSeen;
        }

        /// <summary>The account's name as the user typed it.</summary>
        public string User { get; }

        /// <summary>The access the account carried when it signed in.</summary>
        public string Access { get; }

        /// <summary>When the cookie was first issued.</summary>
        public DateTime IssuedAt { get; }

        /// <summary>When the cookie was last presented to this module.</summary>
        public DateTime LastSeen { get; }

        /// <summary>
        /// The earlier of the two limits - a session is dead when it is idle for too long <i>or</i> too old,
        /// whichever comes first.
        /// </summary>
        public DateTime ExpiresAt(SessionPolicy policy)
        {
            // Example with 30-minute idle and 8-hour age: issued 09:00, last seen 16:50 gives idle
            // expiry 17:20 and age expiry 17:00, so 17:00.
            var byIdle = LastSeen + policy.IdleTimeout;
            var byAge = IssuedAt + policy.AbsoluteTimeout;

            return byIdle < byAge ? byIdle : byAge;
        }
    }
}
