using System;
using System.Collections.Generic;

namespace Sellevan.Notifications.Engine.Inbox
{
    /// <summary>
    /// One message in the inbox. This is what is persisted, so it is a plain class
    /// that the serialiser can write without any custom converters.
    /// </summary>
    public sealed class InboxMessage
    {
        /// <summary>Unique, and never reused while the message still exists.</summary>
        public int Id { get; set; }

        public string Subject { get; set; }
        public string Body { get; set; }

        /// <summary>Stored as text so an old file still loads if the enum changes.</summary>
        public string Level { get; set; }

        public DateTime Time { get; set; }

        /// <summary>A message is read once it has been opened, not when it arrives.</summary>
        public bool Read { get; set; }

        /// <summary>A protected message cannot be cleared without the code.</summary>
        public bool Protected { get; set; }

        /// <summary>When the message removes itself, if it was given a lifetime.</summary>
        public DateTime? Expires { get; set; }

        public string Tag { get; set; }
        public string Link { get; set; }

        /// <summary>The buttons the message carries when it is opened.</summary>
        public List<InboxAction> Actions { get; set; } = new List<InboxAction>();
    }

    /// <summary>
    /// A button carried by a message. It is shown on the message itself, so asking
    /// for something - open a door, confirm an alarm - is one press plus confirmation.
    /// </summary>
    public sealed class InboxAction
    {
        public string Label { get; set; }

        /// <summary>If set, a confirmation must be given before the event runs.</summary>
        public string Confirm { get; set; }

        /// <summary>Fired when the action runs.</summary>
        public string Event { get; set; }

        /// <summary>An action that has run cannot run again.</summary>
        public bool Used { get; set; }
    }

    /// <summary>
    /// The persisted state.
    /// </summary>
    public sealed class InboxState
    {
        /// <summary>
        /// Ids start at 1, and Normalise resets any value outside 1 to MaxId back to 1.
        /// </summary>
        public int NextId { get; set; } = 1;

        public List<InboxMessage> Messages { get; set; } = new List<InboxMessage>();
    }
}
