using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Sellevan.Notifications.Engine.Channels;
using Sellevan.Notifications.Engine.Messages;
using Sellevan.Notifications.Engine.Settings;

namespace Sellevan.Notifications.Engine.Delivery {
    /// <summary>
    /// Sends one delivery and says what happened, with no opinion about when
    /// to retry. The queue reads <see cref="DeliveryResult.Retryable"/> and
    /// decides; this only reports.
    /// </summary>
    public sealed class ChannelSender {
        private readonly HttpClient _http;
        private readonly IMailTransport _mail;

        /// <summary>
        /// How many Pushover messages this allowance has left, as last told by
        /// Pushover's own response. Null until a response has reported it.
        /// </summary>
        private int? _pushoverRemaining;

        public const string CertificateNotTrusted =
            "The server's certificate isn't trusted. Can you use http:// instead? "
            + "A self-signed certificate, such as a Crestron processor's own, won't work over https.";

        /// <summary>
        /// The handler is injectable so a test can answer with a canned status
        /// instead of reaching a network. Production code uses the default.
        /// </summary>
        public ChannelSender(HttpMessageHandler handler = null, IMailTransport mail = null) {
            // TLS 1.2 must be allowed explicitly: .NET Framework 4.7.2's
            // default does not always include it, and Pushover and the
            // webhook destinations are HTTPS.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // The client's own timeout is switched off so that each call's 20-second limit comes
            // only from its CancellationTokenSource; a timeout then surfaces as a cancellation,
            // which IsTransient treats as retryable.
            _http = new HttpClient(handler ?? new HttpClientHandler()) {
                Timeout = System.Threading.Timeout.InfiniteTimeSpan
            };
            _mail = mail ?? new SmtpMailTransport();
        }

        /// <summary>How many Pushover messages are left this month, if known.</summary>
        public int? PushoverRemaining { get { return _pushoverRemaining; } }

        /// <summary>Send one delivery, cancelling at <see cref="HttpTimeout"/>.</summary>
        public async Task<DeliveryResult> SendAsync(NotificationSettings settings, Message message, Delivery delivery, TemplateContext context) {
            var result = new DeliveryResult {
                Channel = delivery.Channel.ToName(),
                RecipientId = delivery.DestinationId,
                RecipientName = delivery.DestinationName
            };

            // Every channel fills in Ok, Detail and Retryable itself on success or on an HTTP
            // answer; only a thrown exception reaches the catch, so a timeout never escapes as an
            // exception.
            try {
                switch (delivery.Channel) {
                    case ChannelKind.Email:
                        await SendEmail(settings, delivery.Recipient, message, result).ConfigureAwait(false);
                        break;
                    case ChannelKind.Pushover:
                        await SendPushover(settings.Pushover, delivery.Recipient, message, result).ConfigureAwait(false);
                        break;
                    case ChannelKind.Ntfy:
                        await SendHttp("ntfy", Ntfy.Build(delivery.Endpoint, message), result).ConfigureAwait(false);
                        break;
                    default:
                        // Webhook bodies need a template context; when the caller has none, one is
                        // built from the message alone at the local time of sending.
                        await SendHttp("The webhook", Webhook.Build(delivery.Endpoint, message, context ?? TemplateContext.ForMessage(message, null, DateTime.Now)), result).ConfigureAwait(false);
                        break;
                }
            } catch (Exception ex) {
                result.Ok = false;
                result.Detail = Describe(ex);
                result.Retryable = IsTransient(ex);
            }

            return result;
        }

        /// <summary>Ask Pushover whether a receipt has been delivered or acknowledged yet.</summary>
        public async Task<ReceiptState> CheckReceiptAsync(PushoverSettings pushover, string receipt) {
            try {
                using (var timeout = new System.Threading.CancellationTokenSource(HttpTimeout)) {
                    using (var response = await _http.GetAsync(Pushover.ReceiptUrl(pushover.AppToken, receipt), timeout.Token).ConfigureAwait(false)) {
                        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        return Pushover.ParseReceipt((int)response.StatusCode, body);
                    }
                }
            } catch {
                // Any failure, including a timeout or a bad receipt, yields an empty state, so a
                // poller simply tries again later rather than seeing an exception.
                return new ReceiptState();
            }
        }

        private async Task SendEmail(NotificationSettings settings, Recipient recipient, Message message, DeliveryResult result) {
            var content = EmailContent.Build(message, recipient.Name);

            if (settings.EmailProvider == NotificationSettings.EmailBySendGrid) {
                var request = SendGrid.Build(settings.SendGrid, recipient.Email, recipient.Name, content);
                var outcome = await Execute(request).ConfigureAwait(false);
                bool ok; string detail; bool retryable;
                SendGrid.Read(outcome.Item1, outcome.Item2, out ok, out detail, out retryable);
                result.Ok = ok;
                result.Retryable = retryable;
                // On success the address is trimmed for display only; the address actually sent to
                // is left as given.
                result.Detail = ok ? "Sent to " + recipient.Email.Trim() + " through SendGrid." : detail;
                return;
            }

            var smtp = settings.Smtp;
            var email = new OutgoingEmail {
                FromAddress = smtp.EffectiveFromAddress(),
                FromName = smtp.FromName,
                ToAddress = recipient.Email,
                ToName = recipient.Name,
                Content = content
            };

            // The mail transport is synchronous; off the request thread it goes.
            await Task.Run(() => _mail.Send(smtp, email)).ConfigureAwait(false);
            result.Ok = true;
            result.Detail = "Sent to " + recipient.Email.Trim() + ".";
        }

        private async Task SendPushover(PushoverSettings pushover, Recipient recipient, Message message, DeliveryResult result) {
            var form = Pushover.BuildForm(pushover, recipient.PushoverKey, message);

            using (var timeout = new System.Threading.CancellationTokenSource(HttpTimeout))
            using (var content = new FormUrlEncodedContent(form))
            using (var response = await _http.PostAsync(Pushover.MessagesUrl, content, timeout.Token).ConfigureAwait(false)) {
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                IEnumerable<string> remaining;
                var limit = response.Headers.TryGetValues("X-Limit-App-Remaining", out remaining)
                    ? remaining.FirstOrDefault() : null;
                var outcome = Pushover.ParseResponse((int)response.StatusCode, body, limit);

                // A response without the header leaves the last known count in place instead of
                // clearing it.
                if (outcome.Remaining.HasValue) _pushoverRemaining = outcome.Remaining;
                result.Ok = outcome.Ok;
                result.Retryable = outcome.Retryable;
                result.Receipt = outcome.Receipt;
                // The remaining count is shown only on success; a failure keeps Pushover's own
                // wording.
                result.Detail = outcome.Ok && outcome.Remaining.HasValue
                    ? "Sent. " + outcome.Remaining.Value + " messages left this month."
                    : outcome.Detail;
            }
        }

        private async Task SendHttp(string service, HttpRequestSpec request, DeliveryResult result) {
            var outcome = await Execute(request).ConfigureAwait(false);
            int status = outcome.Item1;

            result.Ok = status >= 200 && status < 300;
            // A 2xx is never retryable; other statuses defer to HttpOutcome, so a 4xx refusal is
            // not retried.
            result.Retryable = !result.Ok && HttpOutcome.IsRetryable(status);
            result.Detail = result.Ok
                ? "Sent (" + status + ")."
                : HttpOutcome.Describe(service, status, outcome.Item2);
        }

        private async Task<System.Tuple<int, string>> Execute(HttpRequestSpec spec) {
            using (var timeout = new System.Threading.CancellationTokenSource(HttpTimeout))
            using (var request = new HttpRequestMessage(new HttpMethod(spec.Method), spec.Url)) {
                if (spec.Body != null)
                    request.Content = new StringContent(spec.Body, Encoding.UTF8, spec.ContentType ?? "text/plain");

                // TryAddWithoutValidation refuses content headers on the request, which is how a
                // header like Content-Length is routed to the content instead; without a body such
                // headers are dropped.
                foreach (var header in spec.Headers) {
                    // Content headers belong on the content, request headers on
                    // the message; Content-Type is already set on the content.
                    if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value)
                        && request.Content != null
                        && !header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                        request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }

                using (var response = await _http.SendAsync(request, timeout.Token).ConfigureAwait(false)) {
                    // Reading the body even on failure lets the error text quote what the server
                    // said.
                    var body = response.Content == null ? string.Empty : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    return Tuple.Create((int)response.StatusCode, body);
                }
            }
        }

        /// <summary>How long any one HTTP call may take before it is cancelled.</summary>
        public static readonly TimeSpan HttpTimeout = TimeSpan.FromSeconds(20);

        /// <summary>
        /// Whether retrying is worth it: a timeout or a dropped connection
        /// might not happen next time; a refused address or a rejected login
        /// will not.
        /// </summary>
        private static bool IsTransient(Exception exception) {
            // A bad certificate never gets better by being contacted again.
            if (IsCertificateFailure(exception)) return false;

            // TaskCanceledException derives from OperationCanceledException; it is checked first
            // only to carry the note, and both give the same answer.
            if (exception is TaskCanceledException) return true;     // requests time out this way
            if (exception is OperationCanceledException) return true;
            if (exception is HttpRequestException) return true;

            var smtp = exception as System.Net.Mail.SmtpException;
            if (smtp != null) {
                // A dropped connection or a 4xx answer is transient; a 5xx
                // refusal is not.
                var code = (int)smtp.StatusCode;
                // GeneralFailure is what SmtpClient reports when it cannot connect at all, so it
                // joins the 4xx codes as worth another try.
                return smtp.StatusCode == System.Net.Mail.SmtpStatusCode.GeneralFailure
                    || (code >= 400 && code < 500);
            }

            // Anything unrecognised counts as transient only when a socket error sits at the
            // bottom of it; everything else is a permanent failure.
            return exception.GetBaseException() is System.Net.Sockets.SocketException;
        }

        /// <summary>
        /// Whether the failure is the far end's certificate being refused,
        /// rather than the far end being unreachable.
        /// </summary>
        public static bool IsCertificateFailure(Exception exception) {
            // Walks the whole InnerException chain, because HttpClient wraps the TLS failure in an
            // HttpRequestException whose own type and message say nothing about certificates.
            for (var current = exception; current != null; current = current.InnerException) {
                if (current is System.Security.Authentication.AuthenticationException) return true;

                var web = current as WebException;
                if (web != null && web.Status == WebExceptionStatus.TrustFailure) return true;

                var message = current.Message ?? string.Empty;
                if (message.IndexOf("CERTIFICATE_VERIFY_FAILED", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (message.IndexOf("certificate", StringComparison.OrdinalIgnoreCase) >= 0
                    && (message.IndexOf("invalid", StringComparison.OrdinalIgnoreCase) >= 0
                        || message.IndexOf("not trusted", StringComparison.OrdinalIgnoreCase) >= 0
                        || message.IndexOf("verify", StringComparison.OrdinalIgnoreCase) >= 0))
                    return true;
            }
            return false;
        }

        /// <summary>Turn a failure into something that can be shown on a screen.</summary>
        public static string Describe(Exception exception) {
            var smtp = exception as System.Net.Mail.SmtpException;
            if (smtp != null) {
                // Some mail servers will not take the login until STARTTLS has
                // been asked for. One setting to change rather than a bare
                // protocol answer to diagnose.
                if (smtp.StatusCode == System.Net.Mail.SmtpStatusCode.MustIssueStartTlsFirst)
                    return "The mail server wants STARTTLS. Set security to 'starttls'.";
                // These refusals name the mailbox or sender, so retrying or rewording them would
                // hide the server's reason.
                if (smtp.StatusCode == System.Net.Mail.SmtpStatusCode.ClientNotPermitted
                    || smtp.StatusCode == System.Net.Mail.SmtpStatusCode.MailboxUnavailable)
                    return "The mail server refused it: " + smtp.Message;
                var inner = smtp.InnerException == null ? "" : " (" + smtp.InnerException.GetBaseException().Message + ")";
                // "5.7" is the enhanced status class for security and policy refusals, which here
                // usually means a rejected login.
                if (smtp.Message.IndexOf("authentication", StringComparison.OrdinalIgnoreCase) >= 0
                    || smtp.Message.IndexOf("5.7", StringComparison.Ordinal) >= 0)
                    return "The mail server did not accept the username or password: " + smtp.Message;
                return "Email failed: " + smtp.Message + inner;
            }

            // Cancellation is checked before certificates so a timeout reads as a timeout even if
            // its message mentions a certificate.
            if (exception is TaskCanceledException || exception is OperationCanceledException)
                return "No answer within " + HttpTimeout.TotalSeconds + " seconds. Check the processor's internet access.";

            if (IsCertificateFailure(exception)) return CertificateNotTrusted;

            var baseException = exception.GetBaseException();
            // UriFormatException is a FormatException, so it is told apart first. MailAddress
            // throws FormatException for a malformed address, so that is reported as an address
            // problem.
            if (baseException is UriFormatException) return "The URL is not valid: " + baseException.Message;
            if (baseException is FormatException) return "An email address is not valid: " + baseException.Message;
            return baseException.Message;
        }
    }
}
