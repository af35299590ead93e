/*
 * Serves the notification API's routes over CWS and supplies the console logging and per-platform
 * file locations the driver uses. The adapter's constructor registers every route the API lists,
 * and each incoming request then runs through Serve. Serve builds an ApiRequest from the method,
 * query string and, for POST or PUT, a size-capped body, and passes it to the API's Handle. It
 * then writes the answer back, or a 500 with a JSON error if anything threw. The console logger
 * fills message templates itself, and BorrowedLog forwards every call to a logger it never
 * disposes.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using Crestron.SimplSharp;
using Sellevan.Cws.Auth;
using Sellevan.Cws.Interfaces;
using Sellevan.Crestron.Cws;
using Sellevan.Notifications.Engine.Api;
using Newtonsoft.Json;

namespace Sellevan.Chome.Notifications
{
    // The link between CWS and the notifications request handler.
    namespace Cws
    {
        /// <summary>
        /// Registers the notifications routes on a CWS application and serves each of
        /// them from the shared request handler.
        /// </summary>
        public sealed class CwsAdapter
        {
            /// <summary>
            /// The one handler that every registered route's lambda calls into; it owns routing,
            /// body limits and answers.
            /// </summary>
            private readonly NotificationsApi _api;

            public CwsAdapter(CwsController controller, NotificationsApi api)
            {
                _api = api;
                foreach (var name in api.Routes)
                {
                    // Routes that check their own token are registered for token access; the rest
                    // need a signed-in session.
                    var access = NotificationsApi.ChecksOwnToken(name) ? RouteAccess.Token : RouteAccess.Session;
                    // The lambda captures this iteration's name (foreach gives a fresh variable
                    // each pass), so each route is served under its own name.
                    controller.RegisterHandler(name, (request, response) => Serve(name, request, response), access);
                }
            }

            private void Serve(string route, IHttpCwsRequest request, IHttpCwsResponse response)
            {
                ApiAnswer answer;
                try
                {
                    // A missing or empty method is treated as GET, and uppercasing lets a
                    // lowercase "post" match the comparisons below.
                    var method = string.IsNullOrEmpty(request.HttpMethod) ? "GET" : request.HttpMethod.ToUpperInvariant();
                    var apiRequest = new ApiRequest { Method = method, Query = QueryString.Parse(request.Url) };
                    // A limit of zero or less means the body is never read, even for POST or PUT;
                    // other methods never have their body read.
                    var limit = _api.MaxBodyBytes(route);
                    if (limit > 0 && (method == "POST" || method == "PUT"))
                    {
                        bool tooLarge;
                        // When the body runs over the limit, Body is null and BodyTooLarge is
                        // true, and Handle decides what to answer.
                        apiRequest.Body = ReadBody(request, limit, out tooLarge);
                        apiRequest.BodyTooLarge = tooLarge;
                    }
                    answer = _api.Handle(route, apiRequest);
                }
                catch (Exception ex)
                {
                    // Any failure while building or handling the request becomes a 500 whose
                    // content is {"error": message}, using the innermost exception's message.
                    answer = new ApiAnswer { StatusCode = 500, Content = JsonConvert.SerializeObject(new { error = ex.GetBaseException().Message }) };
                }

                // Sending is kept in its own try so that a failure while writing can't replace an
                // answer already chosen.
                try
                {
                    response.SetStatusCode(answer.StatusCode);
                    response.SetContentType(answer.ContentType);
                    // A null Content is sent as an empty body.
                    response.SetContent(answer.Content ?? string.Empty);
                }
                catch (Exception)
                {
                    // The connection already dropped — nothing more to do with this answer.
                }
            }

            private static string ReadBody(IHttpCwsRequest request, int limit, out bool tooLarge)
            {
                tooLarge = false;
                // The body is pulled in 8 KB chunks until StreamRead returns zero or less.
                var read = new byte[8192];
                using (var buffer = new MemoryStream())
                {
                    int n;
                    while ((n = request.StreamRead(read, 0, read.Length)) > 0)
                    {
                        // The check runs before each write, so the buffer never exceeds the limit.
                        // With a limit of 10000, the first read of 8192 fits, and a second full
                        // read makes 16384, which is over, so null is returned and the rest of the
                        // stream is left unread. A body of exactly the limit is accepted.
                        if (buffer.Length + n > limit)
                        {
                            tooLarge = true;
                            return null;
                        }
                        buffer.Write(read, 0, n);
                    }
                    // Decoding happens once, after all chunks are in, so a multi-byte character
                    // split across two reads still decodes correctly.
                    var body = Encoding.UTF8.GetString(buffer.ToArray());
                    // Encoding.UTF8.GetString keeps a leading byte-order mark as the character
                    // U+FEFF, so it is dropped here before the JSON reaches the handler.
                    return body.Length > 0 && body[0] == '\uFEFF' ? body.Substring(1) : body;
                }
            }
        }

        /// <summary>
        /// Newtonsoft.Json, for the engine's JSON hooks.
        /// </summary>
        public sealed class NewtonsoftCodec : IJsonCodec
        {
            public string Serialize(object value)
            {
                return JsonConvert.SerializeObject(value);
            }

            /// <summary>
            /// The target type is chosen by the caller, and the result comes back as object for the
            /// caller to cast.
            /// </summary>
            public object Deserialize(string json, Type type)
            {
                return JsonConvert.DeserializeObject(json, type);
            }
        }
    }

    // Logging and the driver's file locations.
    namespace Licensing
    {
        using global::Crestron.SimplSharp.CrestronIO;
        using Sellevan.Logging.Abstractions;

        /// <summary>
        /// A logger that writes to the processor console under the driver's prefix.
        /// </summary>
        public class CrestronConsoleLog : ILog, IDisposable
        {
            private const string Prefix = "[Notifications] ";

            /// <summary>
            /// Nothing is filtered out until a level is set; the rule itself is in
            /// IsEnabledForLevel.
            /// </summary>
            public LogEventLevel LogLevel { get; set; } = LogEventLevel.Debug;

            /// <summary>
            /// Context is discarded and the same instance is returned, so context loggers print
            /// exactly like this one.
            /// </summary>
            public ILog ForContext(string context)
            {
                return this;
            }

            public ILog ForContext(string context, string value)
            {
                return this;
            }

            public bool IsEnabledForLevel(LogEventLevel level)
            {
                // The level set and above are printed, Debug and above until one is set.
                return level >= LogLevel;
            }

            /// <summary>
            /// There is no underlying logger; everything goes straight to CrestronConsole.
            /// </summary>
            public object GetUnderlyingLogger()
            {
                return null;
            }

            /// <summary>
            /// Sink conditions have no effect on this logger.
            /// </summary>
            public void SetCondition(SinkConditionType condition, bool enabled)
            {
            }

            /// <summary>
            /// Activity messages are dropped, whatever the level.
            /// </summary>
            public void Activity(string message)
            {
            }

            public void Activity(string message, string context, params object[] args)
            {
            }

            public void Event(LogEventLevel level, string message)
            {
                if (IsEnabledForLevel(level))
                {
                    CrestronConsole.PrintLine(Prefix + message);
                }
            }

            /// <summary>
            /// The message is formatted before the level check in the overload it calls, so the
            /// arguments are turned into text even when the event is then suppressed.
            /// </summary>
            public void Event(LogEventLevel level, string message, params object[] args)
            {
                Event(level, SafeFormat(message, args));
            }

            public void Exception(Exception exception, string message)
            {
                // Exceptions are printed at every LogLevel, with the exception's full ToString
                // text, stack trace included.
                CrestronConsole.PrintLine(Prefix + message + " : " + exception);
            }

            public void Exception(Exception exception, string message, params object[] args)
            {
                Exception(exception, SafeFormat(message, args));
            }

            public void Dispose()
            {
            }

            /// <summary>
            /// Fills the message's own braces with the values in order; when the message has
            /// none, the values are appended to it instead.
            /// </summary>
            private static string SafeFormat(string message, object[] args)
            {
                if (args == null || args.Length == 0)
                {
                    return message; // String.Format would reject any braces in the message
                }
                // Counts how many holes have been filled, which is also the index of the next
                // argument to use.
                int used = 0;
                // Holes are filled left to right: "Sent {Count} to {Room}" with [3, "Hall"] gives
                // "Sent 3 to Hall". Holes beyond the last argument stay as written, and a null
                // argument prints as "(null)".
                var formatted = TemplateToken.Replace(message, m =>
                    used < args.Length ? (args[used++]?.ToString() ?? "(null)") : m.Value);
                // No hole was filled, so the values are appended instead: "Started" with [5, null]
                // gives "Started [5, (null)]". Once at least one hole is filled, any leftover
                // arguments are dropped.
                if (used == 0)
                {
                    var values = string.Join(", ", Array.ConvertAll(args, a => a?.ToString() ?? "(null)"));
                    return message + " [" + values + "]";
                }
                return formatted;
            }

            /// <summary>
            /// A message template's own holes — left alone when no value was given, so a fixed
            /// message with braces in it still logs as itself.
            /// </summary>
            private static readonly System.Text.RegularExpressions.Regex TemplateToken = new System.Text.RegularExpressions.Regex(@"\{[^{}]+\}", System.Text.RegularExpressions.RegexOptions.Compiled);
        }

        /// <summary>
        /// The driver's licence, web, asset and log locations on each device family.
        /// </summary>
        public static class CrestronFileHelperClass
        {
            public static readonly string LicenceFolder;
            public static readonly string BaseWebPath;
            public static readonly string BaseWebRoute;
            public static readonly string BaseAssetPath;
            public static readonly string BaseComponentsPath;
            public static readonly string BaseLogPathTemplate;

            /// <summary>
            /// A static constructor runs once, on first use of any field, so every location is
            /// fixed for the program's life by the platform and runtime found then.
            /// </summary>
            static CrestronFileHelperClass()
            {
                var root = Directory.GetApplicationRootDirectory();
                if (CrestronEnvironment.DevicePlatform == eDevicePlatform.Server)
                {
                    LicenceFolder = Path.Combine(root, "user/Data/ThirdParty/SELLEVAN/Licenses");
                    BaseWebPath = Path.Combine(root, @"html/");
                    // A null RoomId falls back to the root itself.
                    BaseWebRoute = Path.Combine(root, InitialParametersClass.RoomId ?? string.Empty);
                    BaseAssetPath = @"/opt/crestron/virtualcontrol/webui/sellevan";
                    BaseComponentsPath = Path.Combine(root, @"html/sellevan");
                    BaseLogPathTemplate = Path.Combine(root, "user/Data/ThirdParty/SELLEVAN/{0}/Logs");
                }
                else
                {
                    // On non-server platforms the licence and log paths are fixed absolute paths,
                    // not built from root. BaseLogPathTemplate keeps a {0} slot for a caller to
                    // fill.
                    LicenceFolder = "/user/Data/ThirdParty/SELLEVAN/licence/";
                    BaseLogPathTemplate = "/user/Data/ThirdParty/SELLEVAN/{0}/Logs";
                    // Under the SimplSharpPro runtime the web paths are scoped by RoomId; a null
                    // RoomId concatenates as empty, giving "/html/sellevan//". Any other runtime
                    // uses the shared lcddrivers folder.
                    if (CrestronEnvironment.RuntimeEnvironment == eRuntimeEnvironment.SimplSharpPro)
                    {
                        BaseWebPath = Path.Combine(root, "/html/sellevan/" + InitialParametersClass.RoomId + "/");
                        BaseWebRoute = Path.Combine(root, "/sellevan/" + InitialParametersClass.RoomId + "/");
                        BaseAssetPath = Path.Combine(root, "/html/VirtualControl/config/settings/sellevan");
                        BaseComponentsPath = Path.Combine(root, "/html/sellevan/" + InitialParametersClass.RoomId);
                    }
                    else
                    {
                        BaseWebPath = Path.Combine(root, "/html/lcddrivers/");
                        BaseWebRoute = Path.Combine(root, "/lcddrivers/");
                        BaseAssetPath = Path.Combine(root, "/html/VirtualControl/config/settings/sellevan");
                        BaseComponentsPath = Path.Combine(root, "/html/lcddrivers/");
                    }
                }
            }
        }

        /// <summary>
        /// An <see cref="ILog"/> that writes through a logger the driver did not create, and
        /// leaves that logger alone when it is disposed.
        /// </summary>
        internal sealed class BorrowedLog : ILog, IDisposable
        {
            private readonly ILog _log;

            public BorrowedLog(ILog log)
            {
                // A null logger is rejected here, so every forwarded call below can use _log
                // without a check.
                _log = log ?? throw new ArgumentNullException(nameof(log));
            }

            /// <summary>
            /// Reads and writes go to the wrapped logger, so a level set here changes it for every
            /// holder of that logger.
            /// </summary>
            public LogEventLevel LogLevel { get => _log.LogLevel; set => _log.LogLevel = value; }

            public void Activity(string activityTag, string messageTemplate, params object[] propertyValues) => _log.Activity(activityTag, messageTemplate, propertyValues);

            public void Activity(string activityTag) => _log.Activity(activityTag);

            public void Event(LogEventLevel level, string message) => _log.Event(level, message);

            public void Event(LogEventLevel level, string messageTemplate, params object[] propertyValues) => _log.Event(level, messageTemplate, propertyValues);

            public void Exception(Exception exception, string message) => _log.Exception(exception, message);

            public void Exception(Exception exception, string messageTemplate, params object[] propertyValues) => _log.Exception(exception, messageTemplate, propertyValues);

            /// <summary>
            /// Context loggers are wrapped again, so disposing them also leaves the creator's
            /// loggers untouched.
            /// </summary>
            public ILog ForContext(string context) => new BorrowedLog(_log.ForContext(context));

            public ILog ForContext(string context, string value) => new BorrowedLog(_log.ForContext(context, value));

            public bool IsEnabledForLevel(LogEventLevel level) => _log.IsEnabledForLevel(level);

            public void SetCondition(SinkConditionType type, bool state) => _log.SetCondition(type, state);

            public object GetUnderlyingLogger() => _log.GetUnderlyingLogger();

            public void Dispose()
            {
                // The wrapped logger belongs to its creator, which disposes it.
            }
        }
    }
}
