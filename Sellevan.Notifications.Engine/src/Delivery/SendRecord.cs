using System;
using System.Collections.Generic;
using System.Linq;
using Sellevan.Notifications.Engine.Messages;

namespace Sellevan.Notifications.Engine.Delivery {
    /// <summary>
    /// What one delivery to one destination came to.
    /// </summary>
    public sealed class DeliveryResult {
        public string Channel { get; set; }
        public string RecipientId { get; set; }
        public string RecipientName { get; set; }
        public bool Ok { get; set; }
        public string Detail { get; set; }

        /// <summary>A timeout or a dropped connection, not a refusal.</summary>
        public bool Retryable { get; set; }

        /// <summary>Which attempt this was. 1 is the first try.</summary>
        public int Attempt { get; set; } = 1;

        /// <summary>Pushover's receipt, held so a critical send can be checked on later.</summary>
        public string Receipt { get; set; }
    }

    /// <summary>The progress line a send button shows.</summary>
    public sealed class SendReport {
        /// <summary>What was tried, for the screen to show.</summary>
        public string What { get; set; }
        public string Time { get; set; }
        public List<DeliveryResult> Results { get; set; } = new List<DeliveryResult>();

        /// <summary>Why nothing went to anyone, when it did not.</summary>
        public List<string> Notes { get; set; } = new List<string>();

        public int Sent { get { return Results.Count(r => r.Ok); } }
        /// <summary>
        /// Every result that is not Ok counts as failed, including ones still marked retryable.
        /// </summary>
        public int Failed { get { return Results.Count(r => !r.Ok); } }

        public string Summary {
            get {
                // With no results, the notes are the only explanation of why nothing went out;
                // with results they are left out.
                if (Results.Count == 0)
                    return What + ": nothing sent. " + string.Join(" ", Notes);
                return What + ": " + Sent + " sent"
                    + (Failed > 0 ? ", " + Failed + " failed" : "") + ".";
            }
        }
    }

    /// <summary>
    /// A delivery waiting for its attempt.
    /// </summary>
    public sealed class OutboxJob {
        public long Id { get; set; }
        public string What { get; set; }
        public Message Message { get; set; }
        public Delivery Delivery { get; set; }

        /// <summary>Which attempt this is. 1 is the first try.</summary>
        public int Attempt { get; set; } = 1;

        /// <summary>When the next attempt is due.</summary>
        public DateTime Due { get; set; }

        public DateTime Queued { get; set; }

        /// <summary>
        /// Not part of the public shape; used inside the engine to link a job to the repeat that
        /// made it.
        /// </summary>
        internal string RepeatKey { get; set; }
    }

    /// <summary>One delivery attempt, as written to the log.</summary>
    public sealed class SendLogEntry {
        public const string Sent = "sent";
        public const string Failed = "failed";
        public const string Retrying = "retrying";
        public const string Held = "held";
        public const string Repeat = "repeat";
        public const string Replaced = "replaced";
        public const string Dropped = "dropped";

        public string Time { get; set; }
        public string What { get; set; }
        public string Channel { get; set; }
        public string Destination { get; set; }
        public string Outcome { get; set; }
        public string Detail { get; set; }
        public int Attempt { get; set; }
    }
}
