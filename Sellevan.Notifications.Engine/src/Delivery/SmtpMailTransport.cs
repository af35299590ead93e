using System;
using System.Net;
using System.Net.Mail;
using System.Text;

namespace Sellevan.Notifications.Engine.Delivery
{
    /// <summary>A fully prepared message, ready to hand to SMTP and easy to check in a test.</summary>
    public sealed class OutgoingEmail
    {
        /// <summary>The sender the provider requires, where it has one.</summary>
        public string FromAddress { get; set; }
        public string FromName { get; set; }
        public string ToAddress { get; set; }
        public string ToName { get; set; }
        public Channels.EmailContent Content { get; set; }
    }

    /// <summary>
    /// Sends mail over SMTP.
    /// </summary>
    public sealed class SmtpMailTransport : IMailTransport
    {
        /// <summary>How long a send may take, in milliseconds.</summary>
        public const int TimeoutMs = 30000;

        public void Send(Settings.SmtpSettings smtp, OutgoingEmail email)
        {
            using (MailMessage message = new MailMessage())
            using (SmtpClient client = new SmtpClient(smtp.Host.Trim(), smtp.Port))
            {
                // A blank display name becomes null, so the From header carries only the address.
                message.From = new MailAddress(email.FromAddress.Trim(), string.IsNullOrWhiteSpace(email.FromName) ? null : email.FromName.Trim());
                message.To.Add(new MailAddress(email.ToAddress.Trim(), email.ToName));
                message.Subject = email.Content.Subject;
                message.SubjectEncoding = Encoding.UTF8;

                message.Body = email.Content.TextBody;
                message.BodyEncoding = Encoding.UTF8;
                // The plain text is the main body and the HTML is added as an alternate view, so
                // clients that can show HTML prefer it.
                message.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(
                    email.Content.HtmlBody, Encoding.UTF8, "text/html"));

                // Any security value other than "none" turns SSL on, which in SmtpClient means
                // STARTTLS rather than implicit TLS.
                client.EnableSsl = smtp.Security != "none";
                client.Timeout = TimeoutMs;
                client.DeliveryMethod = SmtpDeliveryMethod.Network;

                /* A relay that needs no login does not want credentials sent at all. */
                if (!string.IsNullOrEmpty(smtp.Username))
                {
                    client.UseDefaultCredentials = false;
                    // A missing password is sent as an empty string, so a username on its own
                    // still produces credentials.
                    client.Credentials = new NetworkCredential(smtp.Username, smtp.Password ?? string.Empty);
                }
                client.Send(message);
            }
        }
    }
}
