using System;

namespace Sellevan.Cws.Auth
{
    /// <summary>
    /// What <see cref="SignInService.SignIn"/> decided, in a form a module can put straight onto its answer.
    /// </summary>
    public class SignInResult
    {
        public SignInResult(SignInOutcome outcome, SessionClaims claims = null, string token = null, TimeSpan? retryAfter = null, int? attemptsLeft = null)
        {
            Outcome = outcome;
            Claims = claims;
            Token = token;
            RetryAfter = retryAfter;
            AttemptsLeft = attemptsLeft;
        }

        public SignInOutcome Outcome { get; }

        /// <summary>The session behind <see cref="Token"/>, when one was made.</summary>
        public SessionClaims Claims { get; }

        /// <summary>The value to send back as the session cookie - present only when <see cref="Outcome"/> is <see cref="SignInOutcome.SignedIn"/>.</summary>
        public string Token { get; }

        /// <summary>How long the caller is asked to wait, where the outcome says to - otherwise <c>null</c>.</summary>
        public TimeSpan? RetryAfter { get; }

        /// <summary>
        /// How many MORE wrong passwords the account will be given before it is locked, where that is how to
        /// put it - otherwise <c>null</c>.
        /// </summary>
        public int? AttemptsLeft { get; }

        /// <summary>The HTTP status a module should answer with.</summary>
        public int StatusCode
        {
            get
            {
                // Unavailable and any outcome not listed map to 500.
                switch (Outcome)
                {
                    case SignInOutcome.SignedIn:

                        return 200;

                    case SignInOutcome.BadRequest:

                        return 400;

                    case SignInOutcome.Invalid:

                        return 401;

                    // A right password without permission gets 403, not 401, so the form can tell
                    // the two apart.
                    case SignInOutcome.NotAllowed:
                    case SignInOutcome.HttpsRequired:

                        return 403;

                    case SignInOutcome.Locked:
                    case SignInOutcome.Busy:

                        // Both lockout and a concurrent attempt answer 429; RetryAfter says how
                        // long to wait.
                        return 429;

                    default:

                        return 500;
                }
            }
        }

        /// <summary>
        /// The reason a failure is sent back as - what the sign-in form switches its message on.
        /// </summary>
        public string Reason
        {
            get
            {
                switch (Outcome)
                {
                    case SignInOutcome.SignedIn:

                        return null;

                    case SignInOutcome.BadRequest:

                        return "bad-request";

                    case SignInOutcome.Invalid:

                        return "invalid";

                    case SignInOutcome.NotAllowed:

                        return "not-allowed";

                    case SignInOutcome.HttpsRequired:

                        return "https-required";

                    case SignInOutcome.Locked:

                        return "locked";

                    case SignInOutcome.Busy:

                        return "busy";

                    default:

                        return "unavailable";
                }
            }
        }
    }

    /// <summary>
    /// What a request's session cookie amounts to.
    /// </summary>
    /// <remarks>
    /// The claims are returned even when <see cref="RefreshedToken"/> is present, because the caller still
    /// needs to know WHOSE access to check against.
    /// </remarks>
    public class SessionState
    {
        public SessionState(SessionClaims claims, string refreshedToken)
        {
            Claims = claims;
            RefreshedToken = refreshedToken;
        }

        public SessionClaims Claims { get; }

        /// <summary>
        /// A fresh cookie to send back, once <see cref="SessionPolicy.RefreshAfter"/> has passed since the
        /// session was last seen - or <c>null</c> before then, so that not every request comes with a
        /// Set-Cookie.
        /// </summary>
        public string RefreshedToken { get; }
    }
}
