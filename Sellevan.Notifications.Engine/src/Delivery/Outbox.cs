using System;
using System.Collections.Generic;
using System.Linq;
using Sellevan.Notifications.Engine.Messages;
using Sellevan.Notifications.Engine.Settings;

namespace Sellevan.Notifications.Engine.Delivery
{
    /// <summary>
    /// How sending out works.
    /// 
    /// A message plus its deliveries is turned into one job per destination. Jobs
    /// wait in the outbox until they are due, then they are taken and sent.
    /// 
    /// Three things happen on the way:
    ///   * quiet hours  - a job that falls in quiet hours waits until they end;
    ///   * repeats      - a job for the same thing as one sent a moment ago is thrown
    ///                    away rather than sent twice;
    ///   * retries      - a job whose send failed is tried again later, a few times,
    ///                    and every attempt is written to the send log.
    /// </summary>
    public sealed class OutboxOptions
    {
        /// <summary>How many times a send is tried before it is given up on.</summary>
        public int MaxAttempts { get; set; } = 4;

        /// <summary>
        /// How long to wait before the next try. One entry per retry; past the end of
        /// the list the last value is used.
        /// </summary>
        public TimeSpan[] Backoff { get; set; } = new[]
        {
            TimeSpan.FromSeconds(30),
            TimeSpan.FromMinutes(2),
            TimeSpan.FromMinutes(10)
        };

        /// <summary>
        /// The most messages a service is sent in a minute (messages per minute).
        /// </summary>
        public IDictionary<ChannelKind, int> PerMinute { get; set; } = new Dictionary<ChannelKind, int>
        {
            { ChannelKind.Email, 20 },
            { ChannelKind.Pushover, 30 },
            { ChannelKind.Webhook, 60 },
            { ChannelKind.Ntfy, 30 }
        };

        /// <summary>
        /// Most messages waiting to go out at once. Past this the oldest waiting one is
        /// dropped rather than letting memory grow without limit.
        /// </summary>
        public int MaxPending { get; set; } = 500;

        /// <summary>How many send results to keep in the send log.</summary>
        public int LogSize { get; set; } = 200;
    }

    /// <summary>
    /// Holds pending jobs, the send log, per-channel rate windows and the last-sent times for
    /// repeat keys. Every public member takes _gate, so all of that state changes under one lock.
    /// </summary>
    public sealed class Outbox
    {
        private readonly OutboxOptions _options;
        private readonly object _gate = new object();

        // Waiting to go out, plus every try - failed, sent, held back - for the send log.
        private readonly List<OutboxJob> _pending = new List<OutboxJob>();
        private readonly LinkedList<SendLogEntry> _log = new LinkedList<SendLogEntry>();

        // When each channel last sent something, for the rate limit.
        private readonly Dictionary<ChannelKind, Queue<DateTime>> _recent =
            new Dictionary<ChannelKind, Queue<DateTime>>();

        // When each exact (tag, channel, destination, wording) group last sent something,
        // for repeat protection.
        private readonly Dictionary<string, DateTime> _lastSentByRepeatKey =
            new Dictionary<string, DateTime>(StringComparer.Ordinal);

        /// <summary>
        /// Ids grow with every job enqueued and are never reused. They break ties between jobs that
        /// have the same Due or Queued time, so the order stays stable.
        /// </summary>
        private long _nextId = 1;

        /// <summary>
        /// A null options argument gives the defaults: 4 attempts, 500 pending jobs and 200 log
        /// entries.
        /// </summary>
        public Outbox(OutboxOptions options = null)
        {
            _options = options ?? new OutboxOptions();
        }

        /// <summary>How many messages are waiting to go out.</summary>
        public int PendingCount { get { lock (_gate) return _pending.Count; } }

        /// <summary>
        /// A copy of the send log, newest first.
        /// 
        /// The log lives in memory, bounded by <see cref="OutboxOptions.LogSize"/>.
        /// </summary>
        public IList<SendLogEntry> Log()
        {
            // Entries are added at the front, so this copy is already newest first.
            lock (_gate) return _log.ToList();
        }

        /// <summary>The messages waiting to go out, in the order they are due.</summary>
        public IList<OutboxJob> Pending()
        {
            lock (_gate) return _pending.OrderBy(j => j.Due).ToList();
        }

        /// <summary>When the next waiting job is due, or null if nothing is waiting.</summary>
        public DateTime? NextDue()
        {
            lock (_gate) return _pending.Count == 0 ? (DateTime?)null : _pending.Min(j => j.Due);
        }

        /// <summary>
        /// Put a message's deliveries into the outbox.
        /// 
        /// <paramref name="what"/> is the short description written to the log.
        /// </summary>
        public IList<OutboxJob> Enqueue(DeliveryPlan plan, string what, DateTime now, TimeSpan repeatWindow)
        {
            var queued = new List<OutboxJob>();
            lock (_gate)
            {
                foreach (var delivery in plan.Deliveries)
                {
                    // The key is null for an untagged message, which skips both the repeat check
                    // and the replacement of stale jobs below.
                    var repeatKey = RepeatKey(plan.Message, delivery);

                    if (repeatKey != null)
                    {
                        // A zero or negative window turns off suppression. Only a send that
                        // succeeded sets lastSent, so a job that is still waiting or has failed
                        // never blocks a repeat.
                        if (repeatWindow > TimeSpan.Zero &&
                            _lastSentByRepeatKey.TryGetValue(repeatKey, out var lastSent) &&
                            now - lastSent < repeatWindow)
                        {
                            Write(now, what, delivery, "repeat", "The same message was sent " + Ago(now - lastSent) + " ago.", 0);
                            continue;
                        }

                        // A message with the same tag, while the earlier one is still waiting:
                        // send the newer one.
                        var tagPrefix = TagPrefix(plan.Message, delivery);
                        // The prefix match takes every waiting job for this tag, channel and
                        // destination, whatever its wording. ToList copies the matches first so
                        // that _pending can be changed inside the loop.
                        foreach (var stale in _pending.Where(j =>
                            j.RepeatKey != null && j.RepeatKey.StartsWith(tagPrefix, StringComparison.Ordinal)).ToList())
                        {
                            _pending.Remove(stale);
                            Write(now, stale.What, stale.Delivery, "replaced", "A newer message with the same tag replaced it.", stale.Attempt);
                        }
                    }

                    var due = now;
                    var quiet = delivery.QuietHours;
                    // Critical and higher levels ignore quiet hours. The check only looks at the
                    // time of enqueueing, not at the time the job becomes due.
                    if (plan.Message.Level < MessageLevel.Critical && quiet != null && quiet.Contains(now))
                    {
                        due = quiet.EndAfter(now);
                        Write(now, what, delivery, "held", "Quiet hours: it goes at " + due.ToString("HH:mm") + ".", 0);
                    }

                    var job = new OutboxJob
                    {
                        Id = _nextId++,
                        What = what,
                        Message = plan.Message,
                        Delivery = delivery,
                        Due = due,
                        Queued = now,
                        RepeatKey = repeatKey
                    };
                    _pending.Add(job);
                    queued.Add(job);
                }

                // This runs after the whole plan is added, so a large plan can push out its own
                // jobs. The oldest is chosen by Queued and then Id, so Due plays no part.
                while (_pending.Count > _options.MaxPending)
                {
                    var oldest = _pending.OrderBy(j => j.Queued).ThenBy(j => j.Id).First();
                    _pending.Remove(oldest);
                    Write(now, oldest.What, oldest.Delivery, "dropped", "Too many messages waiting; the oldest was dropped.", oldest.Attempt);
                }
            }
            return queued;
        }

        /// <summary>
        /// Take the jobs that are due, in order, limited to how fast each channel is
        /// allowed to be used.
        /// 
        /// A channel that has used up its rate is left alone and its jobs are tried
        /// again on a later pass. One that has not is never waited on behind one that
        /// has.
        /// </summary>
        public IList<OutboxJob> TakeDue(DateTime now)
        {
            var taken = new List<OutboxJob>();
            lock (_gate)
            {
                // The due list is copied first, so jobs can be removed while it is walked. A
                // channel that is over its limit only skips its own jobs; later jobs on other
                // channels are still taken.
                foreach (var job in _pending.Where(j => j.Due <= now).OrderBy(j => j.Due).ThenBy(j => j.Id).ToList())
                {
                    var kind = job.Delivery.Channel;
                    // TryUseRate records a slot as soon as it returns true. The rate therefore
                    // counts jobs taken, not sends that succeeded.
                    if (!TryUseRate(kind, now)) continue;
                    _pending.Remove(job);
                    taken.Add(job);
                }
            }
            return taken;
        }

        /// <summary>Record what happened when a send was tried.</summary>
        public void Complete(OutboxJob job, DeliveryResult result, DateTime now)
        {
            lock (_gate)
            {
                // Attempt starts at 1, OutboxJob's default, as the initializer does not set it.
                // This pass reports that value without changing it.
                result.Attempt = job.Attempt;

                if (result.Ok)
                {
                    // Only a successful send starts the repeat window for this key.
                    if (job.RepeatKey != null) _lastSentByRepeatKey[job.RepeatKey] = now;
                    Prune(now);
                    Write(now, job.What, job.Delivery, "sent", result.Detail, job.Attempt);
                    return;
                }

                if (result.Retryable && job.Attempt < _options.MaxAttempts)
                {
                    // With the default list, Attempt 1 waits 30 s, 2 waits 2 min, and 3 or more
                    // wait 10 min. An empty Backoff array would give index -1.
                    var wait = _options.Backoff[Math.Min(job.Attempt - 1, _options.Backoff.Length - 1)];
                    job.Attempt += 1;
                    // Jobs taken but never passed to Complete are lost, since TakeDue has already
                    // removed them from _pending.
                    job.Due = now + wait;
                    _pending.Add(job);
                    Write(now, job.What, job.Delivery, "retrying", result.Detail + " Trying again in " + Ago(wait) + ".", job.Attempt - 1);
                    return;
                }

                Write(now, job.What, job.Delivery, "failed", result.Detail, job.Attempt);
            }
        }

        /// <summary>Discard every message that is waiting, recording why. Returns how many.</summary>
        public int Clear(DateTime now, string why)
        {
            lock (_gate)
            {
                var count = _pending.Count;
                foreach (var job in _pending)
                    Write(now, job.What, job.Delivery, "dropped", why, job.Attempt);
                _pending.Clear();
                return count;
            }
        }

        // ---- rates -------------------------------------------------------------

        private bool TryUseRate(ChannelKind kind, DateTime now)
        {
            // A channel with no entry, or a limit of zero or less, has no rate limit.
            if (!_options.PerMinute.TryGetValue(kind, out var limit) || limit <= 0) return true;

            if (!_recent.TryGetValue(kind, out var sent))
                _recent[kind] = sent = new Queue<DateTime>();

            while (sent.Count > 0 && now - sent.Peek() >= TimeSpan.FromMinutes(1)) sent.Dequeue();

            if (sent.Count >= limit) return false;

            sent.Enqueue(now);
            return true;
        }

        // Old entries are only overwritten when the same message is sent again, so the
        // table would otherwise keep growing. Once it is large, drop the ones that
        // cannot affect anything any more.
        private void Prune(DateTime now)
        {
            // Pruning only starts at 1000 keys. It then drops entries older than a day, which
            // assumes repeat windows are shorter than a day.
            if (_lastSentByRepeatKey.Count < 1000) return;
            foreach (var key in _lastSentByRepeatKey.Where(p => now - p.Value > TimeSpan.FromDays(1)).Select(p => p.Key).ToList())
                _lastSentByRepeatKey.Remove(key);
        }

        // ---- keys and the log --------------------------------------------------

        /// <summary>
        /// Everything that would make two messages "the same" shares this prefix.
        /// </summary>
        private static string TagPrefix(Message message, Delivery delivery)
        {
            // Tag is trimmed here, so "a" and "a " share a prefix. The trailing "|" keeps tag "a"
            // from matching the prefix of tag "ab".
            return message.Tag.Trim() + "|" +
                   ChannelKinds.ToName(delivery.Channel) + "|" +
                   delivery.DestinationId + "|";
        }

        // Untagged messages never count as repeats: their wording can include a
        // timestamp and a counter, so two fires of the same rule are not "the same".
        private static string RepeatKey(Message message, Delivery delivery)
        {
            if (string.IsNullOrWhiteSpace(message.Tag)) return null;
            // The "\n" between subject and body keeps a subject "A" with body "BC" apart from a
            // subject "AB" with body "C".
            return TagPrefix(message, delivery) + (message.Subject ?? string.Empty) + "\n" + (message.Body ?? string.Empty);
        }

        private void Write(DateTime now, string what, Delivery delivery, string outcome, string detail, int attempt)
        {
            _log.AddFirst(new SendLogEntry
            {
                Time = now.ToString("yyyy-MM-dd HH:mm:ss"),
                What = what,
                Channel = ChannelKinds.ToName(delivery.Channel),
                Destination = delivery.DestinationName,
                Outcome = outcome,
                Detail = detail,
                Attempt = attempt
            });
            while (_log.Count > _options.LogSize) _log.RemoveLast();
        }

        private static string Ago(TimeSpan span)
        {
            // One minute and over rounds to whole minutes, so 90 s reads "2 min". Under a minute
            // the value is at least "1 s", so 0.2 s reads "1 s".
            if (span.TotalMinutes >= 1) return Math.Round(span.TotalMinutes) + " min";
            return Math.Max(1, Math.Round(span.TotalSeconds)) + " s";
        }
    }
}
