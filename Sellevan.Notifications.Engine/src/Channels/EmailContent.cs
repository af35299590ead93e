using System;
using System.Text;
using System.Text.RegularExpressions;
using Sellevan.Notifications.Engine.Messages;

namespace Sellevan.Notifications.Engine.Channels
{
    /// <summary>
    /// Turns a message into the text and the HTML that go in an e-mail.
    /// 
    /// The two bodies hold the same thing; the HTML version shows the link as
    /// something to click.
    /// </summary>
    public sealed class EmailContent
    {
        public const string DefaultSubject = "Crestron Home notification";

        /// <summary>One line, no line breaks.</summary>
        public string Subject { get; private set; }
        public string TextBody { get; private set; }
        public string HtmlBody { get; private set; }

        public static EmailContent Build(Message message, string recipientName)
        {
            // Each run of CR and LF becomes a single space, so the subject stays one header line.
            var subject = LineBreaks.Replace((message.Subject ?? string.Empty).Trim(), " ");
            if (subject.Length == 0) subject = DefaultSubject;

            var body = (message.Body ?? string.Empty).Trim();
            var link = SafeLink(message.Link);
            var linkTitle = string.IsNullOrWhiteSpace(message.LinkTitle) ? "Link" : message.LinkTitle.Trim();
            var recipient = string.IsNullOrWhiteSpace(recipientName) ? null : recipientName.Trim();

            var text = new StringBuilder();
            // The text body uses CRLF line endings, the line ending used in mail.
            text.Append(recipient == null ? "Hello," : "Hello " + recipient + ",").Append("\r\n\r\n");
            if (body.Length > 0) text.Append(body).Append("\r\n\r\n");
            if (link != null) text.Append(linkTitle).Append(": ").Append(link).Append("\r\n\r\n");
            text.Append("Sent by Crestron Home");

            var html = new StringBuilder();
            html.Append("<html><body>");
            html.Append("<p>").Append(recipient == null ? "Hello," : "Hello " + Encode(recipient) + ",").Append("</p>");
            if (body.Length > 0)
                html.Append("<p>").Append(Encode(body).Replace("\r\n", "\n").Replace("\n", "<br />")).Append("</p>");
            if (link != null)
                html.Append("<p><a href=\"").Append(Encode(link)).Append("\">").Append(Encode(linkTitle)).Append("</a></p>");
            html.Append("<p style=\"color:#777\">Sent by Crestron Home</p>");
            html.Append("</body></html>");

            return new EmailContent { Subject = subject, TextBody = text.ToString(), HtmlBody = html.ToString() };
        }

        // A link is only used if it is http or https - never javascript or data:,
        // which a mail client could run from a link in an HTML message.
        private static string SafeLink(string link)
        {
            if (string.IsNullOrWhiteSpace(link)) return null;

            System.Uri uri;
            if (!System.Uri.TryCreate(link.Trim(), System.UriKind.Absolute, out uri)) return null;
            // The scheme check runs after parsing, so "javascript:" and "data:" links are dropped
            // even though they parse as absolute URIs.
            if (uri.Scheme != System.Uri.UriSchemeHttp && uri.Scheme != System.Uri.UriSchemeHttps) return null;

            // AbsoluteUri is the normalized form of the parsed address, and it is still
            // HTML-encoded when it is placed in href.
            return uri.AbsoluteUri;
        }

        private static string Encode(string value)
        {
            return System.Net.WebUtility.HtmlEncode(value);
        }

        private static readonly Regex LineBreaks = new Regex(@"[\r\n]+");
    }
}
