using System;

namespace Sellevan.Cws.Auth
{
    /// <summary>
    /// When an account last failed to sign in, and how many times in a row.
    /// </summary>
    internal class FailureRecord
    {
        public FailureRecord(DateTime time, int count)
        {
            Time = time;
            Count = count;
        }

        public DateTime Time { get; }

        public int Count { get; }
    }
}
