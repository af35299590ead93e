using System;

namespace Sellevan.Cws.Auth
{
    /// <summary>
    /// How long a sign-in lasts and how long guesses are tolerated.
    /// </summary>
    public class SessionPolicy
    {
        /// <summary>
        /// The two cookie names, one for HTTPS and one for plain HTTP.
        /// </summary>
        public const string CookieName = "sellevan_session";
        /// <summary>
        /// Separate names keep the plain-HTTP cookie from overwriting or being read as the HTTPS
        /// one.
        /// </summary>
        public const string HttpCookieName = "sellevan_session_http";

        /// <summary>Signed out after this long with no request.</summary>
        public TimeSpan IdleTimeout { get; set; } = TimeSpan.FromMinutes(30);

        /// <summary>Signed out this long after signing in, however busy the session has been.</summary>
        public TimeSpan AbsoluteTimeout { get; set; } = TimeSpan.FromHours(8);

        /// <summary>How often a request from a signed-in person is re-signed - and so saved at the browser.</summary>
        public TimeSpan RefreshAfter { get; set; } = TimeSpan.FromMinutes(1);

        /// <summary>
        /// How many wrong passwords may be given for an account within <see cref="FailureWindow"/> before it
        /// is refused for a while.
        /// </summary>
        public int MaxFailures { get; set; } = 2;

        /// <summary>
        /// How long an account is refused after <see cref="MaxFailures"/> wrong passwords.
        /// </summary>
        public TimeSpan FailureCooldown { get; set; } = TimeSpan.FromMinutes(2);

        /// <summary>
        /// How long a failed attempt is remembered for. Outlasts <see cref="FailureCooldown"/>, so a
        /// stretched-out bout that waits between tries is still counted.
        /// </summary>
        public TimeSpan FailureWindow { get; set; } = TimeSpan.FromMinutes(30);

        /// <summary>
        /// How long a sign-in is told to back off for when another into the same account is already in
        /// flight.
        /// </summary>
        public TimeSpan BusyRetry { get; set; } = TimeSpan.FromSeconds(2);
    }
}
