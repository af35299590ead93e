/*
 * Turns the settings and either a template or a message into a DeliveryPlan: the message to send,
 * one Delivery per channel per chosen recipient or endpoint, and plain-language notes explaining
 * anything left out. ForTemplate, ForMessage and ForTest each choose who is addressed in their own
 * way. Unless a plan has already been stopped, each then hands its choice to AddDeliveries, which
 * decides which channels each recipient or endpoint actually gets. A stopped plan keeps its
 * message and a note but has Allowed set to false. Nothing is sent here; a plan only describes the
 * deliveries that would be made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sellevan.Notifications.Engine.Messages;
using Sellevan.Notifications.Engine.Settings;

namespace Sellevan.Notifications.Engine.Delivery {
    public enum ChannelKind { Email, Pushover, Webhook, Ntfy }

    public static class ChannelKinds {
        /// <summary>
        /// Any value other than the first three falls to "ntfy", including an out-of-range value
        /// cast to ChannelKind.
        /// </summary>
        public static string ToName(this ChannelKind kind) {
            switch (kind) {
                case ChannelKind.Email: return "email";
                case ChannelKind.Pushover: return "pushover";
                case ChannelKind.Webhook: return "webhook";
                default: return "ntfy";
            }
        }

        /// <summary>
        /// Null becomes empty, and input is trimmed and lowercased, so " Ntfy " parses as Ntfy. On
        /// failure kind is left as Email, so the return value must be checked. The accepted names
        /// are exactly those ToName produces.
        /// </summary>
        public static bool TryParse(string value, out ChannelKind kind) {
            kind = ChannelKind.Email;
            switch ((value ?? string.Empty).Trim().ToLowerInvariant()) {
                case "email": kind = ChannelKind.Email; return true;
                case "pushover": kind = ChannelKind.Pushover; return true;
                case "webhook": kind = ChannelKind.Webhook; return true;
                case "ntfy": kind = ChannelKind.Ntfy; return true;
                default: return false;
            }
        }
    }

    /// <summary>
    /// One way of reaching one person. A recipient contributes up to two of
    /// these - email and Pushover - because they are two different accounts;
    /// an endpoint contributes one, because it is one account.
    /// </summary>
    public sealed class Delivery {
        public ChannelKind Channel { get; set; }
        public Recipient Recipient { get; set; }
        public Endpoint Endpoint { get; set; }

        /// <summary>
        /// When both Recipient and Endpoint are set, the recipient wins. The result is null when
        /// neither is set.
        /// </summary>
        public string DestinationId { get { return Recipient == null ? (Endpoint == null ? null : Endpoint.Id) : Recipient.Id; } }
        /// <summary>
        /// Uses the same precedence as DestinationId and falls back to the id when the name is
        /// null.
        /// </summary>
        public string DestinationName { get { return Recipient != null ? (Recipient.Name ?? Recipient.Id) : (Endpoint == null ? null : Endpoint.Name ?? Endpoint.Id); } }

        /// <summary>
        /// Uses the same precedence as DestinationId: a recipient's quiet hours hide an endpoint's.
        /// </summary>
        public QuietHours QuietHours { get { return Recipient == null ? (Endpoint == null ? null : Endpoint.QuietHours) : Recipient.QuietHours; } }
    }

    /// <summary>
    /// A message and the deliveries it would make, before any of them is
    /// tried. The message exists even when nothing will be sent.
    /// </summary>
    public sealed class DeliveryPlan {
        public Message Message { get; set; }
        /// <summary>
        /// Only Stopped sets this to false. A plan can be allowed and still have no deliveries, so
        /// callers check both.
        /// </summary>
        public bool Allowed { get; set; } = true;
        public List<Delivery> Deliveries { get; } = new List<Delivery>();
        public List<string> Notes { get; } = new List<string>();
    }

    public static class DeliveryPlanner {
        /// <summary>The wire form of a template, with its text expanded when a context is given.</summary>
        public static Message ToMessage(Template template, TemplateContext context = null) {
            MessageLevel level;
            // A missing or unreadable level becomes Info.
            if (!MessageLevels.TryParse(template.Level, out level)) level = MessageLevel.Info;

            // Expansion happens once, here, rather than at each channel. With
            // no context the text is taken as it stands.
            Func<string, string> expand = text =>
                context == null ? text : TemplateExpander.Expand(text, context);

            // A null action list becomes an empty one. Each action is copied into a new
            // MessageAction, and action text is not expanded.
            return new Message {
                Subject = expand(template.Subject),
                Body = expand(template.Body),
                Level = level,
                Link = expand(template.Link),
                LinkTitle = expand(template.LinkTitle),
                Inbox = template.Inbox,
                KeepFor = template.KeepFor,
                Protected = template.Protected,
                Tag = expand(template.Tag),
                Actions = new List<MessageAction>((template.Actions ?? new List<TemplateAction>()).Select(a =>
                    new MessageAction { Label = a.Label, Confirm = a.Confirm, Event = a.Event })),
                PushoverPriority = template.PushoverPriority,
                PushoverSound = template.PushoverSound
            };
        }

        /// <summary>Find a template by its name or its id, capitalisation ignored.</summary>
        public static Template FindTemplate(NotificationSettings settings, string nameOrId) {
            // Returns null when there are no settings or the name is blank.
            if (settings == null || string.IsNullOrWhiteSpace(nameOrId)) return null;
            var wanted = nameOrId.Trim();
            // A name match anywhere in the list wins over an id match. Names are trimmed before
            // comparing; ids are compared as stored, against the trimmed input.
            return settings.Templates.FirstOrDefault(t =>
                string.Equals((t.Name ?? "").Trim(), wanted, StringComparison.OrdinalIgnoreCase))
                ?? settings.Templates.FirstOrDefault(t =>
                string.Equals(t.Id, wanted, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The deliveries a template makes - the button path. The template
        /// names who hears it, so its level is not checked against a minimum.
        /// </summary>
        public static DeliveryPlan ForTemplate(NotificationSettings settings, Template template, TemplateContext context = null) {
            // The message is built before any check, so a stopped plan still carries it.
            var plan = new DeliveryPlan { Message = ToMessage(template, context) };

            if (!settings.Enabled) return Stopped(plan, "Notifications are turned off.");
            if (!template.Enabled) return Stopped(plan, "The template '" + template.Name + "' is turned off.");

            // Results follow the template's id order. An id listed twice yields the recipient
            // twice, and so two sets of deliveries.
            var recipients = Lookup(settings.Recipients, template.RecipientIds, r => r.Id, "recipient", plan);
            var endpoints = Lookup(settings.Endpoints, template.EndpointIds, e => e.Id, "destination", plan);

            // A template that goes to the inbox gets no note even when it addresses nobody.
            if (recipients.Count == 0 && endpoints.Count == 0 && !template.Inbox)
                plan.Notes.Add("The template '" + template.Name + "' has no recipients.");

            // With false, a turned-off recipient or endpoint is skipped with a note rather than
            // used.
            AddDeliveries(settings, recipients, endpoints, plan, false);
            return plan;
        }

        /// <summary>
        /// The deliveries a message makes - the message path. With an
        /// explicit channel list the message names who hears it, and anyone not
        /// named gets nothing; the rest are chosen by the minimum level each
        /// one takes.
        /// </summary>
        public static DeliveryPlan ForMessage(NotificationSettings settings, Message message) {
            var plan = new DeliveryPlan { Message = message };

            if (!settings.Enabled) return Stopped(plan, "Notifications are turned off.");

            List<Recipient> recipients;
            List<Endpoint> endpoints;

            // An explicit channel list bypasses MinLevel entirely; everyone named is addressed
            // whatever the message level.
            if (message.Channels != null && message.Channels.Count > 0) {
                recipients = new List<Recipient>();
                endpoints = new List<Endpoint>();

                // Ids are matched without regard to case. Unknown ids become notes, and a repeated
                // id adds the same target again.
                foreach (var id in message.Channels) {
                    // A recipient with the id is taken before an endpoint with the same id.
                    var recipient = settings.Recipients.FirstOrDefault(r => SameId(r.Id, id));
                    var endpoint = settings.Endpoints.FirstOrDefault(e => SameId(e.Id, id));
                    if (recipient != null) recipients.Add(recipient);
                    else if (endpoint != null) endpoints.Add(endpoint);
                    else plan.Notes.Add("There is no recipient or destination called '" + id + "'.");
                }
            } else {
                // Each recipient and endpoint is kept when Reaches passes for its own MinLevel.
                recipients = settings.Recipients.Where(r =>
                    Reaches(message.Level, r.MinLevel)).ToList();
                endpoints = settings.Endpoints.Where(e =>
                    Reaches(message.Level, e.MinLevel)).ToList();

                // This tells "nobody is configured" apart from "everyone was filtered out by
                // level".
                if (settings.Recipients.Count + settings.Endpoints.Count == 0)
                    plan.Notes.Add("There are no recipients.");
                else if (recipients.Count + endpoints.Count == 0)
                    plan.Notes.Add("No recipient takes " + MessageLevels.ToName(message.Level) + " messages.");
            }

            AddDeliveries(settings, recipients, endpoints, plan, false);
            return plan;
        }

        /// <summary>Deliveries to an explicit set of recipients - the Test buttons.</summary>
        public static DeliveryPlan ForTest(NotificationSettings settings, Message message, IEnumerable<Recipient> recipients, IEnumerable<Endpoint> endpoints = null) {
            var plan = new DeliveryPlan { Message = message };
            // recipients must not be null, because ToList is called on it directly; a null
            // endpoints is treated as empty.
            var who = recipients.ToList();
            var where = (endpoints ?? Enumerable.Empty<Endpoint>()).ToList();
            // settings.Enabled is not checked here. Passing true keeps turned-off recipients and
            // endpoints, so a test still reaches them.
            if (who.Count + where.Count == 0) plan.Notes.Add("There are no recipients to test with.");
            AddDeliveries(settings, who, where, plan, true);
            return plan;
        }

        /// <summary>Whether a message is loud enough for someone with this minimum.</summary>
        public static bool Reaches(MessageLevel level, string minimum) {
            MessageLevel floor;
            // A blank or unreadable minimum counts as Info. The comparison then relies on
            // MessageLevel values being ordered from quiet to loud.
            if (!MessageLevels.TryParse(minimum, out floor)) floor = MessageLevel.Info;
            return level >= floor;
        }

        /// <summary>
        /// This changes the given plan in place and returns it, so callers can return it straight
        /// away.
        /// </summary>
        private static DeliveryPlan Stopped(DeliveryPlan plan, string why) {
            plan.Allowed = false;
            plan.Notes.Add(why);
            return plan;
        }

        private static bool SameId(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }

        /// <summary>
        /// Each id takes the first item whose id matches without regard to case. A null id list
        /// yields an empty result. Each missing id adds one note that uses the word passed in as
        /// what.
        /// </summary>
        private static List<T> Lookup<T>(List<T> all, List<string> ids, Func<T, string> idOf, string what, DeliveryPlan plan) {
            var found = new List<T>();
            foreach (var id in ids ?? new List<string>()) {
                var match = all.FirstOrDefault(x => SameId(idOf(x), id));
                if (match == null) plan.Notes.Add("The template lists a " + what + " that no longer exists (" + id + ").");
                else found.Add(match);
            }
            return found;
        }

        private static void AddDeliveries(NotificationSettings settings, IEnumerable<Recipient> recipients, IEnumerable<Endpoint> endpoints, DeliveryPlan plan, bool includeDisabled) {
            // Channel readiness is read once per plan, not once per recipient.
            bool email = settings.EmailReady();
            bool pushover = settings.Pushover != null && settings.Pushover.IsConfigured();

            // These flags record that someone had an address for a channel, so that one note per
            // plan can explain an unconfigured channel instead of one note per recipient.
            bool wantedEmail = false, wantedPushover = false;

            foreach (var recipient in recipients) {
                if (!recipient.Enabled && !includeDisabled) {
                    plan.Notes.Add((recipient.Name ?? recipient.Id) + " is turned off.");
                    continue;
                }

                // With an address but no working email setup, no delivery is added and only the
                // flag is set.
                if (!string.IsNullOrWhiteSpace(recipient.Email)) {
                    wantedEmail = true;
                    if (email) plan.Deliveries.Add(new Delivery { Channel = ChannelKind.Email, Recipient = recipient });
                }
                if (!string.IsNullOrWhiteSpace(recipient.PushoverKey)) {
                    wantedPushover = true;
                    if (pushover) plan.Deliveries.Add(new Delivery { Channel = ChannelKind.Pushover, Recipient = recipient });
                }
                // A recipient with both an email address and a Pushover key gets two deliveries;
                // one with neither gets only this note.
                if (string.IsNullOrWhiteSpace(recipient.Email) && string.IsNullOrWhiteSpace(recipient.PushoverKey))
                    plan.Notes.Add((recipient.Name ?? recipient.Id) + " has no email address or Pushover key.");
            }

            foreach (var endpoint in endpoints) {
                if (!endpoint.Enabled && !includeDisabled) {
                    plan.Notes.Add((endpoint.Name ?? endpoint.Id) + " is turned off.");
                    continue;
                }
                // An endpoint with no URL is skipped with a note, even in a test.
                if (string.IsNullOrWhiteSpace(endpoint.Url)) {
                    plan.Notes.Add((endpoint.Name ?? endpoint.Id) + " has no URL.");
                    continue;
                }
                // This is an exact, case-sensitive comparison: "ntfy" gives Ntfy, while anything
                // else, including "Ntfy" or null, is treated as a webhook.
                var kind = endpoint.Kind == "ntfy" ? ChannelKind.Ntfy : ChannelKind.Webhook;
                plan.Deliveries.Add(new Delivery { Channel = kind, Endpoint = endpoint });
            }

            // These notes are added after every recipient and endpoint note.
            if (wantedEmail && !email) plan.Notes.Add("Email is not set up, so no email was sent.");
            if (wantedPushover && !pushover) plan.Notes.Add("Pushover is not set up, so no Pushover message was sent.");
        }
    }
}
