/*
 * Holds a notification built in code, with its text, level, routing, Pushover options and buttons,
 * and checks it with Validate. Validate gathers every problem as a readable sentence instead of
 * stopping at the first one, so callers can show them all at once. An empty list means the message
 * passed.
 */
using System.Collections.Generic;

namespace Sellevan.Notifications.Engine.Messages
{
    /// <summary>
    /// A notification as programming built it, before it has been sent.
    /// </summary>
    public sealed class Message
    {
        public string Subject { get; set; }
        public string Body { get; set; }
        public MessageLevel Level { get; set; }

        public int KeepFor { get; set; }

        public bool Protected { get; set; }

        public string Link { get; set; }
        public string LinkTitle { get; set; }

        public string Tag { get; set; }

        public List<string> Channels { get; set; } = new List<string>();

        public int? PushoverPriority { get; set; }

        /// <summary>
        /// Pushover notification sound. Empty leaves the account's own per-app sound.
        /// </summary>
        public string PushoverSound { get; set; }

        /// <summary>Show the message in the inbox panel.</summary>
        public bool Inbox { get; set; } = true;

        /// <summary>Buttons shown with the message.</summary>
        public List<MessageAction> Actions { get; set; } = new List<MessageAction>();

        /// <summary>
        /// Blank or whitespace-only text counts as missing, but the length limits use the raw
        /// Length. So a subject of 251 spaces fails both the subject-or-body rule and the length
        /// rule.
        /// </summary>
        public IList<string> Validate()
        {
            var problems = new List<string>();
            if (string.IsNullOrWhiteSpace(Subject) && string.IsNullOrWhiteSpace(Body))
            {
                problems.Add("A message needs a subject or a body.");
            }
            if (Subject != null && Subject.Length > MaxSubjectLength)
            {
                problems.Add("The subject is longer than " + MaxSubjectLength + " characters.");
            }
            if (Body != null && Body.Length > MaxBodyLength)
            {
                problems.Add("The body is longer than " + MaxBodyLength + " characters.");
            }
            // Zero passes this check; only negative values are refused.
            if (KeepFor < 0)
            {
                problems.Add("keepFor cannot be negative.");
            }
            // A null Actions list skips the button checks. A list over MaxActions is still checked
            // button by button, so four buttons with one unlabelled give two problems.
            if (Actions != null)
            {
                if (Actions.Count > MaxActions)
                {
                    problems.Add("A message can have at most " + MaxActions + " buttons.");
                }
                for (var i = 0; i < Actions.Count; i++)
                {
                    var action = Actions[i];
                    // Buttons are numbered from 1 in the text. A null entry is reported as needing
                    // a label, and the event check runs only when a label exists, so each button
                    // adds at most one problem.
                    if (action == null || string.IsNullOrWhiteSpace(action.Label))
                    {
                        problems.Add("Button " + (i + 1) + " needs a label.");
                    }
                    else if (string.IsNullOrWhiteSpace(action.Event))
                    {
                        problems.Add("Button " + (i + 1) + " ('" + action.Label + "') needs an event name.");
                    }
                }
            }
            return problems;
        }

        public const int MaxSubjectLength = 250;
        public const int MaxBodyLength = 4000;
        public const int MaxActions = 3;
    }

    /// <summary>
    /// A button on a message.
    /// </summary>
    public sealed class MessageAction
    {
        public string Label { get; set; }

        public string Confirm { get; set; }

        /// <summary>The event name the host receives.</summary>
        public string Event { get; set; }
    }
}
