/*
 * Turns one incoming send request into a SendDecision without sending anything. Decide runs its
 * checks in a fixed order: method, token, licence, then body size. It then reads the request from
 * the JSON body for POST or the query string for GET, and hands it to ForTemplate when a template
 * is named, or to ForMessage otherwise. One problems list is threaded through parsing and both
 * branches, so a 400 answer reports every problem found, not only the first. Success carries a
 * DeliveryPlan; every refusal comes from Refuse with status "fail" and no plan.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Sellevan.Notifications.Engine.Delivery;
using Sellevan.Notifications.Engine.Inbox;
using Sellevan.Notifications.Engine.Json;
using Sellevan.Notifications.Engine.Messages;
using Sellevan.Notifications.Engine.Settings;

namespace Sellevan.Notifications.Engine.Api
{
    /// <summary>The decision on a send request: a delivery, or an answer to give back.</summary>
    public sealed class SendDecision
    {
        /// <summary>
        /// The HTTP status to answer with: 200 on success, otherwise 400, 401, 402 or 405 as chosen
        /// in Decide.
        /// </summary>
        public int StatusCode { get; set; }
        /// <summary>success, fail or error, in the Crestron Home sense.</summary>
        public string Status { get; set; }
        /// <summary>
        /// On refusal, either a single message string or the list of problems; it is left unset on
        /// success.
        /// </summary>
        public object Data { get; set; }
        /// <summary>Set when the message should be sent; null otherwise.</summary>
        public DeliveryPlan Plan { get; set; }
        /// <summary>What to call the send in the log and the inbox.</summary>
        public string What { get; set; }

        /// <summary>
        /// Success is judged by Plan alone, not by StatusCode.
        /// </summary>
        public bool Ok { get { return Plan != null; } }
    }

    /// <summary>
    /// Decides what a send request means -- and, more important, what it is refused.
    /// It touches no transport and no network.
    /// </summary>
    public static class SendRoute
    {
        /// <summary>
        /// 64 × 1024 = 65536 bytes. The refusal text divides this back down to "64 KB".
        /// </summary>
        public const int MaxBodyBytes = 64 * 1024;
        public const int MaxVariables = 50;
        public const int MaxVariableLength = 1000;
        public const int MaxChannels = 50;
        /// <summary>
        /// 365 × 24 × 60 = 525600 minutes.
        /// </summary>
        public const int MaxKeepFor = 525600; // a year

        public static SendDecision Decide(ApiRequest request, NotificationSettings settings, bool licensed, IJsonCodec codec, DateTime now)
        {
            // A missing method is treated as GET, and the comparison ignores case.
            var method = (request.Method ?? "GET").ToUpperInvariant();
            if (method != "GET" && method != "POST")
                return Refuse(405, "Use GET or POST.");

            settings = SettingsNormaliser.Normalise(settings);
            // The token is read from the query string for POST as well as GET.
            var token = request.QueryValue("token");
            // This is checked before the licence, so a call without the right token gets 401
            // whatever the licence state.
            if (!Tokens.Same(token, settings.SendToken))
                return Refuse(401, "Not authorised.");

            // A valid token on an unlicensed driver is still refused.
            if (!licensed)
                return Refuse(402, "The driver is not licensed, so nothing was sent.");

            // Checked before parsing, so an oversized body is refused without being deserialised.
            if (request.BodyTooLarge)
                return Refuse(400, "The message is larger than " + (MaxBodyBytes / 1024) + " KB.");

            var problems = new List<string>();
            // The same problems list goes into parsing and then into either branch.
            var send = method == "POST"
                ? FromBody(request.Body, codec, problems)
                : FromQuery(request.Query, problems);
            // Null means parsing failed, and problems says why.
            if (send == null)
                return Refuse(400, problems);

            // Any non-blank template picks the template branch, even when free-text fields are
            // also given; ForTemplate then refuses that mix.
            if (!string.IsNullOrWhiteSpace(send.Template))
                return ForTemplate(send, settings, now, problems);
            return ForMessage(send, settings, problems);
        }

        private static SendDecision ForTemplate(SendRequest send, NotificationSettings settings, DateTime now, List<string> problems)
        {
            // Actions count as mixing too, but an empty actions list does not.
            if (!string.IsNullOrWhiteSpace(send.Subject) || !string.IsNullOrWhiteSpace(send.Body) ||
                (send.Actions != null && send.Actions.Count > 0))
                return Refuse(400, "Give a template, or a subject and body, not both.");

            var template = DeliveryPlanner.FindTemplate(settings, send.Template);
            if (template == null) return Refuse(400, "There is no template called '" + send.Template.Trim() + "'.");

            // Keys are trimmed and compared without case, so "Door" and " door" share one entry
            // and whichever is seen later wins. Blank keys are skipped silently.
            var variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in send.Vars ?? new Dictionary<string, string>())
            {
                if (string.IsNullOrWhiteSpace(pair.Key)) continue;
                // An over-long value is still stored, and the loop keeps going so that every
                // over-long value is reported before refusing.
                if ((pair.Value ?? string.Empty).Length > MaxVariableLength)
                    problems.Add("The value for '" + pair.Key + "' is longer than " + MaxVariableLength + " characters.");
                variables[pair.Key.Trim()] = pair.Value ?? string.Empty;
            }
            // Counted after keys are merged, so 51 distinct names fail even when every value is
            // short.
            if (variables.Count > MaxVariables)
                problems.Add("A message can carry at most " + MaxVariables + " values.");
            if (problems.Count > 0) return Refuse(400, problems);

            var context = new TemplateContext { Now = now, Variables = variables };
            var plan = DeliveryPlanner.ForTemplate(settings, template, context);
            // Note each variable the template uses that was given no value.
            foreach (var name in OpenApiBuilder.VariablesOf(template).Distinct(StringComparer.OrdinalIgnoreCase))
                if (!variables.ContainsKey(name))
                    plan.Notes.Add("No value was given for {var:" + name + "}.");
            // What names the template by its trimmed name for the log and the inbox.
            return new SendDecision
            {
                StatusCode = 200,
                Status = "success",
                Plan = plan,
                What = "HTTP: template '" + template.Name.Trim() + "'",
            };
        }

        private static SendDecision ForMessage(SendRequest send, NotificationSettings settings, List<string> problems)
        {
            // Info is used when no level is given.
            var level = MessageLevel.Info;
            // When parsing fails, the problem is recorded and the request is refused, so the value
            // left in level does not matter.
            if (!string.IsNullOrWhiteSpace(send.Level) && !MessageLevels.TryParse(send.Level, out level))
                problems.Add("'" + send.Level.Trim() + "' is not a level. Use info, notice, warning or critical.");

            // Trims, drops blanks and removes repeats ignoring case, keeping the first spelling:
            // [" hall ", "Hall", ""] becomes ["hall"].
            var channels = (send.Channels ?? new List<string>()).Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // The limit is counted after repeats are removed.
            if (channels.Count > MaxChannels) problems.Add("A message can name at most " + MaxChannels + " destinations.");
            // At most ten unknown ids are listed, however many there are.
            foreach (var channel in channels.Where(id => !Known(settings, id)).Take(10))
                problems.Add("There is no recipient or destination called '" + channel + "'.");

            if (!string.IsNullOrWhiteSpace(send.Link) && !IsWebLink(send.Link.Trim()))
                problems.Add("The link must start with http:// or https://.");
            // Only an upper bound is checked here; further checks on the built message come from
            // Validate.
            if (send.KeepFor.HasValue && send.KeepFor.Value > MaxKeepFor)
                problems.Add("keepFor can be at most " + MaxKeepFor + " minutes (a year).");

            // When fields are left out, inbox is on, keepFor is 0, the message is not protected
            // and it has no actions. Subject, link, linkTitle and tag are trimmed, or become null
            // when blank; body is kept exactly as given.
            var message = new Message
            {
                Subject = Trimmed(send.Subject),
                Body = send.Body,
                Level = level,
                Channels = channels,
                Inbox = send.Inbox ?? true,
                KeepFor = send.KeepFor ?? 0,
                Protected = send.Protected ?? false,
                Actions = (send.Actions ?? new List<MessageAction>()).ToList(),
                Link = Trimmed(send.Link),
                LinkTitle = Trimmed(send.LinkTitle),
                Tag = Trimmed(send.Tag),
            };
            // Validate's problems join those found above, so they are all reported together.
            problems.AddRange(message.Validate());
            if (problems.Count > 0) return Refuse(400, problems);

            // The log label uses the subject, or when there is none, the first 40 characters of
            // the body.
            var subject = string.IsNullOrWhiteSpace(message.Subject) ? Shorten(message.Body) : message.Subject;
            return new SendDecision
            {
                StatusCode = 200,
                Status = "success",
                Plan = DeliveryPlanner.ForMessage(settings, message),
                What = "HTTP: message '" + subject + "'",
            };
        }

        private static SendRequest FromBody(string body, IJsonCodec codec, List<string> problems)
        {
            // A blank body is refused before the codec is ever called.
            if (string.IsNullOrWhiteSpace(body))
            {
                problems.Add("The request needs a JSON body: a template, or a subject and/or body.");
                return null;
            }
            try
            {
                // Any result that is not a SendRequest becomes null and is recorded as a problem.
                var send = codec.Deserialize(body, typeof(SendRequest)) as SendRequest;
                if (send == null) problems.Add("The body must be a JSON object.");
                return send;
            }
            catch (Exception ex)
            {
                // Any exception from the codec is caught, and the innermost exception's message is
                // reported.
                problems.Add("The body is not valid JSON: " + ex.GetBaseException().Message);
                return null;
            }
        }

        private static SendRequest FromQuery(IDictionary<string, string> query, List<string> problems)
        {
            // A null query is read as an empty one.
            query = query ?? new Dictionary<string, string>();
            // V returns null for absent keys, which leaves the matching field unset so the later
            // defaults apply.
            Func<string, string> V = key => { string value; return query.TryGetValue(key, out value) ? value : null; };
            var send = new SendRequest
            {
                Template = V("template"),
                Subject = V("subject"),
                Body = V("body"),
                Level = V("level"),
                Link = V("link"),
                LinkTitle = V("linkTitle"),
                Tag = V("tag"),
                Inbox = Flag(V("inbox"), "inbox", problems),
                Protected = Flag(V("protected"), "protected", problems),
                KeepFor = Number(V("keepFor"), "keepFor", problems),
                Vars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
            };
            var channels = V("channels");
            if (!string.IsNullOrWhiteSpace(channels))
                send.Channels = channels.Split(',').ToList();
            // "var.door=Front" becomes Vars["door"] = "Front". The prefix match ignores case, and
            // a bare "var." key is skipped by the length check.
            foreach (var pair in query.Where(p => p.Key.StartsWith("var.", StringComparison.OrdinalIgnoreCase) && p.Key.Length > 4))
                send.Vars[pair.Key.Substring(4)] = pair.Value;
            // Any problem raised by Flag or Number makes the whole request null.
            return problems.Count > 0 ? null : send;
        }

        /// <summary>
        /// An absent value gives null, so the default applies later. An empty value counts as true,
        /// and any other word adds a problem.
        /// </summary>
        private static bool? Flag(string value, string name, List<string> problems)
        {
            if (value == null) return null;
            switch (value.Trim().ToLowerInvariant())
            {
                case "": case "1": case "true": case "yes": case "on": return true;
                case "0": case "false": case "no": case "off": return false;
                default: problems.Add(name + " must be true or false."); return null;
            }
        }

        /// <summary>
        /// A blank value gives null. The integer is parsed in invariant culture, so "-5" parses
        /// while "5.5" and "1,000" fail.
        /// </summary>
        private static int? Number(string value, string name, List<string> problems)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            int number;
            if (int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number)) return number;
            problems.Add(name + " must be a whole number.");
            return null;
        }

        /// <summary>
        /// Ids are matched ignoring case, across both recipients and endpoints.
        /// </summary>
        private static bool Known(NotificationSettings settings, string id)
        {
            return settings.Recipients.Any(r => string.Equals(r.Id, id, StringComparison.OrdinalIgnoreCase)) ||
                   settings.Endpoints.Any(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Only absolute http or https URIs pass; a link without a scheme fails.
        /// </summary>
        private static bool IsWebLink(string link)
        {
            Uri uri;
            return Uri.TryCreate(link, UriKind.Absolute, out uri) &&
                   (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        private static string Trimmed(string value) { return string.IsNullOrWhiteSpace(value) ? null : value.Trim(); }

        /// <summary>
        /// Line breaks become spaces. A 50-character body becomes its first 40 characters plus
        /// "...", so the result is at most 43 characters long.
        /// </summary>
        private static string Shorten(string text)
        {
            text = (text ?? string.Empty).Trim().Replace('\n', ' ').Replace('\r', ' ');
            return text.Length <= 40 ? text : text.Substring(0, 40) + "...";
        }

        /// <summary>
        /// Every refusal has status "fail" and no Plan, so Ok is false.
        /// </summary>
        private static SendDecision Refuse(int status, object data) { return new SendDecision { StatusCode = status, Status = "fail", Data = data }; }
    }
}
