/*
 * Keeps each account's failure count in a dictionary for the life of the process, guarded by a
 * lock on that dictionary. Recording sweeps out stale entries, bumps the count, and evicts the
 * oldest entries past a cap. FileFailureStore uses the overload that takes a starting count as its
 * fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace Sellevan.Cws.Auth
{
    /// <summary>
    /// Failed sign-ins, for as long as the module runs and no longer.
    /// </summary>
    public class MemoryFailureStore : IFailureStore
    {
        private readonly TimeSpan _keepFor;
        private readonly int _maxEntries;

        private readonly Dictionary<string, FailureRecord> _failures
            = new Dictionary<string, FailureRecord>();

        public MemoryFailureStore(TimeSpan? keepFor = null, int maxEntries = 1000)
        {
            _keepFor = keepFor ?? new SessionPolicy().FailureWindow;
            _maxEntries = maxEntries;
        }

        public DateTime? LastFailure(string account)
        {
            lock (_failures)
            {
                return _failures.TryGetValue(account, out var failure) ? (DateTime?)failure.Time : null;
            }
        }

        public int FailureCount(string account)
        {
            lock (_failures)
            {
                return _failures.TryGetValue(account, out var failure) ? failure.Count : 0;
            }
        }

        public void RecordFailure(string account, DateTime time)
        {
            RecordFailure(account, time, 0);
        }

        internal int RecordFailure(string account, DateTime time, int countBefore)
        {
            lock (_failures)
            {
                // Every account's stale entries are swept on each record, not on read.
                var stale = _failures.Where(f => f.Value.Time < time - _keepFor).Select(f => f.Key).ToList();

                foreach (var key in stale)
                {
                    _failures.Remove(key);
                }

                // The sweep leaves any held count inside the window. The new count is one more
                // than the larger of it and countBefore: held 2 with 0 gives 3, and nothing held
                // with 4 gives 5.
                var count = Math.Max(_failures.TryGetValue(account, out var earlier) ? earlier.Count : 0, countBefore) + 1;

                _failures[account] = new FailureRecord(time, count);

                // Past the cap, the entry with the earliest failure time is evicted, one at a
                // time.
                while (_failures.Count > _maxEntries)
                {
                    _failures.Remove(_failures.OrderBy(f => f.Value.Time).First().Key);
                }

                return count;
            }
        }

        public void Clear(string account)
        {
            lock (_failures)
            {
                _failures.Remove(account);
            }
        }
    }
}
