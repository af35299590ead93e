using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Sellevan.Notifications.Engine.Channels;
using Sellevan.Notifications.Engine.Messages;

namespace Sellevan.Notifications.Engine.Settings
{
    /// <summary>
    /// The rules the settings page enforces before anything is saved. The functions
    /// the page calls arrive already parsed, so a setting that does not make sense
    /// (a port of twelve, a recipient with no address) has to be caught here rather
    /// than failing later in the middle of sending a message.
    /// </summary>
    public static class SettingsValidator
    {
        // Ids keep to a small alphabet so no escaping is needed further on.
        private static readonly Regex IdPattern = new Regex(@"^[A-Za-z0-9-]{1,40}$");

        // Deliberately loose. The rule is that there is an @ with text either side,
        // which catches the mistakes (a name, a URL) without maintaining an RFC 5322
        // grammar here.
        private static readonly Regex EmailPattern = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");

        // Pushover's own format for the application token and a user key. Published,
        // simple, and a mistake made here is a token pasted in the wrong box rather
        // than a formatting dispute.
        private static readonly Regex PushoverKeyPattern = new Regex(@"^[A-Za-z0-9]{30}$");

        // Entered by hand and kept to letters and digits so it needs no escaping
        // anywhere that builds a URL.
        private static readonly Regex SendTokenPattern = new Regex(@"^[A-Za-z0-9]{16,64}$");

        // RFC 7230's token characters. Anything outside it in a header name would either
        // be rejected by the HTTP stack or sent as an illegal request.
        private static readonly Regex HeaderName = new Regex(@"^[A-Za-z0-9!#$%&'*+.^_`|~-]+$");

        // An event name keeps to letters, digits, spaces and hyphens rather than
        // needing a second escaping story.
        private static readonly Regex EventPattern = new Regex(@"^[A-Za-z0-9][A-Za-z0-9 -]{0,39}$");

        /// <summary>
        /// The clear code is 4 to 8 digits and nothing else; anchored at both ends so "12345x" or a
        /// leading space fails.
        /// </summary>
        private static readonly Regex Digits = new Regex(@"^[0-9]{4,8}$");

        /// <summary>
        /// Returns every problem found rather than stopping at the first, so the page can list them
        /// all at once. An empty list means the settings may be saved. A null settings object
        /// yields a single problem and nothing else is checked.
        /// </summary>
        public static IList<string> Validate(NotificationSettings settings)
        {
            var problems = new List<string>();
            if (settings == null)
            {
                problems.Add("The settings are missing.");
                return problems;
            }

            // Check what will actually be stored, so a four-digit PIN or a stray
            // hyphen in a hand-edited device key is reported rather than saved
            // silently and failing at the unlock screen.
            SettingsNormaliser.Normalise(settings);

            // Any value other than "sendgrid", including a bad one, falls through to the SMTP
            // checks below, so a mistyped provider still has its SMTP box judged as well as being
            // reported.
            if (settings.EmailProvider != NotificationSettings.EmailBySmtp && settings.EmailProvider != NotificationSettings.EmailBySendGrid)
            {
                problems.Add("Email: the provider must be 'smtp' or 'sendgrid'.");
            }
            if (settings.EmailProvider == NotificationSettings.EmailBySendGrid)
            {
                ValidateSendGrid(settings.SendGrid, problems);
            }
            else
            {
                ValidateSmtp(settings.Smtp, problems);
            }
            ValidatePushover(settings.Pushover, problems);
            ValidateInbox(settings.Inbox, problems);
            // The token is optional: blank or whitespace skips the check. Surrounding spaces are
            // trimmed before matching, so " abc... " is judged on its letters alone.
            if (!string.IsNullOrWhiteSpace(settings.SendToken) &&
                !SendTokenPattern.IsMatch(settings.SendToken.Trim()))
            {
                problems.Add("The send token must be 16 to 64 letters and digits.");
            }
            // Zero is allowed and is the lower bound; 1440 is 24 × 60, a full day.
            if (settings.RepeatWindowMinutes < 0 || settings.RepeatWindowMinutes > 1440)
            {
                problems.Add("The repeat window must be between 0 and 1440 minutes (a day).");
            }

            var recipients = settings.Recipients;
            // Going over the limit is reported, but every recipient is still checked so the other
            // problems show in the same pass.
            if (recipients.Count > NotificationSettings.MaxRecipients)
            {
                problems.Add("There can be at most " + NotificationSettings.MaxRecipients + " recipients.");
            }
            // Case-insensitive, so "Front-Desk" and "front-desk" count as the same id.
            var idsSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var recipient in recipients)
            {
                // The label falls back to a generic wording when the name is blank, so later
                // messages still read sensibly.
                var label = string.IsNullOrWhiteSpace(recipient.Name)
                    ? "A recipient" : "Recipient '" + recipient.Name.Trim() + "'";
                if (string.IsNullOrWhiteSpace(recipient.Name))
                {
                    problems.Add("Every recipient needs a name.");
                }
                // A null or malformed id is not added to the seen set, so it cannot also be
                // reported as a duplicate.
                if (recipient.Id == null || !IdPattern.IsMatch(recipient.Id))
                {
                    problems.Add(label + " has a missing or unusable id (letters, digits and '-' only).");
                }
                else if (!idsSeen.Add(recipient.Id))
                {
                    // The id is the recipient's identity: it is what a template refers
                    // to, so two recipients sharing one are refused at the page.
                    problems.Add(label + " has the same id as another recipient.");
                }
                ValidateRouting(label, recipient.MinLevel, recipient.QuietHours, problems);
                if (!string.IsNullOrWhiteSpace(recipient.Email) &&
                    !EmailPattern.IsMatch(recipient.Email.Trim()))
                {
                    problems.Add(label + ": '" + recipient.Email.Trim() + "' is not an email address.");
                }
                // A masked value sent back by the page stands for the stored key and is not
                // checked against the 30-character pattern.
                if (!string.IsNullOrWhiteSpace(recipient.PushoverKey) &&
                    !IsSecretPlaceholder(recipient.PushoverKey) &&
                    !PushoverKeyPattern.IsMatch(recipient.PushoverKey.Trim()))
                {
                    problems.Add(label + ": a Pushover key is 30 letters and digits.");
                }
            }

            var endpoints = settings.Endpoints;
            if (endpoints.Count > NotificationSettings.MaxEndpoints)
            {
                problems.Add("There can be at most " + NotificationSettings.MaxEndpoints + " webhook and ntfy destinations.");
            }
            // Recipient and destination ids share one id space.
            var endpointIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var endpoint in endpoints)
            {
                var label = string.IsNullOrWhiteSpace(endpoint.Name)
                    ? "A destination" : "Destination '" + endpoint.Name.Trim() + "'";
                if (string.IsNullOrWhiteSpace(endpoint.Name))
                {
                    problems.Add("Every webhook and ntfy destination needs a name.");
                }
                // Destination ids are compared against recipient ids as well as against each
                // other, using the same case-insensitive rule.
                if (endpoint.Id == null || !IdPattern.IsMatch(endpoint.Id))
                {
                    problems.Add(label + " has a missing or unusable id (letters, digits and '-' only).");
                }
                else if (idsSeen.Contains(endpoint.Id) || !endpointIds.Add(endpoint.Id))
                {
                    problems.Add(label + " has the same id as another recipient or destination.");
                }
                if (endpoint.Kind != "webhook" && endpoint.Kind != "ntfy")
                {
                    problems.Add(label + ": the kind must be 'webhook' or 'ntfy'.");
                }
                // A null URL is treated as empty, so it is reported as missing rather than
                // throwing.
                var url = (endpoint.Url ?? string.Empty).Trim();
                // Only the shape of the URL is judged here. Its placeholders are expanded
                // per message and escaped for the address they land in, so the text as
                // stored is not yet a URL.
                var shape = Messages.TemplateExpander.Expand(url, new TemplateContext(), _ => "x");
                Uri parsed;
                if (url.Length == 0)
                {
                    problems.Add(label + " needs a URL.");
                }
                else if (!Uri.TryCreate(shape, UriKind.Absolute, out parsed) ||
                         (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps))
                {
                    problems.Add(label + ": the URL must start with http:// or https://.");
                }
                if (endpoint.Kind == "webhook")
                {
                    // A missing method counts as POST, and case is ignored, so "post" passes.
                    var method = (endpoint.Method ?? "POST").Trim().ToUpperInvariant();
                    if (method != "POST" && method != "PUT" && method != "GET")
                    {
                        problems.Add(label + ": the method must be POST, PUT or GET.");
                    }
                    if ((endpoint.Body ?? string.Empty).Length > 4000)
                    {
                        problems.Add(label + ": the body template is longer than " + 4000 + " characters.");
                    }
                    // Headers with a blank name are skipped rather than reported.
                    foreach (var header in endpoint.Headers.Where(h => !string.IsNullOrWhiteSpace(h.Name)))
                    {
                        if (!HeaderName.IsMatch(header.Name.Trim()))
                        {
                            problems.Add(label + ": '" + header.Name
                                + "' is not a usable header name.");
                        }
                    }
                }
                ValidateRouting(label, endpoint.MinLevel, endpoint.QuietHours, problems);
            }

            var templates = settings.Templates;
            if (templates.Count > NotificationSettings.MaxTemplates)
            {
                problems.Add("There can be at most " + NotificationSettings.MaxTemplates + " templates.");
            }
            // Unlike recipients and destinations, template ids have an id space of their own.
            var templateIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var templateNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var template in templates)
            {
                var label = string.IsNullOrWhiteSpace(template.Name)
                    ? "A template" : "Template '" + template.Name.Trim() + "'";
                if (string.IsNullOrWhiteSpace(template.Name))
                {
                    problems.Add("Every template needs a name.");
                }
                else if (!templateNames.Add(template.Name.Trim()))
                {
                    // A name collision would leave a template unreachable in programming,
                    // which finds by name.
                    problems.Add(label + " has the same name as another template. "
                        + "Programming finds templates by name.");
                }
                if (template.Id == null || !IdPattern.IsMatch(template.Id))
                {
                    problems.Add(label + " has a missing or unusable id (letters, digits and '-' only).");
                }
                else if (!templateIds.Add(template.Id))
                {
                    problems.Add(label + " has the same id as another template.");
                }
                if (MessageLevels.TryParse(template.Level, out _) == false)
                {
                    problems.Add(label + ": the level must be info, notice, warning or critical.");
                }
                // Builds the message the template would send and reuses its own rules, so a
                // template is refused for the same limits a sent message would be. The null
                // argument stands for no programming values.
                foreach (var problem in Delivery.DeliveryPlanner.ToMessage(template, null).Validate())
                {
                    problems.Add(label + ": " + problem);
                }

                // Each reference must match an existing recipient id, ignoring case, in line with
                // how duplicates are detected.
                foreach (var recipientId in template.RecipientIds)
                {
                    if (!recipients.Any(r => string.Equals(r.Id, recipientId, StringComparison.OrdinalIgnoreCase)))
                    {
                        problems.Add(label + " lists a recipient that does not exist (" + recipientId + ").");
                    }
                }
                foreach (var endpointId in template.EndpointIds)
                {
                    if (!endpoints.Any(e => string.Equals(e.Id, endpointId, StringComparison.OrdinalIgnoreCase)))
                    {
                        problems.Add(label + " lists a destination that does not exist (" + endpointId + ").");
                    }
                }
                if (template.Actions.Any(a => !string.IsNullOrWhiteSpace(a.Event)
                    && !EventPattern.IsMatch(a.Event.Trim())))
                {
                    problems.Add(label + ": a button's event name may use letters, digits, spaces and '-' only (at most 40).");
                }
                // An unset priority is allowed; only a supplied value outside -2 to 2 is refused.
                if (template.PushoverPriority.HasValue &&
                    (template.PushoverPriority.Value < -2 || template.PushoverPriority.Value > 2))
                {
                    problems.Add(label + ": the Pushover priority must be between -2 and 2.");
                }
                if (!Channels.Pushover.IsKnownSound(template.PushoverSound))
                {
                    problems.Add(label + ": '" + template.PushoverSound + "' is not a Pushover sound.");
                }
                if (!string.IsNullOrWhiteSpace(template.Link))
                {
                    Uri linkUri;
                    if (!Uri.TryCreate(template.Link.Trim(), UriKind.Absolute, out linkUri)
                        || (linkUri.Scheme != Uri.UriSchemeHttp && linkUri.Scheme != Uri.UriSchemeHttps))
                    {
                        problems.Add(label + ": the link must start with http:// or https://.");
                    }
                }
            }

            return problems;
        }

        /// <summary>
        /// A blank minimum level is allowed. Quiet hours are optional when both ends are blank, but
        /// one end alone is reported, since both must parse.
        /// </summary>
        private static void ValidateRouting(string label, string minLevel, QuietHours quiet,
                                            List<string> problems)
        {
            MessageLevel ignore;
            if (!string.IsNullOrWhiteSpace(minLevel) && !MessageLevels.TryParse(minLevel, out ignore))
            {
                problems.Add(label + ": the minimum level must be info, notice, warning or critical.");
            }
            if (quiet == null || (string.IsNullOrWhiteSpace(quiet.Start) &&
                                  string.IsNullOrWhiteSpace(quiet.End)))
            {
                return;
            }
            TimeSpan ignoreTime;
            if (!QuietHours.TryParse(quiet.Start, out ignoreTime)
                || !QuietHours.TryParse(quiet.End, out ignoreTime))
            {
                problems.Add(label + ": quiet hours need a start and an end as HH:mm, e.g. 22:00 and 07:00.");
            }
        }

        private static void ValidateSendGrid(SendGridSettings sendGrid, List<string> problems)
        {
            // A box that has been left entirely empty means the channel is off.
            if (string.IsNullOrWhiteSpace(sendGrid.ApiKey)
                && string.IsNullOrWhiteSpace(sendGrid.FromAddress))
            {
                return;
            }
            // Once either box has text, both are required. A missing From address stops the
            // checks, so no format error is added on top of it.
            if (string.IsNullOrWhiteSpace(sendGrid.ApiKey))
            {
                problems.Add("SendGrid: enter the API key.");
            }
            if (string.IsNullOrWhiteSpace(sendGrid.FromAddress))
            {
                problems.Add("SendGrid: enter a From address that SendGrid has verified.");
                return;
            }
            if (!EmailPattern.IsMatch(sendGrid.FromAddress.Trim()))
            {
                problems.Add("SendGrid: the From address '" + sendGrid.FromAddress.Trim()
                    + "' is not an email address.");
            }
        }

        private static void ValidateInbox(InboxSettings inbox, List<string> problems)
        {
            // Both 1 and 100 are allowed; zero is refused.
            if (inbox.Size < 1 || inbox.Size > InboxSettings.MaxSize)
            {
                problems.Add("Inbox: it can keep between 1 and " + InboxSettings.MaxSize + " messages.");
            }
            // A null or empty clear code is allowed, as is the masked placeholder.
            if (!string.IsNullOrEmpty(inbox.ClearCode) && !IsSecretPlaceholder(inbox.ClearCode)
                && !Digits.IsMatch(inbox.ClearCode))
            {
                problems.Add("Inbox: the clear code is 4 to 8 digits.");
            }
        }

        private static void ValidateSmtp(SmtpSettings smtp, List<string> problems)
        {
            // An entirely empty SMTP box is not an error: it simply means the channel is off.
            if (!smtp.IsConfigured())
            {
                return;
            }
            // The range check and the 465 check are independent, so a port can fail only one of
            // them.
            if (smtp.Port < 1 || smtp.Port > 65535)
            {
                problems.Add("Email: the port must be between 1 and 65535 (587 for most servers).");
            }
            if (smtp.Port == 465)
            {
                // Port 465 is SMTP-over-TLS from the first byte. The bundled sender only
                // speaks plaintext-then-STARTTLS, so accepting 465 would store a setting
                // that can never deliver.
                problems.Add("Email: port 465 (implicit TLS) is not supported. Use 587 with STARTTLS.");
            }
            if (smtp.Security != "starttls" && smtp.Security != "none")
            {
                problems.Add("Email: security must be 'starttls' or 'none'.");
            }
            // The From address can come from the username when none is given, so an empty From box
            // alone is not an error.
            var from = smtp.EffectiveFromAddress();
            if (string.IsNullOrWhiteSpace(from))
            {
                problems.Add("Email: enter a From address (or a username that is an email address).");
                return;
            }
            if (!EmailPattern.IsMatch(from.Trim()))
            {
                problems.Add("Email: the From address '" + from.Trim() + "' is not an email address.");
            }
        }

        private static void ValidatePushover(PushoverSettings pushover, List<string> problems)
        {
            if (!pushover.IsConfigured())
            {
                return;
            }
            if (!IsSecretPlaceholder(pushover.AppToken)
                && !PushoverKeyPattern.IsMatch(pushover.AppToken.Trim()))
            {
                problems.Add("Pushover: the application token is 30 letters and digits.");
            }
            // Retry must be at least 30 seconds; expiry must lie between the retry time and 10800
            // seconds. For example, a retry of 60 allows an expiry of 60 to 10800.
            if (pushover.EmergencyRetrySeconds < Pushover.MinRetrySeconds)
            {
                problems.Add("Pushover: critical messages can repeat at most every " + Pushover.MinRetrySeconds + " seconds.");
            }
            if (pushover.EmergencyExpireSeconds < pushover.EmergencyRetrySeconds ||
                pushover.EmergencyExpireSeconds > Pushover.MaxExpireSeconds)
            {
                problems.Add("Pushover: critical messages stop repeating after between the retry time and "
                    + Pushover.MaxExpireSeconds + " seconds (3 hours).");
            }
        }

        /// <summary>
        /// Only the exact eight-asterisk mask matches; any other run of asterisks is checked as a
        /// real value.
        /// </summary>
        private static bool IsSecretPlaceholder(string value)
        {
            // The page shows a stored secret masked as asterisks. Saving the page without
            // retyping it sends the mask back, which means "keep the stored value".
            return value == "********";
        }
    }
}
