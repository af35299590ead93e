using System;

namespace Sellevan.Cws.Auth
{
    /// <summary>Tracks failed sign-in attempts per account.</summary>
    public interface IFailureStore
    {
        /// <summary>When the most recent failure was recorded, or null.</summary>
        DateTime? LastFailure(string account);

        /// <summary>The running count of failures for the account.</summary>
        int FailureCount(string account);

        /// <summary>Record a single failed attempt at <paramref name="time"/>.</summary>
        void RecordFailure(string account, DateTime time);

        /// <summary>Forget all failures for the account.</summary>
        void Clear(string account);
    }
}
