/*
 * Unit tests for the engine's Outbox, InboxStore and ClearCodeGuard, driven with fixed clock
 * values so due times, windows and expiries can be checked exactly. Enqueue takes a plan, a
 * description, the current time and a repeat window, and returns the jobs queued. TakeDue,
 * Complete and NextDue then move jobs through sending, retry and failure. Log lists outcomes
 * newest first. The InboxStore tests cover tag replacement, trimming to a limit, protected clears,
 * expiry and id wrap-around.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sellevan.Notifications.Engine.Delivery;
using Sellevan.Notifications.Engine.Inbox;
using Sellevan.Notifications.Engine.Messages;
using Sellevan.Notifications.Engine.Settings;
using Xunit;

namespace Tests.Engine
{
    public class OutboxTests
    {
        private static readonly DateTime Noon = new DateTime(2026, 3, 1, 12, 0, 0);

        /// <summary>
        /// Builds one webhook delivery per endpoint, ids e0, e1 and so on, sharing the given quiet
        /// hours or none.
        /// </summary>
        private static DeliveryPlan Plan(string tag = null, string subject = "s", MessageLevel level = MessageLevel.Info, QuietHours quiet = null, int endpoints = 1)
        {
            var plan = new DeliveryPlan { Message = new Message { Subject = subject, Tag = tag, Level = level } };
            for (var i = 0; i < endpoints; i++)
                plan.Deliveries.Add(new Delivery { Channel = ChannelKind.Webhook, Endpoint = new Endpoint { Id = "e" + i, Url = "http://127.0.0.1/", QuietHours = quiet ?? new QuietHours() } });
            return plan;
        }

        [Fact]
        public void QuietHours_HoldUntilTheyEnd_ButNotCritical()
        {
            var outbox = new Outbox();
            var quiet = new QuietHours { Start = "22:00", End = "07:00" };
            var late = new DateTime(2026, 3, 1, 23, 0, 0);
            // At 23:00, inside quiet hours of 22:00 to 07:00, the job is held until 07:00 the next
            // day and logged as held. A Critical message ignores quiet hours and is due at once.
            var held = outbox.Enqueue(Plan(quiet: quiet), "x", late, TimeSpan.Zero).Single();
            Assert.Equal(new DateTime(2026, 3, 2, 7, 0, 0), held.Due);
            Assert.Equal("held", outbox.Log().First().Outcome);
            var critical = outbox.Enqueue(Plan(level: MessageLevel.Critical, quiet: quiet), "x", late, TimeSpan.Zero).Single();
            Assert.Equal(late, critical.Due);
        }

        [Fact]
        public void Repeats_AreSuppressedInWindow_AndSameTagReplacesWaiting()
        {
            var outbox = new Outbox();
            var job = outbox.Enqueue(Plan("door"), "x", Noon, TimeSpan.FromMinutes(10)).Single();
            // A second job with the same tag replaces the waiting one: one stays pending and the
            // first is logged as replaced under its description x.
            var newer = outbox.Enqueue(Plan("door", "other"), "y", Noon, TimeSpan.FromMinutes(10)).Single();
            Assert.Equal(1, outbox.PendingCount);
            Assert.Contains(outbox.Log(), e => e.Outcome == "replaced" && e.What == "x");
            Assert.Same(newer, outbox.TakeDue(Noon).Single());
            outbox.Complete(newer, new DeliveryResult { Ok = true, Detail = "ok" }, Noon);
            // Once a tagged send completes, the same tag inside the 10-minute window is
            // suppressed. At +5 minutes nothing is queued and the log says repeat; at +11 minutes
            // the job goes through.
            Assert.Empty(outbox.Enqueue(Plan("door", "other"), "z", Noon.AddMinutes(5), TimeSpan.FromMinutes(10)));
            Assert.Equal("repeat", outbox.Log().First().Outcome);
            Assert.Single(outbox.Enqueue(Plan("door", "other"), "z", Noon.AddMinutes(11), TimeSpan.FromMinutes(10)));
            Assert.NotNull(job);
        }

        [Fact]
        public void Retries_BackOffThenFail()
        {
            var outbox = new Outbox(new OutboxOptions { MaxAttempts = 2 });
            var job = outbox.Enqueue(Plan(), "x", Noon, TimeSpan.Zero).Single();
            outbox.TakeDue(Noon);
            // A retryable failure reschedules the job 30 seconds later with Attempt raised to 2.
            // With MaxAttempts 2 the second failure ends it as failed and removes it from the
            // pending list.
            outbox.Complete(job, new DeliveryResult { Ok = false, Retryable = true, Detail = "timeout." }, Noon);
            Assert.Equal(Noon.AddSeconds(30), outbox.NextDue());
            Assert.Empty(outbox.TakeDue(Noon.AddSeconds(29)));
            var again = outbox.TakeDue(Noon.AddSeconds(30)).Single();
            Assert.Equal(2, again.Attempt);
            outbox.Complete(again, new DeliveryResult { Ok = false, Retryable = true, Detail = "timeout." }, Noon.AddSeconds(30));
            Assert.Equal(0, outbox.PendingCount);
            Assert.Equal(new[] { "failed", "retrying" }, outbox.Log().Select(e => e.Outcome));
        }

        [Fact]
        public void RatePerChannel_AndOldestDropped()
        {
            var outbox = new Outbox(new OutboxOptions { PerMinute = new Dictionary<ChannelKind, int> { { ChannelKind.Webhook, 2 } }, MaxPending = 3 });
            // Four deliveries exceed MaxPending 3, so the oldest is dropped. The webhook limit of
            // 2 per minute lets two go at noon, none at 59 seconds, and the third at one minute.
            outbox.Enqueue(Plan(endpoints: 4), "x", Noon, TimeSpan.Zero);
            Assert.Equal(3, outbox.PendingCount);
            Assert.Equal("dropped", outbox.Log().First().Outcome);
            Assert.Equal(2, outbox.TakeDue(Noon).Count);
            Assert.Empty(outbox.TakeDue(Noon.AddSeconds(59)));
            Assert.Single(outbox.TakeDue(Noon.AddMinutes(1)));
        }
    }

    public class InboxStoreTests
    {
        private static readonly DateTime Noon = new DateTime(2026, 3, 1, 12, 0, 0);

        private static Message Msg(string subject, string tag = null, bool isProtected = false, int keepFor = 0)
        {
            return new Message { Subject = subject, Tag = tag, Protected = isProtected, KeepFor = keepFor, Actions = { new MessageAction { Label = "Open", Event = "OpenGate" } } };
        }

        [Fact]
        public void TagReplaces_AndTrimDropsReadThenOldestUnprotected()
        {
            var store = new InboxStore();
            store.Add(Msg("a", "t"), Noon, 10);
            store.Add(Msg("b", "t"), Noon, 10);
            Assert.Equal(new[] { "b" }, store.Messages.Select(m => m.Subject));

            store = new InboxStore();
            // With a limit of 3, adding new first drops the read message. Adding newer then drops
            // plain, the oldest unprotected one, while protected old stays last.
            var old = store.Add(Msg("old", isProtected: true), Noon, 3);
            var read = store.Add(Msg("read"), Noon, 3);
            store.Add(Msg("plain"), Noon, 3);
            store.MarkRead(read.Id);
            store.Add(Msg("new"), Noon, 3);
            Assert.Equal(new[] { "new", "plain", "old" }, store.Messages.Select(m => m.Subject));
            store.Add(Msg("newer"), Noon, 3);
            Assert.Equal(new[] { "newer", "new", "old" }, store.Messages.Select(m => m.Subject));
            Assert.Equal(old.Id, store.Messages.Last().Id);

            store = new InboxStore();
            // With both older messages protected, the newly added plain one is kept and the oldest
            // protected one, p1, goes instead to stay within the limit of 2.
            store.Add(Msg("p1", isProtected: true), Noon, 2);
            store.Add(Msg("p2", isProtected: true), Noon, 2);
            var plain = store.Add(Msg("plain"), Noon, 2);
            Assert.Equal(new[] { "plain", "p2" }, store.Messages.Select(m => m.Subject));
            Assert.Same(plain, store.Find(plain.Id));
        }

        [Fact]
        public void ProtectedClear_NeedsTheRightCode()
        {
            var store = new InboxStore();
            var m = store.Add(Msg("p", isProtected: true), Noon, 10);
            // Clear takes the entered code before the stored one. A null stored code gives
            // NoCodeSet, empty input NeedsCode, and a mismatch WrongCode. ClearAll skips the
            // protected message, a space-padded match still clears, and a second clear finds
            // nothing.
            Assert.Equal(ClearOutcome.NoCodeSet, store.Clear(m.Id, "1234", null));
            Assert.Equal(ClearOutcome.NeedsCode, store.Clear(m.Id, "", "1234"));
            Assert.Equal(ClearOutcome.WrongCode, store.Clear(m.Id, "1235", "1234"));
            Assert.Equal(0, store.ClearAll());
            Assert.Equal(ClearOutcome.Cleared, store.Clear(m.Id, " 1234 ", "1234"));
            Assert.Equal(ClearOutcome.NotFound, store.Clear(m.Id, "1234", "1234"));
        }

        [Fact]
        public void Expiry_ActionsOnce_AndIdsWrap()
        {
            // Starting from MaxId, the first id is MaxId and the next wraps to 1. KeepFor 5 sets
            // an expiry at noon plus 5 minutes, which NextExpiry reports.
            var store = new InboxStore(new InboxState { NextId = InboxStore.MaxId });
            var a = store.Add(Msg("a", keepFor: 5), Noon, 10);
            var b = store.Add(Msg("b"), Noon, 10);
            Assert.Equal(InboxStore.MaxId, a.Id);
            Assert.Equal(1, b.Id);
            Assert.Equal(Noon.AddMinutes(5), store.NextExpiry());
            // An action can be used only once per message; the second use returns null. Expire
            // then removes a, leaving b unread.
            Assert.Equal("OpenGate", store.UseAction(b.Id, 1).Event);
            Assert.Null(store.UseAction(b.Id, 1));
            Assert.Equal(1, store.Expire(Noon.AddMinutes(5)));
            Assert.Equal("1 unread", store.Status());
        }
    }

    public class ClearCodeGuardTests
    {
        [Fact]
        public void LocksAfterFiveWrongCodes_AndAClearResetsTheCount()
        {
            var now = new DateTime(2026, 3, 1, 12, 0, 0);
            // The clock is a lambda over the local now, so moving now moves the guard's time. Four
            // wrong codes leave one try and a Cleared outcome resets the count. Five wrong codes
            // lock the guard, and the lock is over one minute later.
            var guard = new ClearCodeGuard(() => now);
            for (var i = 0; i < 4; i++) guard.Count(ClearOutcome.WrongCode);
            Assert.Equal(1, guard.TriesLeft);
            guard.Count(ClearOutcome.Cleared);
            Assert.Equal(ClearCodeGuard.MaxWrongCodes, guard.TriesLeft);
            for (var i = 0; i < 5; i++) guard.Count(ClearOutcome.WrongCode);
            Assert.True(guard.Locked);
            now = now.AddMinutes(1);
            Assert.False(guard.Locked);
        }
    }
}
