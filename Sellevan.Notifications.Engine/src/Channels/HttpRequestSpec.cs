using System;
using System.Collections.Generic;
using Sellevan.Notifications.Engine.Json;
using Sellevan.Notifications.Engine.Messages;
using Sellevan.Notifications.Engine.Settings;

namespace Sellevan.Notifications.Engine.Channels
{
    /// <summary>
    /// One HTTP request, described as data so it can be built and checked without
    /// opening a connection.
    /// </summary>
    public sealed class HttpRequestSpec
    {
        public string Method { get; set; } = "POST";
        public string Url { get; set; }
        public string Body { get; set; }
        public string ContentType { get; set; }
        public List<KeyValuePair<string, string>> Headers { get; } = new List<KeyValuePair<string, string>>();

        public string Header(string name)
        {
            // If the header is not found, Find returns a default pair, so the result is null. When
            // a name appears more than once, the first match wins.
            return Headers.Find(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
        }
    }

    /// <summary>
    /// How a service's answer is read, whichever service it is.
    /// 
    /// 5xx and timeouts are worth trying again: the service is there but having a bad
    /// moment, or is momentarily unreachable. 4xx means a request that will always
    /// fail - a bad key, a wrong address, a message that is too big - and trying it
    /// again would help nobody.
    /// </summary>
    public static class HttpOutcome
    {
        public static bool IsRetryable(int status)
        {
            // 408 (timeout) and 429 (too many requests) are the only 4xx codes worth retrying.
            // Anything under 400 that is not a success is not retried either.
            return status == 408 || status == 429 || status >= 500;
        }

        public static string Describe(string service, int status, string body)
        {
            var detail = (body ?? string.Empty).Trim();
            // The body is cut to 200 characters plus "..." so a large error page cannot fill the
            // send log.
            if (detail.Length > 200) detail = detail.Substring(0, 200) + "...";
            return service + " answered " + status + (detail.Length > 0 ? ": " + detail : ".");
        }
    }

    /// <summary>
    /// Builds SendGrid's request.
    /// </summary>
    public static class SendGrid
    {
        public const string MailSendUrl = "https://api.sendgrid.com/v3/mail/send";

        public static HttpRequestSpec Build(SendGridSettings settings, string toAddress, string toName, EmailContent content)
        {
            // This is checked before any use of the key or the From address, which are trimmed
            // below without a null check.
            if (settings == null || !settings.IsConfigured())
                throw new ArgumentException("SendGrid is not set up: it needs an API key and a From address.");

            // The builder calls have to be balanced. Each BeginObject and BeginArray opened here
            // is closed by line 458, after the optional name.
            var json = new JsonText()
                .BeginObject()
                    .Name("personalizations").BeginArray().BeginObject()
                        .Name("to").BeginArray().BeginObject()
                            .Property("email", toAddress.Trim());
            if (!string.IsNullOrWhiteSpace(toName)) json.Property("name", toName.Trim());
            json.EndObject().EndArray().EndObject().EndArray();

            json.Name("from").BeginObject().Property("email", settings.FromAddress.Trim());
            if (!string.IsNullOrWhiteSpace(settings.FromName)) json.Property("name", settings.FromName.Trim());
            json.EndObject();

            json.Property("subject", content.Subject);

            json.Name("content").BeginArray()
                    .BeginObject().Property("type", "text/plain").Property("value", content.TextBody).EndObject()
                    .BeginObject().Property("type", "text/html").Property("value", content.HtmlBody).EndObject()
                .EndArray();

            json.EndObject();

            return new HttpRequestSpec
            {
                Method = "POST",
                Url = MailSendUrl,
                Body = json.ToString(),
                ContentType = "application/json",
                Headers =
                {
                    new KeyValuePair<string, string>("Authorization", "Bearer " + settings.ApiKey.Trim())
                }
            };
        }

        /// <summary>
        /// Read the answer.
        /// 
        /// A 2xx answer means SendGrid accepted the message. It is not a delivery
        /// receipt, so this says "Accepted" and nothing more.
        /// </summary>
        public static void Read(int status, string body, out bool ok, out string detail, out bool retryable)
        {
            ok = status >= 200 && status < 300;
            // A failure is only retried when the status code allows it. A success is never marked
            // as retryable.
            retryable = !ok && HttpOutcome.IsRetryable(status);

            if (ok)
            {
                detail = "Accepted by SendGrid.";
                return;
            }

            var reasons = new List<string>();
            // The regex takes every quoted "message" value found in SendGrid's error body.
            // Unescape then turns JSON escapes such as \" back into plain characters.
            foreach (System.Text.RegularExpressions.Match match in ErrorMessage.Matches(body ?? string.Empty))
                reasons.Add(System.Text.RegularExpressions.Regex.Unescape(match.Groups["m"].Value));

            // For a rejected key, 401 and 403 get their own wording, even when the body held no
            // reasons.
            if (status == 401 || status == 403)
            {
                detail = "SendGrid refused the API key" + (reasons.Count > 0 ? ": " + string.Join("; ", reasons) : ".");
                return;
            }

            if (reasons.Count > 0)
            {
                detail = "SendGrid refused it: " + string.Join("; ", reasons);
                return;
            }

            detail = HttpOutcome.Describe("SendGrid", status, body);
        }

        private static readonly System.Text.RegularExpressions.Regex ErrorMessage =
            new System.Text.RegularExpressions.Regex(@"""message""\s*:\s*""(?<m>(?:[^""\\]|\\.)*)""");
    }
}
