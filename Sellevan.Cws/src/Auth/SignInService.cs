using System;
using System.Collections.Generic;

namespace Sellevan.Cws.Auth
{
    /// <summary>
    /// Signing in and reading sessions, with the protections a guessable password needs.
    /// </summary>
    public class SignInService
    {
        private readonly ICredentialValidator _validator;
        private readonly IFailureStore _failures;
        private readonly SessionToken _token;
        private readonly Func<DateTime> _now;
        private readonly HashSet<string> _inFlight = new HashSet<string>();

        /// <param name="key">The HMAC key for the cookies - see <see cref="SessionKeyFile"/>.</param>
        /// <param name="validator">Who answers whether a name and password are right.</param>
        /// <param name="failures">Where failed attempts are counted.</param>
        /// <param name="policy">How long a session lasts, and the tolerance for guessing.</param>
        /// <param name="now">Overridden from the tests, so that an eight-hour session can be made to expire now.</param>
        public SignInService(byte[] key, ICredentialValidator validator, IFailureStore failures
            , SessionPolicy policy = null, Func<DateTime> now = null)
        {
            _token = new SessionToken(key);
            _validator = validator;
            _failures = failures;
            Policy = policy ?? new SessionPolicy();
            _now = now ?? (() => DateTime.UtcNow);
        }

        public SessionPolicy Policy { get; }

        /// <summary>
        /// Checks a sign-in and, when it is right, returns a cookie value for the caller to send back.
        ///
        /// <para>
        /// Who is let in is decided by <see cref="SignInRules"/>.
        /// </para>
        /// </summary>
        /// <param name="isSecure">
        /// Whether the request arrived over HTTPS; a sign-in that did not is refused.
        /// </param>
        public SignInResult SignIn(string user, string password, bool isSecure)
        {
            if (!isSecure)
            {
                return new SignInResult(SignInOutcome.HttpsRequired);
            }

            // Surrounding spaces are dropped from the name but never from the password.
            user = (user ?? string.Empty).Trim();

            if (user.Length == 0 || string.IsNullOrEmpty(password))
            {
                return new SignInResult(SignInOutcome.BadRequest);
            }

            // "Admin" and "admin" are one account - and one count of failures.
            var account = user.ToLowerInvariant();
            var now = _now();

            // Counted in the store rather than against the clock alone, so that a restart does not clear a
            // lockout.
            var lastFailure = _failures.LastFailure(account);
            // Failures older than the window count as zero, even if the store still holds them.
            var consecutive = lastFailure != null && now < lastFailure.Value + Policy.FailureWindow
                ? _failures.FailureCount(account) : 0;

            // Example with MaxFailures 2, cooldown 2 minutes: a second failure at 10:00 locks
            // until 10:02, with RetryAfter of the time still left.
            if (consecutive >= Policy.MaxFailures && now < lastFailure.Value + Policy.FailureCooldown)
            {
                return new SignInResult(SignInOutcome.Locked, retryAfter: (lastFailure.Value + Policy.FailureCooldown) - now);
            }

            // Only one comparison of an account's password at a time; a second is told to wait.
            lock (_inFlight)
            {
                // Add returns false when the account is already present, so only the first
                // concurrent attempt proceeds.
                if (!_inFlight.Add(account))
                {
                    return new SignInResult(SignInOutcome.Busy, retryAfter: Policy.BusyRetry);
                }
            }

            // The finally below always releases the account, including after the Unavailable
            // return.
            try
            {
                CredentialCheck check;

                try
                {
                    check = _validator.Validate(user, password);
                }
                catch (Exception)
                {
                    // A validator that fails is neither a right nor a wrong password.
                    return new SignInResult(SignInOutcome.Unavailable);
                }

                if (!SignInRules.IsKnownAccount(check))
                {
                    // An unknown account is counted too - on the same count, so that guessed names and
                    // guessed passwords are stopped by the same limit.
                    _failures.RecordFailure(account, _now());

                    // Example with MaxFailures 2: the first failure leaves 1 attempt, the second
                    // 0; the count never goes negative.
                    return new SignInResult(SignInOutcome.Invalid, attemptsLeft: Math.Max(0, Policy.MaxFailures - (consecutive + 1)));
                }

                // The password was right, so the count is cleared before the access test.
                _failures.Clear(account);

                if (!SignInRules.IsAllowed(check))
                {
                    // The password WAS right - the account is just not one this API signs people into.
                    return new SignInResult(SignInOutcome.NotAllowed);
                }

                var moment = _now();
                // Access is stored trimmed, while the user name keeps the casing typed.
                var claims = new SessionClaims(user, check.Access.Trim(), moment, moment);

                return new SignInResult(SignInOutcome.SignedIn, claims, _token.Sign(claims));
            }
            finally
            {
                lock (_inFlight)
                {
                    _inFlight.Remove(account);
                }
            }
        }

        /// <summary>
        /// The session in a cookie value, and whether it is still asking to be kept.
        /// </summary>
        public SessionState ReadSession(string cookie)
        {
            var claims = _token.Read(cookie);

            if (claims == null)
            {
                return null;
            }

            var now = _now();

            // A cookie dated after now would otherwise push its own expiry into the future; holding its
            // times to the present cuts the expiry back to the idle window.
            if (claims.IssuedAt > now || claims.LastSeen > now)
            {
                // Only a time later than now is pulled back; an earlier one is kept.
                claims = new SessionClaims(claims.User, claims.Access, Min(claims.IssuedAt, now), Min(claims.LastSeen, now));
            }

            // Expiry is inclusive, so a session is dead at the exact expiry moment.
            if (now >= claims.ExpiresAt(Policy))
            {
                return null;
            }

            // Re-signed only every minute or so - not per request.
            if (now - claims.LastSeen < Policy.RefreshAfter)
            {
                return new SessionState(claims, null);
            }

            // Only LastSeen moves; IssuedAt is kept so the absolute limit still applies after
            // refreshes.
            var refreshed = new SessionClaims(claims.User, claims.Access, claims.IssuedAt, now);

            return new SessionState(refreshed, _token.Sign(refreshed));
        }

        private static DateTime Min(DateTime a, DateTime b)
        {
            return a < b ? a : b;
        }
    }
}
