using System;

namespace Sellevan.Notifications.Engine.Inbox
{
    /// <summary>
    /// Counts wrong clear codes and locks the panel after too many, so the small set of
    /// valid codes cannot be swept just by trying them in order.
    /// </summary>
    public sealed class ClearCodeGuard
    {
        public const int MaxWrongCodes = 5;

        public static readonly TimeSpan Lockout = TimeSpan.FromMinutes(1);

        public const string LockedMessage = "Too many wrong codes. Try again in a minute.";

        public static string WrongCodeMessage(int triesLeft)
        {
            return "That code is not right. " + triesLeft + (triesLeft == 1 ? " try" : " tries")
                + " left.";
        }

        private readonly object _gate = new object();
        private int _wrongCodes;
        private DateTime _lockedUntil = DateTime.MinValue;

        private readonly Func<DateTime> _clock;

        public ClearCodeGuard(Func<DateTime> clock = null)
        {
            _clock = clock ?? (() => DateTime.Now);
        }

        public bool Locked
        {
            // The lock ends as soon as the clock passes the set time; it needs no reset.
            get { lock (_gate) { return _clock() < _lockedUntil; } }
        }

        public int TriesLeft
        {
            // Counts down from 5 to 1. It reads 5 again after a lockout, since reaching the limit
            // resets the count.
            get { lock (_gate) { return MaxWrongCodes - _wrongCodes; } }
        }

        /// <summary>
        /// A success resets the count of wrong codes; reaching the limit of wrong codes
        /// locks the panel for <see cref="Lockout"/>.
        /// </summary>
        public void Count(ClearOutcome outcome)
        {
            // Any outcome other than Cleared or WrongCode leaves the count unchanged.
            lock (_gate)
            {
                switch (outcome)
                {
                    case ClearOutcome.Cleared:
                        _wrongCodes = 0;
                        break;
                    case ClearOutcome.WrongCode:
                        _wrongCodes++;
                        if (_wrongCodes >= MaxWrongCodes)
                        {
                            // One lockout per burst: the count starts again from zero
                            // once the lock is set.
                            _wrongCodes = 0;
                            // Measured from the fifth wrong code. A wrong code entered while the
                            // panel is locked still counts and would extend the lock.
                            _lockedUntil = _clock() + Lockout;
                        }
                        break;
                }
            }
        }
    }
}
