using System;
using System.Collections.Generic;

namespace Sellevan.Notifications.Engine.Messages
{
    /// <summary>
    /// What the placeholders in a webhook URL, header or body mean for one message. The
    /// caller fills this in - the room, the current time - so the same code serves the
    /// screen controller and a test.
    /// </summary>
    public sealed class TemplateContext
    {
        /// <summary>
        /// The subject and body, plus the message's own fixed fields as placeholders:
        /// {link}, {linkTitle}, {tag} and {level}.
        /// </summary>
        public IDictionary<string, string> Values { get; set; }
            = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// {var:name} reads from here, so keys stay free of the built-in names. Values
        /// must not be assumed to be URL-safe - the expander offers them through the
        /// same encode step as every other value.
        /// </summary>
        public IDictionary<string, string> Variables { get; set; }
            = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The room name, filled in for {room}.</summary>
        public string Room { get; set; }

        /// <summary>When the message is being delivered. Injected so a test can pin the clock.</summary>
        public DateTime Now { get; set; } = DateTime.Now;

        /// <summary>
        /// Null text fields become empty strings, so placeholders for them expand to nothing
        /// instead of staying unresolved.
        /// </summary>
        public static TemplateContext ForMessage(Message message, string room, DateTime now)
        {
            return new TemplateContext
            {
                Room = room,
                Now = now,
                Values =
                {
                    ["subject"] = message.Subject ?? string.Empty,
                    ["body"] = message.Body ?? string.Empty,
                    ["level"] = message.Level.ToName(),
                    ["link"] = message.Link ?? string.Empty,
                    ["linkTitle"] = message.LinkTitle ?? string.Empty,
                    ["tag"] = message.Tag ?? string.Empty
                }
            };
        }
    }
}
