using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Sellevan.Notifications.Engine.Messages;
using Sellevan.Notifications.Engine.Settings;

namespace Sellevan.Notifications.Engine.Channels
{
    /// <summary>
    /// The Pushover API, as far as this driver uses it.
    /// </summary>
    public static class Pushover
    {
        /// <summary>The send URL.</summary>
        public const string MessagesUrl = "https://api.pushover.net/1/messages.json";

        /// <summary>Longest title Pushover accepts.</summary>
        public const int MaxTitleLength = 250;

        /// <summary>Longest message Pushover accepts.</summary>
        public const int MaxMessageLength = 1024;

        /// <summary>Longest supplementary URL.</summary>
        public const int MaxUrlLength = 512;

        /// <summary>Longest title on that URL.</summary>
        public const int MaxUrlTitleLength = 100;

        /// <summary>Shortest interval Pushover accepts between re-alerts during an emergency.
        /// (Emergency priority only.)</summary>
        public const int MinRetrySeconds = 30;

        /// <summary>Longest a Pushover emergency runs before it gives up. (Emergency priority only.)</summary>
        public const int MaxExpireSeconds = 10800;

        /// <summary>
        /// The sound names Pushover accepts, lower case.
        /// </summary>
        public static readonly string[] Sounds =
        {
            "pushover", "bike", "bugle", "cashregister", "classical", "cosmic", "falling",
            "gamelan", "incoming", "intermission", "magic", "mechanical", "pianobar",
            "siren", "spacealarm", "tugboat", "alien", "climb", "persistent", "echo",
            "updown", "vibrate", "none"
        };

        /// <summary>
        /// A word boundary after the 1 keeps a value such as 10 from counting as success; the
        /// pattern matches anywhere in the body, not only at the top level.
        /// </summary>
        private static readonly Regex StatusOne = new Regex("\"status\"\\s*:\\s*1\\b");
        /// <summary>
        /// The list stops at the first closing bracket, so an error message that itself contains
        /// "]" is cut short there.
        /// </summary>
        private static readonly Regex Errors = new Regex("\"errors\"\\s*:\\s*\\[(?<list>[^\\]]*)\\]");
        /// <summary>
        /// The string pattern allows escaped quotes inside a string, so a message holding \" stays
        /// one entry.
        /// </summary>
        private static readonly Regex Quoted = new Regex("\"(?<s>(?:[^\"\\\\]|\\\\.)*)\"");
        private static readonly Regex Receipt = new Regex("\"receipt\"\\s*:\\s*\"(?<r>[A-Za-z0-9]+)\"");
        private static readonly Regex Acknowledged = new Regex("\"acknowledged\"\\s*:\\s*1\\b");
        private static readonly Regex Expired = new Regex("\"expired\"\\s*:\\s*1\\b");
        private static readonly Regex AcknowledgedBy = new Regex("\"acknowledged_by_device\"\\s*:\\s*\"(?<d>(?:[^\"\\\\]|\\\\.)*)\"");

        /// <summary>
        /// Pushover's priority for one of our levels.
        /// </summary>
        public static int PriorityFor(MessageLevel level)
        {
            // Any level beyond Warning, including values added to the enum later, maps to
            // emergency priority 2 and so brings in retry and expire.
            switch (level)
            {
                case MessageLevel.Info: return -1;
                case MessageLevel.Notice: return 0;
                case MessageLevel.Warning: return 1;
                default: return 2;
            }
        }

        /// <summary>
        /// Whether Pushover will take this sound name.
        /// </summary>
        public static bool IsKnownSound(string sound)
        {
            // An empty sound counts as known; the caller skips empty sounds on its own, so this
            // only matters to other callers.
            if (String.IsNullOrEmpty(sound)) return true;
            return Array.IndexOf(Sounds, sound.Trim().ToLowerInvariant()) >= 0;
        }

        /// <summary>
        /// The form fields for one delivery.
        /// </summary>
        /// <remarks>
        /// Throws when the installer's configuration is incomplete: no application token or
        /// no user key.
        /// </remarks>
        public static IList<KeyValuePair<string, string>> BuildForm(
            PushoverSettings settings,
            string userKey,
            Message message)
        {
            if (settings == null || !settings.IsConfigured())
                throw new ArgumentException("Pushover is not set up: there is no application token.");
            if (String.IsNullOrWhiteSpace(userKey))
                throw new ArgumentException("The recipient has no Pushover key.");

            string title = Clean(message.Subject);
            string body = Clean(message.Body);
            // Pushover needs a message, so a subject-only message is sent with the subject as the
            // body and no title.
            if (body.Length == 0)
            {
                body = title;
                title = string.Empty;
            }

            // An explicit priority is clamped to Pushover's range of -2 to 2, so 5 becomes 2 and
            // -9 becomes -2.
            int priority = message.PushoverPriority.HasValue
                ? Math.Max(-2, Math.Min(2, message.PushoverPriority.Value))
                : PriorityFor(message.Level);

            var form = new List<KeyValuePair<string, string>>
            {
                Field("token", settings.AppToken.Trim()),
                Field("user", userKey.Trim()),
                Field("message", Cut(body, MaxMessageLength)),
                Field("priority", priority.ToString(CultureInfo.InvariantCulture))
            };

            if (title.Length > 0) form.Add(Field("title", Cut(title, MaxTitleLength)));

            // Emergency priority re-alerts until somebody acknowledges; without retry and
            // expire Pushover refuses the request, so the installer may only pick within
            // Pushover's own bounds.
            if (priority == 2)
            {
                // Retry is kept within 30 to 10800 seconds; a setting of 10 is sent as 30.
                int retry = Math.Max(MinRetrySeconds, Math.Min(MaxExpireSeconds, settings.EmergencyRetrySeconds));
                // Expire is never shorter than retry and never longer than 10800. With retry 60
                // and expire 20, expire is sent as 60.
                int expire = Math.Max(retry, Math.Min(MaxExpireSeconds, settings.EmergencyExpireSeconds));
                form.Add(Field("retry", retry.ToString(CultureInfo.InvariantCulture)));
                form.Add(Field("expire", expire.ToString(CultureInfo.InvariantCulture)));
            }

            string link = Clean(message.Link);
            // A link over 512 characters is left out, not truncated, because a cut URL would point
            // somewhere else. Its title goes with it.
            if (link.Length > 0 && link.Length <= MaxUrlLength)
            {
                form.Add(Field("url", link));
                string linkTitle = Clean(message.LinkTitle);
                if (linkTitle.Length > 0) form.Add(Field("url_title", Cut(linkTitle, MaxUrlTitleLength)));
            }

            // An unknown sound name is dropped rather than sent, so a typo gives the default sound
            // instead of a refusal.
            if (!String.IsNullOrWhiteSpace(message.PushoverSound) && IsKnownSound(message.PushoverSound))
                form.Add(Field("sound", message.PushoverSound.Trim().ToLowerInvariant()));

            return form;
        }

        /// <summary>
        /// What Pushover said.
        /// </summary>
        /// <remarks>
        /// A transport success is only a success when the body's own status field is 1;
        /// status 0 is still a refusal.
        ///
        /// The X-Limit-App-Remaining header is read whatever the outcome, so it rides here
        /// as an input beside the body.
        /// </remarks>
        public static PushoverResult ParseResponse(int httpStatus, string body, string remainingHeader)
        {
            var result = new PushoverResult();

            // The header is read before the body is checked, so Remaining is set on failures as
            // well.
            int remaining;
            if (!String.IsNullOrWhiteSpace(remainingHeader)
                && Int32.TryParse(remainingHeader.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out remaining))
            {
                result.Remaining = remaining;
            }

            body = body ?? string.Empty;
            // The receipt is taken whatever the status; only emergency sends carry one.
            var receiptMatch = Receipt.Match(body);
            if (receiptMatch.Success) result.Receipt = receiptMatch.Groups["r"].Value;

            // A 2xx answer without "status": 1 falls through and is treated as a refusal.
            if (httpStatus >= 200 && httpStatus < 300 && StatusOne.IsMatch(body))
            {
                result.Ok = true;
                result.Detail = "Sent.";
                return result;
            }

            var problems = new List<string>();
            var errors = Errors.Match(body);
            if (errors.Success)
            {
                foreach (Match m in Quoted.Matches(errors.Groups["list"].Value))
                    problems.Add(Regex.Unescape(m.Groups["s"].Value));
            }

            // Pushover's own error text wins over the HTTP code. A 429 without errors reads as the
            // monthly limit.
            if (problems.Count > 0)
                result.Detail = "Pushover refused it: " + String.Join("; ", problems);
            else if (httpStatus == 429)
                result.Detail = "Pushover refused it: the application's monthly message limit is used up.";
            else if (httpStatus >= 500)
            {
                result.Detail = "Pushover had a problem (HTTP " + httpStatus + ").";
                // Only 5xx is marked retryable; a 4xx or a 429 would fail again the same way.
                result.Retryable = true;
            }
            else
                result.Detail = "Pushover did not accept it (HTTP " + httpStatus + ").";

            return result;
        }

        /// <summary>
        /// The address of one emergency's receipt.
        /// The app token is IN the address, because the GET names none in its body.
        /// </summary>
        public static string ReceiptUrl(string appToken, string receipt)
        {
            return "https://api.pushover.net/1/receipts/" + Uri.EscapeDataString(receipt)
                + ".json?token=" + Uri.EscapeDataString(appToken.Trim());
        }

        /// <summary>
        /// Whether one emergency has been acknowledged, or has given up.
        /// "expired" means the ACKNOWLEDGEMENT WINDOW closed - NOT that the device was
        /// reached. They are separate and must never be conflated.
        /// </summary>
        /// <remarks>A 4xx other than 429 means the emergency has gone, and Gone is set.
        /// Any other answer without status 1 leaves Gone unset, so it is asked again.</remarks>
        public static ReceiptState ParseReceipt(int httpStatus, string body)
        {
            var result = new ReceiptState();
            body = body ?? string.Empty;

            // Any answer other than a 2xx with status 1 sets no acknowledgement or expiry.
            if (httpStatus < 200 || httpStatus >= 300 || !StatusOne.IsMatch(body))
            {
                // A 429 or a 5xx is passing trouble, so Gone stays false and the receipt is polled
                // again.
                result.Gone = httpStatus >= 400 && httpStatus < 500 && httpStatus != 429;
                return result;
            }

            result.Acknowledged = Acknowledged.IsMatch(body);
            result.Expired = Expired.IsMatch(body);
            var by = AcknowledgedBy.Match(body);
            if (by.Success) result.AcknowledgedBy = Regex.Unescape(by.Groups["d"].Value);
            return result;
        }

        private static KeyValuePair<string, string> Field(string name, string value)
        {
            return new KeyValuePair<string, string>(name, value);
        }

        private static string Clean(string value)
        {
            return value == null ? string.Empty : value.Trim();
        }

        private static string Cut(string value, int max)
        {
            // The cut keeps the result at exactly max: for max 250 that is 247 characters plus
            // "...". max must be at least 3.
            return value.Length > max ? value.Substring(0, max - 3) + "..." : value;
        }
    }

    /// <summary>What Pushover said about one delivery.</summary>
    public sealed class PushoverResult
    {
        /// <summary>Whether it was accepted.</summary>
        public bool Ok { get; set; }

        /// <summary>The sentence for the log.</summary>
        public string Detail { get; set; }

        /// <summary>The X-Limit-App-Remaining header.</summary>
        public int? Remaining { get; set; }

        /// <summary>The emergency's receipt.</summary>
        public string Receipt { get; set; }

        /// <summary>Whether to try again.</summary>
        public bool Retryable { get; set; }
    }

    /// <summary>One emergency's condition.</summary>
    public sealed class ReceiptState
    {
        /// <summary>Whether somebody acknowledged it.</summary>
        public bool Acknowledged { get; set; }

        /// <summary>The device that acknowledged it.</summary>
        public string AcknowledgedBy { get; set; }

        /// <summary>Whether the acknowledgement window closed. NOT the same as reached.</summary>
        public bool Expired { get; set; }

        /// <summary>Whether Pushover has forgotten it: stop asking.</summary>
        public bool Gone { get; set; }
    }
}
