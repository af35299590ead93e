using System;
using System.Collections.Generic;
using System.Linq;
using Sellevan.Notifications.Engine.Messages;

namespace Sellevan.Notifications.Engine.Inbox
{
    /// <summary>
    /// Holds the inbox. Ids are handed out in ascending order and never reused
    /// while the message still exists.
    /// </summary>
    public sealed class InboxStore
    {
        public const int MaxId = 99999;

        public InboxStore(InboxState state = null)
        {
            State = Normalise(state);
        }

        /// <summary>The persisted state.</summary>
        public InboxState State { get; private set; }

        /// <summary>Every message, newest first.</summary>
        public IList<InboxMessage> Messages { get { return State.Messages; } }

        /// <summary>Put a received message into the inbox, returning the new entry.</summary>
        public InboxMessage Add(Message message, DateTime now, int size)
        {
            /* A new message with a tag removes the previous ones carrying it. */
            if (!string.IsNullOrWhiteSpace(message.Tag))
            {
                // The tag is compared trimmed and case-sensitive, which matches how it is stored
                // below.
                State.Messages.RemoveAll(m => string.Equals(m.Tag, message.Tag.Trim(), StringComparison.Ordinal));
            }
            InboxMessage inboxMessage = new InboxMessage
            {
                Id = TakeId(),
                Subject = message.Subject,
                Body = message.Body,
                Level = MessageLevels.ToName(message.Level),
                Time = now,
                Protected = message.Protected,
                Expires = message.KeepFor > 0 ? now.AddMinutes(message.KeepFor) : (DateTime?)null,
                Tag = string.IsNullOrWhiteSpace(message.Tag) ? null : message.Tag.Trim(),
                Link = message.Link,
                Actions = (message.Actions ?? new List<MessageAction>()).Take(InboxPanel.ActionSlots)
                    .Select(a => new InboxAction { Label = a.Label, Confirm = a.Confirm, Event = a.Event })
                    .ToList()
            };
            // Inserting at the front keeps the list newest first, which Trim depends on when it
            // picks victims from the end.
            State.Messages.Insert(0, inboxMessage);
            // A limit below 1 is raised to 1, and the message just added is passed as the one to
            // keep, so it is never removed by this trim.
            Trim(Math.Max(1, size), inboxMessage);
            return inboxMessage;
        }

        public InboxMessage Find(int id)
        {
            return State.Messages.FirstOrDefault(m => m.Id == id);
        }

        public bool MarkRead(int id)
        {
            InboxMessage message = Find(id);
            if (message == null || message.Read)
            {
                return false;
            }
            message.Read = true;
            return true;
        }

        public int MarkAllRead()
        {
            List<InboxMessage> unread = State.Messages.Where(m => !m.Read).ToList();
            foreach (InboxMessage message in unread)
            {
                message.Read = true;
            }
            return unread.Count;
        }

        /// <summary>
        /// Clear one message. A protected message needs the code; clearing without it
        /// gives an outcome that says why, rather than raising.
        /// </summary>
        public ClearOutcome Clear(int id, string code, string clearCode)
        {
            InboxMessage message = Find(id);
            if (message == null)
            {
                return ClearOutcome.NotFound;
            }
            if (message.Protected)
            {
                // If no clear code is configured, a protected message cannot be cleared one at a
                // time, and ClearAll skips it too.
                if (string.IsNullOrWhiteSpace(clearCode))
                {
                    return ClearOutcome.NoCodeSet;
                }
                if (string.IsNullOrWhiteSpace(code))
                {
                    return ClearOutcome.NeedsCode;
                }
                // Both codes are trimmed first, so surrounding spaces in either one do not matter.
                if (!FixedTimeEquals(code.Trim(), clearCode.Trim()))
                {
                    return ClearOutcome.WrongCode;
                }
            }
            State.Messages.Remove(message);
            return ClearOutcome.Cleared;
        }

        /// <summary>Clear every message that is not protected, returning how many were removed.</summary>
        public int ClearAll()
        {
            return State.Messages.RemoveAll(m => !m.Protected);
        }

        /// <summary>Remove messages whose time has passed.</summary>
        public int Expire(DateTime now)
        {
            // An expiry equal to now counts as expired.
            return State.Messages.RemoveAll(m => m.Expires.HasValue && m.Expires.Value <= now);
        }

        /// <summary>The earliest expiry time, or <c>null</c> when nothing expires.</summary>
        public DateTime? NextExpiry()
        {
            List<DateTime> expiries = State.Messages.Where(m => m.Expires.HasValue).Select(m => m.Expires.Value).ToList();
            return expiries.Count == 0 ? (DateTime?)null : expiries.Min();
        }

        /// <summary>Use an action, returning it so it can be fired. A used action cannot be used again.</summary>
        public InboxAction UseAction(int id, int slot)
        {
            InboxMessage message = Find(id);
            // Slots are 1-based. An unknown message or an out-of-range slot gives null, the same
            // as an action that has already been used.
            if (message == null || slot < 1 || slot > message.Actions.Count)
            {
                return null;
            }
            InboxAction action = message.Actions[slot - 1];
            if (action.Used)
            {
                return null;
            }
            // The action is marked used before it is returned, so a second press gets null even if
            // firing the event fails.
            action.Used = true;
            return action;
        }

        /// <summary>Unread messages.</summary>
        public int UnreadCount()
        {
            return State.Messages.Count(m => !m.Read);
        }

        public MessageLevel? HighestUnread()
        {
            MessageLevel? highest = null;
            foreach (InboxMessage message in State.Messages.Where(m => !m.Read))
            {
                MessageLevel level;
                if (!MessageLevels.TryParse(message.Level, out level))
                {
                    continue;
                }
                if (highest == null || level > highest.Value)
                {
                    highest = level;
                }
            }
            return highest;
        }

        /// <summary>The tile status line.</summary>
        public string Status()
        {
            int unread = UnreadCount();
            if (unread == 0)
            {
                return State.Messages.Count == 0 ? "No messages" : "No new messages";
            }
            MessageLevel? highest = HighestUnread();
            string breakdown = unread + " unread";
            // The breakdown is only added when the highest unread level is at least Notice. With 4
            // unread and 2 of them warnings, it reads "4 unread, 2 warning".
            if (highest != null && highest.Value >= MessageLevel.Notice)
            {
                int atLevel = State.Messages.Count(m => !m.Read && m.Level == MessageLevels.ToName(highest.Value));
                breakdown += ", " + atLevel + " " + MessageLevels.ToName(highest.Value);
            }
            return breakdown;
        }

        /* Ids cycle to 1 at the top of their range rather than overflowing. */
        private int TakeId()
        {
            HashSet<int> used = new HashSet<int>(State.Messages.Select(m => m.Id));
            int candidate = State.NextId;
            // This tries at most MaxId + 1 candidates. If all 99999 ids are in use, the loop stops
            // and the candidate it returns is already taken.
            for (int attempt = 0; attempt <= MaxId && used.Contains(candidate); attempt += 1)
            {
                candidate = candidate >= MaxId ? 1 : candidate + 1;
            }
            // If the candidate is MaxId, the next search starts again at 1.
            State.NextId = candidate >= MaxId ? 1 : candidate + 1;
            return candidate;
        }

        /// <summary>
        /// Remove the oldest messages beyond the limit, read and unprotected first, never
        /// <paramref name="keep"/>.
        /// </summary>
        public int Trim(int size, InboxMessage keep = null)
        {
            size = Math.Max(1, size);
            int removed = 0;
            // Each pass removes one message from the end, which is the oldest in a newest-first
            // list.
            while (State.Messages.Count > size)
            {
                removed += 1;
                /* Read messages go first; failing that the oldest unprotected one. */
                InboxMessage victim = State.Messages.LastOrDefault(m => m != keep && !m.Protected && m.Read)
                    ?? State.Messages.LastOrDefault(m => m != keep && !m.Protected)
                    ?? State.Messages.Last(m => m != keep);
                State.Messages.Remove(victim);
            }
            return removed;
        }

        /* Compares without stopping at the first difference, so a wrong code takes as
           long as a right one. The length still leaks. */
        private static bool FixedTimeEquals(string a, string b)
        {
            // Starting from the XOR of the lengths makes strings of different lengths never
            // compare equal, even when one is a prefix of the other.
            int difference = a.Length ^ b.Length;
            for (int index = 0; index < Math.Min(a.Length, b.Length); index += 1)
            {
                difference |= a[index] ^ b[index];
            }
            return difference == 0;
        }

        /* Drops empty entries, orders the messages newest first and brings the next id back into range. */
        public static InboxState Normalise(InboxState state)
        {
            state = state ?? new InboxState();
            if (state.Messages == null)
            {
                state.Messages = new List<InboxMessage>();
            }
            state.Messages.RemoveAll(m => m == null);
            foreach (InboxMessage message in state.Messages)
            {
                if (message.Actions == null)
                {
                    message.Actions = new List<InboxAction>();
                }
                message.Actions.RemoveAll(a => a == null);
            }
            // Ids and the order messages were added are not considered here, only Time; messages
            // with equal times keep their stored order.
            state.Messages = state.Messages.OrderByDescending(m => m.Time).ToList();
            if (state.NextId < 1 || state.NextId > MaxId)
            {
                state.NextId = 1;
            }
            return state;
        }
    }
}
