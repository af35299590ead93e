using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Sellevan.Notifications.Engine.Delivery;
using Sellevan.Notifications.Engine.Inbox;
using Sellevan.Notifications.Engine.Messages;
using Sellevan.Notifications.Engine.Settings;

namespace Sellevan.Notifications.Engine.Api
{
    /// <summary>The instance's condition, for the setup API.</summary>
    public sealed class CommissioningStatus
    {
        public bool Licensed { get; set; }
        public string StandbyReason { get; set; }
        public string LicenceState { get; set; }
        public string InboxStatus { get; set; }
        public bool NotificationsEnabled { get; set; }
        public bool EmailConfigured { get; set; }
        public bool PushoverConfigured { get; set; }
        public int RecipientCount { get; set; }
        public int TemplateCount { get; set; }

        /// <summary>What Pushover last reported as remaining.</summary>
        public int? PushoverRemaining { get; set; }

        public SendReport LastSend { get; set; }
        public SendLogEntry LastDelivery { get; set; }
        public int Pending { get; set; }
        public int EndpointCount { get; set; }
        public int InboxCount { get; set; }
        public int Unread { get; set; }
        public string LastEvent { get; set; }
        public string LastEventTime { get; set; }
    }

    /// <summary>One line of the event log.</summary>
    public sealed class EventLogEntry
    {
        public string Time { get; set; }
        public string Event { get; set; }
        public string CrestronEvent { get; set; }
    }

    /// <summary>Where the tile appears and how it sorts.</summary>
    public sealed class TileSettings
    {
        /// <summary>Whether the tile appears on the home page.</summary>
        public bool ShowOnHomePage { get; set; } = true;

        /// <summary>Whether the tile appears on the room page.</summary>
        public bool ShowOnRoomPage { get; set; } = true;

        /// <summary>Whether the lines are sorted by level.</summary>
        public bool SortByLevel { get; set; }
    }

    /// <summary>What a test send may name.</summary>
    /// <remarks>Every field optional.</remarks>
    public sealed class TestSendRequest
    {
        /// <summary>The template to send.</summary>
        public string Template { get; set; }

        /// <summary>Who to send it to.</summary>
        public string RecipientId { get; set; }

        /// <summary>One channel rather than all of the recipient's.</summary>
        public string Channel { get; set; }
    }

    /// <summary>What a test send did.</summary>
    public sealed class TestSendResult
    {
        /// <summary>Why it was not sent, when it was not.</summary>
        public string Refused { get; set; }

        /// <summary>The attempts made (acceptance is NOT arrival).</summary>
        public SendReport Report { get; set; }
    }

    /// <summary>One send, as the control system writes it.</summary>
    public sealed class SendRequest
    {
        public string Template { get; set; }
        public Dictionary<string, string> Vars { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public string Level { get; set; }
        public List<string> Channels { get; set; }
        public bool? Inbox { get; set; }

        /// <summary>Seconds.</summary>
        public int? KeepFor { get; set; }

        public bool? Protected { get; set; }

        /// <summary>The buttons the reader may press.</summary>
        public List<MessageAction> Actions { get; set; }

        public string Link { get; set; }
        public string LinkTitle { get; set; }
        public string Tag { get; set; }
    }

    /// <summary>What a send did. An acceptance, never a claim of delivery.</summary>
    public sealed class SendAnswer
    {
        public bool Accepted { get; set; }
        public int Queued { get; set; }

        /// <summary>Whether the message is now in the inbox.</summary>
        public bool KeptInInbox { get; set; }

        public List<string> Notes { get; set; } = new List<string>();
    }

    /// <summary>The send log a control system shows an installer.</summary>
    public sealed class SendLogView
    {
        public List<PendingDelivery> Pending { get; set; } = new List<PendingDelivery>();
        public IList<SendLogEntry> Log { get; set; } = new List<SendLogEntry>();
    }

    /// <summary>A delivery waiting to be (re)tried.</summary>
    public sealed class PendingDelivery
    {
        public string What { get; set; }
        public string Channel { get; set; }

        /// <summary>The address or key it is going to.</summary>
        public string Destination { get; set; }

        public string Level { get; set; }

        /// <summary>When it is due.</summary>
        public string Due { get; set; }

        public int Attempt { get; set; }
    }

    /// <summary>The inbox, for a control system.</summary>
    public sealed class InboxView
    {
        /// <summary>The inbox's state.</summary>
        public string Status { get; set; }

        public int Unread { get; set; }
        public int Size { get; set; }
        public IList<InboxItem> Messages { get; set; } = new List<InboxItem>();

        /// <summary>Whether a clear code is set - never the code itself.</summary>
        public bool ClearCodeSet { get; set; }
    }

    /// <summary>One message in the inbox.</summary>
    public sealed class InboxItem
    {
        public int Id { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public string Level { get; set; }

        /// <summary>UTC.</summary>
        public string Time { get; set; }

        /// <summary>UTC, or none.</summary>
        public string Expires { get; set; }

        public bool Read { get; set; }
        public bool Protected { get; set; }
        public string Tag { get; set; }
        public string Link { get; set; }

        /// <summary>The message's buttons.</summary>
        public List<InboxItemAction> Actions { get; set; } = new List<InboxItemAction>();

        /// <summary>Converts one, dates in UTC.</summary>
        public static InboxItem From(InboxMessage message)
        {
            var item = new InboxItem
            {
                Id = message.Id,
                Subject = message.Subject,
                Body = message.Body,
                Level = message.Level,
                Time = Utc(message.Time),
                Expires = message.Expires.HasValue ? Utc(message.Expires.Value) : null,
                Read = message.Read,
                Protected = message.Protected,
                Tag = message.Tag,
                Link = message.Link
            };
            // A null action list becomes an empty one, so the wire never carries null.
            item.Actions = (message.Actions ?? new List<InboxAction>()).Select(a => new InboxItemAction
            {
                Label = a.Label,
                Confirm = a.Confirm,
                Event = a.Event,
                Used = a.Used
            }).ToList();
            return item;
        }

        /// <summary>The time in UTC, the way the driver writes time on the wire.</summary>
        public static string Utc(DateTime time)
        {
            // Unspecified kinds are taken as local time. For example, 12:00 local at UTC+2 is
            // written as 10:00:00Z.
            var utc = time.Kind == DateTimeKind.Utc ? time : DateTime.SpecifyKind(time, DateTimeKind.Local).ToUniversalTime();
            // The format is invariant and carries a literal Z, so it never depends on the
            // processor's culture.
            return utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>One of one message's buttons, as the wire carries it.</summary>
    public sealed class InboxItemAction
    {
        public string Label { get; set; }

        /// <summary>The question asked before the event is raised, or none for an ordinary button.</summary>
        public string Confirm { get; set; }

        /// <summary>The event raised when the button is pressed.</summary>
        public string Event { get; set; }

        /// <summary>Whether the button has been pressed.</summary>
        public bool Used { get; set; }
    }

    /// <summary>A message to read or clear. No id means all.</summary>
    public sealed class InboxRequest
    {
        public int? Id { get; set; }

        /// <summary>The clear code for a protected message.</summary>
        public string Code { get; set; }
    }

    /// <summary>What changed, and the inbox as it is now, so the UI need not ask again.</summary>
    public sealed class InboxChange
    {
        public int Changed { get; set; }
        public InboxView Inbox { get; set; }
    }

    /// <summary>The new send token.</summary>
    public sealed class TokenAnswer
    {
        public string SendToken { get; set; }
    }

    /// <summary>One request, as the HTTP layer hands it over.</summary>
    public sealed class ApiRequest
    {
        public string Method { get; set; } = "GET";

        /// <summary>
        /// Names are case-insensitive, so ?Server= and ?server= are the same value.
        /// </summary>
        public IDictionary<string, string> Query { get; set; } =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string Body { get; set; }

        /// <summary>Whether the body was over the route's limit.</summary>
        public bool BodyTooLarge { get; set; }

        /// <summary>One query value, or null.</summary>
        public string QueryValue(string name)
        {
            string value;
            // A null Query dictionary is allowed and gives null.
            if (Query == null || !Query.TryGetValue(name, out value)) return null;
            return value;
        }
    }

    /// <summary>One answer, for the HTTP layer to write.</summary>
    public sealed class ApiAnswer
    {
        public int StatusCode { get; set; }
        public string ContentType { get; set; } = "application/json";
        public string Content { get; set; }
    }

    /// <summary>Reads the query string of a URL.</summary>
    public static class QueryString
    {
        /// <summary>The query values, names case-insensitive; the fragment is ignored.</summary>
        public static IDictionary<string, string> Parse(string url)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(url)) return values;

            int query = url.IndexOf('?');
            if (query < 0) return values;

            // The fragment is looked for only after the '?', so a '#' before it does not cut the
            // query.
            int fragment = url.IndexOf('#', query);
            string text = fragment < 0 ? url.Substring(query + 1) : url.Substring(query + 1, fragment - query - 1);
            foreach (string pair in text.Split('&'))
            {
                if (pair.Length == 0) continue;
                // Only the first '=' splits, so a=b=c gives a the value "b=c".
                string[] parts = pair.Split(new[] { '=' }, 2);
                string name = Decode(parts[0]);
                if (name.Length == 0) continue;
                // A repeated name keeps its last value, and a bare name gets an empty string.
                values[name] = parts.Length > 1 ? Decode(parts[1]) : string.Empty;
            }
            return values;
        }

        private static string Decode(string text)
        {
            try
            {
                // '+' becomes a space before unescaping, so %2B still decodes to a literal '+'.
                return Uri.UnescapeDataString(text.Replace('+', ' '));
            }
            catch (Exception)
            {
                // Text that cannot be unescaped is kept as it came instead of failing the whole
                // parse.
                return text;
            }
        }
    }
}
