/*
 * Keeps secret values out of settings that are handed out, and restores them when edited settings
 * come back. Mask builds a deep Copy and replaces each non-empty secret with Placeholder. The
 * secrets are the send token, SMTP password, SendGrid key, Pushover app token, inbox clear code,
 * recipient Pushover keys, endpoint tokens and the values of headers whose names look secret.
 * MergeSecrets reverses this on incoming settings: wherever a field still equals Placeholder, it
 * takes the value from the stored settings, matching recipients and endpoints by Id and headers by
 * name. An untouched masked field therefore keeps its stored secret, while any other value
 * replaces it.
 */
using System.Collections.Generic;
using System.Linq;
namespace Sellevan.Notifications.Engine.Settings
{
    public static class SecretMasking
    {
        public const string Placeholder = "********";
        /// <summary>
        /// Matched as substrings of the lower-cased header name, not as whole names.
        /// </summary>
        private static readonly string[] SecretHeaderWords = new[] { "authorization", "token", "key", "secret", "password", "signature" };
        /// <summary>
        /// For example, "X-Api-Key" lower-cases to "x-api-key", which contains "key", so it returns
        /// true, while "Content-Type" returns false. Null or blank names are never secret.
        /// </summary>
        public static bool IsSecretHeader(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }
            string lower = name.ToLowerInvariant();
            return SecretHeaderWords.Any(w => lower.Contains(w));
        }
        /// <summary>
        /// Works on a deep copy, so the caller's settings keep their real secrets, although Copy
        /// first normalises the original in place.
        /// </summary>
        public static NotificationSettings Mask(NotificationSettings settings)
        {
            NotificationSettings copy = Copy(settings);
            copy.SendToken = MaskValue(copy.SendToken);
            copy.Smtp.Password = MaskValue(copy.Smtp.Password);
            copy.SendGrid.ApiKey = MaskValue(copy.SendGrid.ApiKey);
            copy.Pushover.AppToken = MaskValue(copy.Pushover.AppToken);
            copy.Inbox.ClearCode = MaskValue(copy.Inbox.ClearCode);
            foreach (Recipient recipient in copy.Recipients)
            {
                recipient.PushoverKey = MaskValue(recipient.PushoverKey);
            }
            foreach (Endpoint endpoint in copy.Endpoints)
            {
                endpoint.Token = MaskValue(endpoint.Token);
                // Only headers with secret-looking names are masked, and others such as
                // Content-Type keep their real values.
                foreach (Header header in endpoint.Headers.Where(h => IsSecretHeader(h.Name)))
                {
                    header.Value = MaskValue(header.Value);
                }
            }
            return copy;
        }
        /// <summary>
        /// Writes into incoming only, while stored is read for its values and otherwise only
        /// normalised. It must run on settings that came back from Mask, because only fields still
        /// equal to Placeholder are restored.
        /// </summary>
        public static void MergeSecrets(NotificationSettings incoming, NotificationSettings stored)
        {
            // Normalise fills in missing nested objects and lists on both instances, so the
            // property accesses and lookups below find no null members.
            SettingsNormaliser.Normalise(incoming);
            SettingsNormaliser.Normalise(stored);

            // Only an exact match counts, so any other value, including an empty string or null,
            // is kept as the new setting.
            bool SentPlaceholder(string value)
            {
                return value == Placeholder;
            }
            // Ids and header names are compared ignoring case, so "Alarm" finds a stored "alarm".
            bool SameId(string a, string b)
            {
                return string.Equals(a, b, System.StringComparison.OrdinalIgnoreCase);
            }

            if (SentPlaceholder(incoming.SendToken))
            {
                incoming.SendToken = stored.SendToken;
            }
            if (SentPlaceholder(incoming.Smtp.Password))
            {
                incoming.Smtp.Password = stored.Smtp.Password;
            }
            if (SentPlaceholder(incoming.SendGrid.ApiKey))
            {
                incoming.SendGrid.ApiKey = stored.SendGrid.ApiKey;
            }
            if (SentPlaceholder(incoming.Pushover.AppToken))
            {
                incoming.Pushover.AppToken = stored.Pushover.AppToken;
            }
            if (SentPlaceholder(incoming.Inbox.ClearCode))
            {
                incoming.Inbox.ClearCode = stored.Inbox.ClearCode;
            }
            foreach (Recipient recipient in incoming.Recipients.Where(r => SentPlaceholder(r.PushoverKey)))
            {
                // With duplicate ids the first stored recipient wins. A recipient with no stored
                // match, such as a new one or one whose id changed, gets a null key instead of the
                // placeholder text.
                Recipient old = stored.Recipients.FirstOrDefault(r => SameId(r.Id, recipient.Id));
                recipient.PushoverKey = old == null ? null : old.PushoverKey;
            }
            foreach (Endpoint endpoint in incoming.Endpoints)
            {
                // Looked up once per endpoint because both the token and the header values below
                // restore from it.
                Endpoint old = stored.Endpoints.FirstOrDefault(e => SameId(e.Id, endpoint.Id));
                if (SentPlaceholder(endpoint.Token))
                {
                    endpoint.Token = old == null ? null : old.Token;
                }
                // Any header whose value is the placeholder is restored, whatever its name. It is
                // matched by name within the same endpoint, and a renamed header or an endpoint
                // with no stored match ends up with a null value.
                foreach (Header header in endpoint.Headers.Where(h => SentPlaceholder(h.Value)))
                {
                    Header oldHeader = old == null ? null : old.Headers.FirstOrDefault(h => string.Equals(h.Name, header.Name, System.StringComparison.OrdinalIgnoreCase));
                    header.Value = oldHeader == null ? null : oldHeader.Value;
                }
            }
        }
        /// <summary>
        /// Null and empty values pass through unchanged, so a reader can still tell an unset secret
        /// from a set one.
        /// </summary>
        private static string MaskValue(string value)
        {
            return string.IsNullOrEmpty(value) ? value : Placeholder;
        }
        /// <summary>
        /// Produces a deep copy in which every nested object and list is new, so editing the copy,
        /// as Mask does, never touches the source.
        /// </summary>
        public static NotificationSettings Copy(NotificationSettings source)
        {
            // Normalise mutates the source itself, filling in missing sub-objects and dropping
            // null list entries, and the copy is built from those repaired values.
            NotificationSettings v = SettingsNormaliser.Normalise(source);
            return new NotificationSettings
            {
                Enabled = v.Enabled,
                EmailProvider = v.EmailProvider,
                RepeatWindowMinutes = v.RepeatWindowMinutes,
                SendToken = v.SendToken,
                Smtp = new SmtpSettings
                {
                    Host = v.Smtp.Host,
                    Port = v.Smtp.Port,
                    Security = v.Smtp.Security,
                    Username = v.Smtp.Username,
                    Password = v.Smtp.Password,
                    FromAddress = v.Smtp.FromAddress,
                    FromName = v.Smtp.FromName
                },
                SendGrid = new SendGridSettings
                {
                    ApiKey = v.SendGrid.ApiKey,
                    FromAddress = v.SendGrid.FromAddress,
                    FromName = v.SendGrid.FromName
                },
                Pushover = new PushoverSettings
                {
                    AppToken = v.Pushover.AppToken,
                    EmergencyRetrySeconds = v.Pushover.EmergencyRetrySeconds,
                    EmergencyExpireSeconds = v.Pushover.EmergencyExpireSeconds
                },
                Inbox = new InboxSettings
                {
                    Size = v.Inbox.Size,
                    ClearCode = v.Inbox.ClearCode
                },
                Recipients = v.Recipients.Select(r => new Recipient
                {
                    Id = r.Id,
                    Name = r.Name,
                    Email = r.Email,
                    PushoverKey = r.PushoverKey,
                    Enabled = r.Enabled,
                    MinLevel = r.MinLevel,
                    QuietHours = CopyQuiet(r.QuietHours)
                }).ToList(),
                Endpoints = v.Endpoints.Select(e => new Endpoint
                {
                    Id = e.Id,
                    Name = e.Name,
                    Kind = e.Kind,
                    Enabled = e.Enabled,
                    MinLevel = e.MinLevel,
                    QuietHours = CopyQuiet(e.QuietHours),
                    Url = e.Url,
                    Method = e.Method,
                    ContentType = e.ContentType,
                    Body = e.Body,
                    Headers = e.Headers.Select(h => new Header { Name = h.Name, Value = h.Value }).ToList(),
                    Token = e.Token
                }).ToList(),
                Templates = v.Templates.Select(t => new Template
                {
                    Id = t.Id,
                    Name = t.Name,
                    Subject = t.Subject,
                    Body = t.Body,
                    Link = t.Link,
                    LinkTitle = t.LinkTitle,
                    Level = t.Level,
                    Enabled = t.Enabled,
                    RecipientIds = new List<string>(t.RecipientIds),
                    EndpointIds = new List<string>(t.EndpointIds),
                    Inbox = t.Inbox,
                    KeepFor = t.KeepFor,
                    Protected = t.Protected,
                    Tag = t.Tag,
                    Actions = t.Actions.Select(a => new TemplateAction
                    {
                        Label = a.Label,
                        Confirm = a.Confirm,
                        Event = a.Event
                    }).ToList(),
                    PushoverPriority = t.PushoverPriority,
                    PushoverSound = t.PushoverSound
                }).ToList()
            };
        }
        /// <summary>
        /// A missing window becomes an empty QuietHours, which IsSet and Contains treat as
        /// inactive.
        /// </summary>
        private static QuietHours CopyQuiet(QuietHours quiet)
        {
            return quiet == null
                ? new QuietHours()
                : new QuietHours { Start = quiet.Start, End = quiet.End };
        }
    }
}
