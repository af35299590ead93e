using System;
using System.Collections.Generic;
using System.Linq;
using Sellevan.Notifications.Engine.Delivery;
using Sellevan.Notifications.Engine.Inbox;
using Sellevan.Notifications.Engine.Messages;
using Sellevan.Notifications.Engine.Settings;

namespace Sellevan.Notifications.Engine.Api
{
    /// <summary>
    /// What the control system can ask of the instance: sending, and the setup API.
    /// </summary>
    /// <remarks>
    /// The setup routes sit under a prefix; the send route keeps its own name.
    ///
    /// A GET is a question; on the tile and config routes a PUT is the same as a POST
    /// (the control system's HTTP client sends a request with a body as a PUT); a POST
    /// changes something. Every route except version, status and event-log is refused
    /// while the instance is standing by.
    /// </remarks>
    public sealed class NotificationsApi
    {
        /// <summary>The send route's name.</summary>
        public const string SendRouteName = "send";

        /// <summary>Largest body a setup route takes.</summary>
        public const int MaxSetupBodyBytes = 1048576;

        /// <summary>Wrong clear codes allowed before the lockout.</summary>
        public const int MaxWrongCodes = 5;

        /// <summary>How long a lockout after wrong codes lasts.</summary>
        public static readonly TimeSpan WrongCodeLockout = ClearCodeGuard.Lockout;

        /// <summary>
        /// The prefix applies only to setup routes; the send route is registered bare.
        /// </summary>
        private readonly IApiHost _host;
        private readonly IJsonCodec _codec;
        private readonly Func<DateTime> _clock;
        private readonly ClearCodeGuard _codeGuard;
        private readonly HashSet<string> _alwaysOpen;

        private sealed class Route
        {
            public string[] Methods;
            public int MaxBody;
            public Func<ApiRequest, ApiAnswer> Handle;
        }

        private readonly Dictionary<string, Route> _routes =
            new Dictionary<string, Route>(StringComparer.Ordinal);

        /// <summary>Builds the API: discovery, then the routes.</summary>
        /// <param name="prefix">Put before every setup route's name.</param>
        /// <param name="codeGuard">Counts wrong clear codes and locks a guess out
        /// (a fresh guard over <paramref name="clock"/> when none is given).</param>
        public NotificationsApi(IApiHost host, IJsonCodec codec, string prefix, Func<DateTime> clock = null, ClearCodeGuard codeGuard = null)
        {
            _host = host;
            _codec = codec;
            // The default clock is local time. Passing one in lets tests drive the lockout.
            _clock = clock ?? (() => DateTime.Now);
            _codeGuard = codeGuard ?? new ClearCodeGuard(_clock);

            // Never blocked by standby: they say nothing about the install's settings, and are
            // how the UI decides to SHOW standby instead of an error.
            prefix = prefix ?? string.Empty;
            // Routes are matched by exact ordinal name, so this set must use the same prefixed
            // names as Add below.
            _alwaysOpen = new HashSet<string>(StringComparer.Ordinal)
            {
                prefix + "version", prefix + "status", prefix + "event-log"
            };

            // The send route takes no prefix and a body of at most 64 KB.
            Add(SendRouteName, SendRoute.MaxBodyBytes, Send, "GET", "POST");
            Add(prefix + "version", 0, r => Success(new { version = _host.DriverVersion }), "GET");
            Add(prefix + "status", 0, r => Success(_host.GetStatus()), "GET");
            Add(prefix + "event-log", 0, r => Success(_host.GetEventLog()), "GET");
            Add(prefix + "tile", MaxSetupBodyBytes, Tile, "GET", "PUT", "POST");
            Add(prefix + "config", MaxSetupBodyBytes, Config, "GET", "PUT", "POST");
            Add(prefix + "test-send", MaxSetupBodyBytes, TestSend, "POST");
            Add(prefix + "send-log", 0, r => Success(_host.GetSendLog()), "GET");
            Add(prefix + "inbox", 0, r => Success(_host.GetInbox()), "GET");
            Add(prefix + "inbox/read", MaxSetupBodyBytes, InboxRead, "POST");
            Add(prefix + "inbox/clear", MaxSetupBodyBytes, InboxClear, "POST");
            Add(prefix + "token", 0, NewToken, "POST");
            Add(prefix + "openapi.json", 0, OpenApi, "GET");
        }

        /// <summary>The route names this API answers at.</summary>
        public IEnumerable<string> Routes => _routes.Keys.ToList();

        /// <summary>Whether this route checks the send token itself.</summary>
        public static bool ChecksOwnToken(string route)
        {
            // Only the bare send name counts; a prefixed "send" would not match.
            return route == SendRouteName;
        }

        /// <summary>
        /// How large a body a route may arrive with. 0 for an unknown route or one that takes no body.
        /// </summary>
        public int MaxBodyBytes(string route)
        {
            Route r;
            return _routes.TryGetValue(route ?? string.Empty, out r) ? r.MaxBody : 0;
        }

        /// <summary>Answers one request.</summary>
        /// <remarks>A failure is the answer a person can act on; only an error (the driver's own bug) is the installer's. Decision order: route, method, body size, then standby.</remarks>
        public ApiAnswer Handle(string route, ApiRequest request)
        {
            try
            {
                request = request ?? new ApiRequest();
                Route r;
                // A null route becomes empty and finds nothing, giving a 404.
                if (!_routes.TryGetValue(route ?? string.Empty, out r))
                    return JSend(404, "fail", "There is no such route.");

                // A request without a method is treated as GET, by the handlers too.
                string method = (request.Method ?? "GET").ToUpperInvariant();
                request.Method = method;
                if (!r.Methods.Contains(method))
                    return JSend(405, "fail", "Use " + string.Join(" or ", r.Methods) + ".");

                // A body too large is refused before it is read, so a person whose message is too
                // big is told so straight. Send counts its own bytes and reports its own limit.
                if (request.BodyTooLarge && route != SendRouteName)
                    return JSend(400, "fail", "The request is larger than " + (r.MaxBody / 1024) + " KB.");

                // Nothing here can act while the install stands by, except the routes the UI
                // reads to show WHY.
                string standby = _host.StandbyReason;
                // The route must be in the always-open set; a route added without being listed
                // there is blocked during standby.
                if (!string.IsNullOrEmpty(standby) && !_alwaysOpen.Contains(route))
                    return JSend(409, "fail", standby);

                return r.Handle(request);
            }
            catch (Exception e)
            {
                // Only unexpected exceptions reach here, as a JSend "error"; expected refusals are
                // "fail" answers.
                return JSend(500, "error", e.GetBaseException().Message);
            }
        }

        // ------------------------------------------------------------- handlers

        private void Add(string route, int maxBody, Func<ApiRequest, ApiAnswer> handle, params string[] methods)
        {
            // Adding a route under an existing name replaces the earlier handler.
            _routes[route] = new Route { Methods = methods, MaxBody = maxBody, Handle = handle };
        }

        // ----------------------------------------------------- the send route

        private ApiAnswer Send(ApiRequest request)
        {
            SendDecision decision = SendRoute.Decide(request, _host.Settings, _host.Licensed, _codec, _clock());
            if (!decision.Ok)
            {
                // The refusal is logged before answering so the installer can see refused HTTP
                // sends.
                _host.Note("HTTP send refused (" + decision.StatusCode + "): " + Describe(decision.Data));
                return JSend(decision.StatusCode, decision.Status, decision.Data);
            }
            return Success(_host.Accept(decision.Plan, decision.What));
        }

        // -------------------------------------------------------- settings

        private ApiAnswer Tile(ApiRequest request)
        {
            // Tile is reached only by GET, PUT or POST, so anything but GET is a write.
            if (request.Method.Equals("GET", StringComparison.OrdinalIgnoreCase))
                return Success(_host.GetTileSettings());

            string problem;
            var tile = Read<TileSettings>(request, out problem);
            if (tile == null)
                return JSend(400, "fail", problem ?? "The request needs the tile settings.");
            return Success(_host.SetTileSettings(tile));
        }

        private ApiAnswer Config(ApiRequest request)
        {
            if (request.Method.Equals("GET", StringComparison.OrdinalIgnoreCase))
                return Success(_host.GetConfig());

            string problem;
            var settings = Read<NotificationSettings>(request, out problem);
            if (settings == null)
                return JSend(400, "fail", new[] { problem ?? "The request needs the settings." });

            var problems = _host.SaveConfig(settings);
            if (problems.Count > 0) return JSend(400, "fail", problems);

            // Echo what was actually stored, so the caller sees any adjustment made.
            return Success(_host.GetConfig());
        }

        // ------------------------------------------------------- test send

        private ApiAnswer TestSend(ApiRequest request)
        {
            string problem;
            var asked = Read<TestSendRequest>(request, out problem);
            // An empty body is allowed and means every field is defaulted. Only malformed JSON is
            // refused.
            if (asked == null && problem != null) return JSend(400, "fail", problem);

            var result = _host.TestSend(asked ?? new TestSendRequest());
            if (result.Report != null) return Success(result.Report);

            // Without a licence the refusal is 402.
            int status = _host.Licensed ? 400 : 402;
            return JSend(status, "fail", result.Refused);
        }

        // --------------------------------------------------------- the inbox

        private ApiAnswer InboxRead(ApiRequest request)
        {
            string problem;
            var asked = Read<InboxRequest>(request, out problem);
            if (asked == null && problem != null) return JSend(400, "fail", problem);

            // No id marks the whole inbox read.
            int? id = asked?.Id;
            // The id is checked first so an unknown id gives a 404 instead of a count of 0.
            if (id.HasValue && !_host.GetInbox().Messages.Any(m => m.Id == id.Value))
                return JSend(404, "fail", "There is no message " + id.Value + " in the inbox.");

            int changed = _host.MarkRead(id);
            return Success(new InboxChange { Changed = changed, Inbox = _host.GetInbox() });
        }

        private ApiAnswer InboxClear(ApiRequest request)
        {
            string problem;
            var asked = Read<InboxRequest>(request, out problem);
            if (asked == null && problem != null) return JSend(400, "fail", problem);

            // Without an id everything is cleared, and no code is asked for.
            if (asked == null || !asked.Id.HasValue)
            {
                int changed = _host.ClearAll();
                return Success(new InboxChange { Changed = changed, Inbox = _host.GetInbox() });
            }

            bool withCode = !string.IsNullOrWhiteSpace(asked.Code);
            // While locked out, a code is refused before it is even checked.
            if (withCode && _codeGuard.Locked)
                return JSend(429, "fail", "Too many wrong codes. Try again in a minute.");

            var outcome = _host.ClearMessage(asked.Id.Value, asked.Code);
            // Only attempts that carry a code count towards the lockout.
            if (withCode) _codeGuard.Count(outcome);
            switch (outcome)
            {
                case ClearOutcome.Cleared:
                    return Success(new InboxChange { Changed = 1, Inbox = _host.GetInbox() });
                case ClearOutcome.NotFound:
                    return JSend(404, "fail", "There is no message " + asked.Id.Value + " in the inbox.");
                case ClearOutcome.NeedsCode:
                    return JSend(400, "fail", "This message is protected. Clearing it needs the clear code.");
                case ClearOutcome.NoCodeSet:
                    return JSend(400, "fail", "This message is protected and no clear code is set up. Set one in the settings first.");
                // Every other outcome is treated as a wrong code.
                default:
                    // Never log the code itself.
                    _host.Note("A wrong clear code was given for a protected message (setup API).");
                    return JSend(403, "fail", "That code is not right.");
            }
        }

        // ------------------------------------------------------------ token

        private ApiAnswer NewToken(ApiRequest request)
        {
            // Making a new token replaces the old one at once.
            string token = _host.NewSendToken();
            _host.Note("A new send token was made. Callers using the old one now get 401.");
            return Success(new TokenAnswer { SendToken = token });
        }

        // ---------------------------------------------------------- openapi

        private ApiAnswer OpenApi(ApiRequest request)
        {
            // An acceptable ?server= wins. Otherwise the processor address is used, and if there
            // is none, the placeholder host.
            string server = Origin(request.QueryValue("server"))
                ?? (string.IsNullOrWhiteSpace(_host.ProcessorAddress)
                    ? "http://processor"
                    : "http://" + _host.ProcessorAddress.Trim());

            // The instance path is trimmed of slashes so exactly one stands between it and the server.
            string proxy = server + "/" + (_host.InstancePath ?? string.Empty).Trim('/');
            return new ApiAnswer
            {
                StatusCode = 200,
                ContentType = "application/json",
                Content = OpenApiBuilder.Build(_host.Settings, proxy, _host.DriverVersion)
            };
        }

        /// <summary>
        /// The server the file is FOR, from ?server=: the processor the control system is reached at.
        /// </summary>
        /// <remarks>
        /// Only http and https, and no user info, path, query or fragment.
        /// Anything else gives null, and the programmed address is used instead.
        /// </remarks>
        public static string Origin(string server)
        {
            Uri uri;
            if (string.IsNullOrWhiteSpace(server) || !Uri.TryCreate(server.Trim(), UriKind.Absolute, out uri))
                return null;
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return null;
            if (!string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query)
                || !string.IsNullOrEmpty(uri.Fragment)
                || (uri.AbsolutePath != "/" && uri.AbsolutePath.Length > 0)) return null;
            // The result carries scheme, host and port only, with no trailing slash.
            return uri.GetLeftPart(UriPartial.Authority);
        }

        // ---------------------------------------------------------- helpers

        private T Read<T>(ApiRequest request, out string problem) where T : class
        {
            problem = null;
            // An empty body gives null with no problem, and each handler decides whether that is
            // allowed.
            if (string.IsNullOrWhiteSpace(request.Body)) return null;
            try
            {
                var value = _codec.Deserialize(request.Body, typeof(T)) as T;
                // A value that deserializes to something other than T, such as a JSON array, is
                // reported as not an object.
                if (value == null) problem = "The body must be a JSON object.";
                return value;
            }
            catch (Exception e)
            {
                problem = "The body is not valid JSON: " + e.GetBaseException().Message;
                return null;
            }
        }

        private ApiAnswer Success(object data)
        {
            return JSend(200, "success", data);
        }

        private ApiAnswer JSend(int status, string jsendStatus, object data)
        {
            return new ApiAnswer
            {
                StatusCode = status,
                ContentType = "application/json",
                Content = _codec.Serialize(new { status = jsendStatus, data = data })
            };
        }

        private static string Describe(object data)
        {
            var list = data as IEnumerable<string>;
            // A string is itself a sequence of characters, so it is excluded here to keep it from
            // being joined char by char.
            if (list != null && !(data is string)) return string.Join(" ", list);
            return data == null ? string.Empty : data.ToString();
        }
    }
}
