using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Sellevan.Notifications.Engine.Json;
using Sellevan.Notifications.Engine.Messages;
using Sellevan.Notifications.Engine.Settings;

namespace Sellevan.Notifications.Engine.Channels
{
    /// <summary>
    /// Builds the ntfy request: the body as plain text, the subject as the title,
    /// and the level as the priority and a tag.
    /// </summary>
    public static class Ntfy
    {
        /// <summary>ntfy priorities are 1 (min) to 5 (max), and map onto the level.</summary>
        public static int PriorityFor(MessageLevel level)
        {
            switch (level)
            {
                // Info maps to 2, Notice to 3 and Warning to 4. Critical, and any other level,
                // maps to 5.
                case MessageLevel.Info: return 2;
                case MessageLevel.Notice: return 3;
                case MessageLevel.Warning: return 4;
                default: return 5;
            }
        }

        public static HttpRequestSpec Build(Endpoint endpoint, Message message)
        {
            var body = (message.Body ?? string.Empty).Trim();
            var title = (message.Subject ?? string.Empty).Trim();
            // A message with only a subject sends the subject as the body, since ntfy needs a
            // body. A message with neither sends an empty body.
            if (body.Length == 0) { body = title; title = string.Empty; }

            var request = new HttpRequestSpec
            {
                Method = "POST",
                Url = endpoint.Url.Trim(),
                Body = body,
                ContentType = "text/plain"
            };

            if (title.Length > 0) request.Headers.Add(Pair("Title", HeaderText(title)));
            request.Headers.Add(Pair("Priority", PriorityFor(message.Level).ToString(CultureInfo.InvariantCulture)));
            request.Headers.Add(Pair("Tags", MessageLevels.ToName(message.Level)));

            var link = (message.Link ?? string.Empty).Trim();
            // Only http and https links become a Click header. Unlike e-mail, the link is not
            // parsed, so the prefix is all that is checked.
            if (link.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                link.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                request.Headers.Add(Pair("Click", link));

            if (!string.IsNullOrWhiteSpace(endpoint.Token))
                request.Headers.Add(Pair("Authorization", "Bearer " + endpoint.Token.Trim()));

            return request;
        }

        private static KeyValuePair<string, string> Pair(string name, string value)
        {
            return new KeyValuePair<string, string>(name, value);
        }

        /// <summary>
        /// Make a header value safe to send.
        /// 
        /// Line breaks become spaces. A value with anything outside printable ASCII in
        /// it, such as an accent or an em dash, is sent as a UTF-8 encoded word.
        /// </summary>
        public static string HeaderText(string value)
        {
            value = Regex.Replace(value, @"[\r\n]+", " ");
            // The printable range is 0x20 to 0x7E. For example "Café" is sent as "=?UTF-8?B?" plus
            // base64 of its 5 UTF-8 bytes, then "?=".
            if (value.All(c => c >= 0x20 && c < 0x7f)) return value;
            return "=?UTF-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(value)) + "?=";
        }
    }

    /// <summary>
    /// Builds a generic webhook request from the destination's method, address,
    /// headers and body template, so that any service taking a plain HTTP request
    /// can be a destination.
    /// </summary>
    public static class Webhook
    {
        /// <summary>Used when a destination has no body template of its own.</summary>
        public const string StandardBody =
            "{\"subject\":\"{subject}\",\"body\":\"{body}\",\"level\":\"{level}\",\"link\":\"{link}\",\"tag\":\"{tag}\",\"time\":\"{timestamp}\",\"room\":\"{room}\"}";

        public static HttpRequestSpec Build(Endpoint endpoint, Message message, TemplateContext context)
        {
            var method = string.IsNullOrWhiteSpace(endpoint.Method) ? "POST" : endpoint.Method.Trim().ToUpperInvariant();
            var contentType = string.IsNullOrWhiteSpace(endpoint.ContentType) ? "application/json" : endpoint.ContentType.Trim();
            // Any content type containing "json", or the standard body (always sent as JSON), gets
            // JSON escaping of the values, so quotes in the subject cannot break the template's
            // string literals.
            var asJson = contentType.IndexOf("json", StringComparison.OrdinalIgnoreCase) >= 0
                || string.IsNullOrWhiteSpace(endpoint.Body);

            var request = new HttpRequestSpec
            {
                Method = method,
                Url = TemplateExpander.Expand(endpoint.Url.Trim(), context, Uri.EscapeDataString),
                ContentType = contentType
            };

            // GET and HEAD requests are sent with a null body, and their template is never
            // expanded.
            if (method != "GET" && method != "HEAD")
            {
                var template = string.IsNullOrWhiteSpace(endpoint.Body) ? StandardBody : endpoint.Body;
                request.Body = TemplateExpander.Expand(template, context, asJson ? (Func<string, string>)JsonText.Escape : null);

                // Nothing was asked for but the default body, and the receiver needs to
                // know what it is looking at.
                if (string.IsNullOrWhiteSpace(endpoint.Body)) request.ContentType = "application/json";
            }

            foreach (var header in endpoint.Headers ?? new List<Header>())
            {
                if (string.IsNullOrWhiteSpace(header.Name)) continue;
                request.Headers.Add(new KeyValuePair<string, string>(
                    header.Name.Trim(),
                    Ntfy.HeaderText(TemplateExpander.Expand(header.Value ?? string.Empty, context))));
            }

            return request;
        }
    }
}
