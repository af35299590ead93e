/*
 * Holds the notification configuration as plain mutable objects whose defaults are set at
 * construction. The top-level NotificationSettings owns the email provider choice, the provider
 * credentials, the recipient, endpoint and template lists, and the inbox options. Recipients and
 * endpoints each carry a minimum level and a QuietHours window, and templates refer to them by id
 * through RecipientIds and EndpointIds. QuietHours parses its Start and End text on every call, so
 * a malformed value makes the window inactive rather than throwing. The Max* and string constants
 * are declared here for other code to apply, and nothing in these classes enforces them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
namespace Sellevan.Notifications.Engine.Settings
{
    public sealed class NotificationSettings
    {
        public bool Enabled { get; set; } = true;
        /// <summary>
        /// Only the exact value of EmailBySendGrid selects SendGrid in EmailReady, and every other
        /// value, blank included, is treated as SMTP.
        /// </summary>
        public string EmailProvider { get; set; } = EmailBySmtp;
        public SmtpSettings Smtp { get; set; } = new SmtpSettings();
        public SendGridSettings SendGrid { get; set; } = new SendGridSettings();
        public PushoverSettings Pushover { get; set; } = new PushoverSettings();
        public List<Recipient> Recipients { get; set; } = new List<Recipient>();
        public List<Endpoint> Endpoints { get; set; } = new List<Endpoint>();
        public List<Template> Templates { get; set; } = new List<Template>();
        public InboxSettings Inbox { get; set; } = new InboxSettings();
        public int RepeatWindowMinutes { get; set; } = 10;
        public string SendToken { get; set; }
        public const int MaxRecipients = 20;
        public const int MaxEndpoints = 10;
        public const int MaxTemplates = 50;
        public const string EmailBySmtp = "smtp";
        public const string EmailBySendGrid = "sendgrid";
        /// <summary>
        /// Checks only the provider currently selected. The comparison is ordinal and
        /// case-sensitive, so "SendGrid" falls through to the SMTP check, and a null sub-object
        /// counts as not ready instead of throwing.
        /// </summary>
        public bool EmailReady()
        {
            if (EmailProvider == EmailBySendGrid)
            {
                return SendGrid != null && SendGrid.IsConfigured();
            }
            return Smtp != null && Smtp.IsConfigured();
        }
    }

    public sealed class SmtpSettings
    {
        public const string SecurityStartTls = "starttls";
        public const string SecurityNone = "none";
        public string Host { get; set; }
        public int Port { get; set; } = 587;
        public string Security { get; set; } = SecurityStartTls;
        public string Username { get; set; }
        public string Password { get; set; }
        public string FromAddress { get; set; }
        public string FromName { get; set; } = "Crestron Home";
        /// <summary>
        /// A non-blank host is enough to count as configured, and port, security, credentials and
        /// sender addresses are not checked.
        /// </summary>
        public bool IsConfigured()
        {
            return !string.IsNullOrWhiteSpace(Host);
        }
        /// <summary>
        /// When FromAddress is blank the login name is used as the sender instead, returned as it
        /// is, so it is null or blank if Username is too.
        /// </summary>
        public string EffectiveFromAddress()
        {
            if (!string.IsNullOrWhiteSpace(FromAddress))
            {
                return FromAddress;
            }
            return Username;
        }
    }

    public sealed class SendGridSettings
    {
        public string ApiKey { get; set; }
        public string FromAddress { get; set; }
        public string FromName { get; set; } = "Crestron Home";
        /// <summary>
        /// Unlike SMTP, both the key and a sender address are required.
        /// </summary>
        public bool IsConfigured()
        {
            return !string.IsNullOrWhiteSpace(ApiKey) && !string.IsNullOrWhiteSpace(FromAddress);
        }
    }

    public sealed class PushoverSettings
    {
        public string AppToken { get; set; }
        public int EmergencyRetrySeconds { get; set; } = 60;
        public int EmergencyExpireSeconds { get; set; } = 3600;
        public bool IsConfigured()
        {
            return !string.IsNullOrWhiteSpace(AppToken);
        }
    }

    public sealed class Recipient
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool Enabled { get; set; } = true;
        public string Email { get; set; }
        public string PushoverKey { get; set; }
        public string MinLevel { get; set; } = "info";
        public QuietHours QuietHours { get; set; } = new QuietHours();
    }

    public sealed class Endpoint
    {
        public const string KindWebhook = "webhook";
        public const string KindNtfy = "ntfy";
        public string Id { get; set; }
        public string Name { get; set; }
        public string Kind { get; set; } = KindWebhook;
        public bool Enabled { get; set; } = true;
        public string MinLevel { get; set; } = "info";
        public QuietHours QuietHours { get; set; } = new QuietHours();
        public string Url { get; set; }
        public string Method { get; set; } = "POST";
        public string ContentType { get; set; } = "application/json";
        public string Body { get; set; }
        public List<Header> Headers { get; set; } = new List<Header>();
        public string Token { get; set; }
    }

    public sealed class Header
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// Holds a daily window as 24-hour "H:mm" text, with Start inclusive and End exclusive, and the
    /// window may wrap past midnight.
    /// </summary>
    public sealed class QuietHours
    {
        public string Start { get; set; }
        public string End { get; set; }
        /// <summary>
        /// Equal start and end count as not set, so "08:00" to "08:00" is no window at all rather
        /// than a full day.
        /// </summary>
        public bool IsSet()
        {
            TimeSpan start;
            TimeSpan end;
            return TryParse(Start, out start) && TryParse(End, out end) && start != end;
        }
        /// <summary>
        /// For example, with Start "22:00" and End "07:00" the window wraps: 23:30 matches through
        /// now &gt;= start, 06:59 matches through now &lt; end, and 07:00 and 12:00 do not.
        /// </summary>
        public bool Contains(DateTime local)
        {
            TimeSpan start;
            TimeSpan end;
            if (!TryParse(Start, out start) || !TryParse(End, out end) || start == end)
            {
                return false;
            }

            TimeSpan now = local.TimeOfDay;
            // A same-day window such as 09:00 to 17:00 needs both bounds to hold.
            if (start < end)
            {
                return now >= start && now < end;
            }
            return now >= start || now < end;
        }
        /// <summary>
        /// Returns the moment the current quiet period ends, or local unchanged when local is
        /// outside the window. With 22:00 to 07:00 at 23:30, today's 07:00 is already past, so the
        /// next day's 07:00 is returned, while at 06:00 today's 07:00 is returned.
        /// </summary>
        public DateTime EndAfter(DateTime local)
        {
            TimeSpan end;
            if (!Contains(local) || !TryParse(End, out end))
            {
                return local;
            }
            DateTime candidate = local.Date + end;
            // An end at or before the current time means the window began before midnight and ends
            // tomorrow.
            if (candidate <= local)
            {
                return candidate.AddDays(1);
            }
            return candidate;
        }
        /// <summary>
        /// Trims the value and accepts "7:30" or "07:30" in the invariant culture, while seconds,
        /// AM/PM or blank text fail. On failure time is left at zero.
        /// </summary>
        public static bool TryParse(string value, out TimeSpan time)
        {
            time = TimeSpan.Zero;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }
            DateTime parsed;
            if (!DateTime.TryParseExact(value.Trim(), new string[] { "HH:mm", "H:mm" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
            {
                return false;
            }
            time = parsed.TimeOfDay;
            return true;
        }
    }

    public sealed class Template
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool Enabled { get; set; } = true;
        public string Subject { get; set; }
        public string Body { get; set; }
        public string Link { get; set; }
        public string LinkTitle { get; set; }
        public string Level { get; set; } = "info";
        public List<string> RecipientIds { get; set; } = new List<string>();
        public List<string> EndpointIds { get; set; } = new List<string>();
        public bool Inbox { get; set; } = true;
        public int KeepFor { get; set; }
        public bool Protected { get; set; }
        public string Tag { get; set; }
        public List<TemplateAction> Actions { get; set; } = new List<TemplateAction>();
        public int? PushoverPriority { get; set; }
        public string PushoverSound { get; set; }
    }

    public sealed class TemplateAction
    {
        public string Label { get; set; }
        public string Confirm { get; set; }
        public string Event { get; set; }
    }

    public sealed class InboxSettings
    {
        public const int DefaultSize = 50;
        public const int MaxSize = 100;
        public int Size { get; set; } = DefaultSize;
        public string ClearCode { get; set; }
    }
}
