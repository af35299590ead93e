/*
 * Hosts a Crestron CWS HTTP server for one path. Each incoming request goes either to four
 * built-in sign-in routes or to handlers the caller registers, and those handlers run only after
 * their access level passes a gate. Sessions live only in cookies that a lazily built
 * SignInService reads and issues, so the controller keeps no session table and signing out just
 * expires the cookies. Two security settings, whether sign-in is required and whether it may
 * happen over plain HTTP, come from a per-path file. That file is re-read when its write time
 * changes and can also be changed through the settings route; both ways raise
 * SecuritySettingsChanged. CrestronCredentialValidator checks passwords against the processor's
 * accounts for the default sign-in service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Crestron.SimplSharp;
using Crestron.SimplSharp.WebScripting;

using Sellevan.Cws;
using Sellevan.Cws.Auth;
using Sellevan.Cws.Interfaces;
using Sellevan.Logging.Abstractions;

namespace Sellevan.Crestron.Cws
{
    /// <summary>
    /// Start registers the server and attaches the request handler; before that, no request reaches
    /// the routing code. The sign-in service and the settings are both guarded by their own lock,
    /// because requests can arrive on several threads at once.
    /// </summary>
    public class CwsController : ICwsController
    {
        // Where the key, settings and failure records live. This is the driver's own
        // folder.
        public const string AuthFolder = "/user/Data/ThirdParty/SELLEVAN/auth";

        /// <summary>
        /// These routes are relative to the CWS path and are looked up before any registered
        /// handler. A handler registered with one of these URLs therefore never runs.
        /// </summary>
        private const string LoginRoute = "auth/login";
        private const string LogoutRoute = "auth/logout";
        private const string SessionRoute = "auth/session";
        private const string SettingsRoute = "auth/settings";

        /// <summary>
        /// Used only in the ErrorLog notice written by Start.
        /// </summary>
        private const string LogHeader = "[SELLEVAN CWS] ";

        // How often, at most, the settings file is checked for changes.
        private const int SettingsCheckMs = 1000;

        /// <summary>
        /// The injected log, tagged with the "CwsController" context.
        /// </summary>
        private readonly ILog _log;

        /// <summary>
        /// Searched in registration order, and the first pattern that matches handles the request.
        /// </summary>
        private readonly List<RouteHandler> _routeHandlers;
        /// <summary>
        /// Maps each auth route to its method. The case-insensitive comparer makes "Auth/Login"
        /// reach Login as well.
        /// </summary>
        private readonly Dictionary<string, Action<HttpCwsContext>> _authRoutes;

        // Builds the sign-in service. Called once, under a lock, the first time it is
        // needed. The optional members on SignInService (the policy, the clock) are not
        // set here and come from its defaults.
        private readonly Func<SignInService> _createSignIn;
        /// <summary>
        /// Null until _createSignIn first succeeds. It stays null after a failed build, so each
        /// later SignIn call tries again.
        /// </summary>
        private SignInService _signIn;
        private readonly object _signInLock = new object();

        /// <summary>
        /// Built from AuthFolder and the CWS path, so each path has its own settings file.
        /// </summary>
        private readonly string _settingsPath;
        /// <summary>
        /// Replaced as a whole, under _settingsLock, rather than edited in place. Change events get
        /// the result of Copy, not this stored instance.
        /// </summary>
        private SecuritySettings _settings;                  // read-only, copy on change
        /// <summary>
        /// UTC last-write time of the settings file when it was last loaded, or DateTime.MinValue
        /// if it was missing or unreadable. Any different stamp causes a reload.
        /// </summary>
        private DateTime _settingsStamp;
        private readonly object _settingsLock = new object();

        private CCriticalSection cwsServerLock = new CCriticalSection();
        private readonly HttpCwsServer cwsServer;
        /// <summary>
        /// Used to build the base URLs, in log lines, and as the text stripped from request paths.
        /// </summary>
        public string _cwsPath;
        /// <summary>
        /// Set at construction. The constructor has just loaded the file, so the first re-check
        /// waits about one SettingsCheckMs.
        /// </summary>
        private int _settingsCheckedAt = Environment.TickCount;

        /// <summary>
        /// The factory below is not run here. It runs on the first SignIn call, so a missing or
        /// unreadable key file does not stop construction; it shows up as an error in the log.
        /// </summary>
        public CwsController(string cwsPath, ILog log)
            : this(
                cwsPath,
                log,
                () => new SignInService(
                    SessionKeyFile.LoadOrCreate(Path.Combine(AuthFolder, "session.key")),
                    new CrestronCredentialValidator(),
                    new FileFailureStore(Path.Combine(AuthFolder, "failures"))))
        {
        }

        /// <summary>
        /// Takes the sign-in service as a factory, so another service can be supplied.
        /// </summary>
        public CwsController(string cwsPath, ILog log, Func<SignInService> createSignIn)
        {
            _log = log.ForContext("CwsController");
            _cwsPath = cwsPath;
            _createSignIn = createSignIn;

            _settingsPath = SecuritySettings.PathFor(AuthFolder, cwsPath);
            // The stamp is read before the file is loaded. If the file is written between the two
            // steps, a later check sees a newer stamp and loads it again, so the change is not
            // lost.
            _settingsStamp = StampOf(_settingsPath);
            _settings = SecuritySettings.Load(_settingsPath);

            // Created here but not registered with the platform until Start.
            cwsServer = new HttpCwsServer(cwsPath);

            _routeHandlers = new List<RouteHandler>();
            _authRoutes = new Dictionary<string, Action<HttpCwsContext>>(StringComparer.OrdinalIgnoreCase)
            {
                { LoginRoute, Login },
                { LogoutRoute, Logout },
                { SessionRoute, Session },
                { SettingsRoute, Settings }
            };

            // Add the routes of our authentication
            foreach (string route in _authRoutes.Keys)
            {
                // Each auth route is added to the server, just as RegisterHandler adds each
                // handler's URL.
                cwsServer.AddRoute(new HttpCwsRoute(route));
            }
        }


        /// <summary>Is a sign-in needed, right now.</summary>
        public bool RequireSignIn => CurrentSettings().RequireSignIn;


        /// <summary>Is a sign-in allowed on a plain HTTP connection, right now.</summary>
        public bool AllowHttp => CurrentSettings().AllowHttp;


        /// <summary>
        /// Reread the security settings file now, and raise SecuritySettingsChanged if the
        /// settings changed.
        /// </summary>
        public void RefreshSecuritySettings()
        {
            // Passing now skips the once-a-second limit. The file is still reloaded only when its
            // write time differs from the stored stamp.
            CurrentSettings(now: true);
        }

        /// <summary>
        /// Returns the stored settings, reloading them first when the check interval has passed (or
        /// now is true) and the file's stamp has changed. The change event is raised after the lock
        /// is released, so subscribers do not run while other requests wait on _settingsLock.
        /// </summary>
        private SecuritySettings CurrentSettings(bool now = false)
        {
            SecuritySettings result;
            SecuritySettings changed = null;

            lock (_settingsLock)
            {
                int stamp = Environment.TickCount;
                // TickCount wraps around, and int subtraction in the default unchecked context
                // still gives the elapsed time. For example, with checked-at int.MaxValue - 500
                // and now int.MinValue + 499, the difference is 1000, so the check runs.
                if (now || stamp - _settingsCheckedAt >= SettingsCheckMs)
                {
                    // Check the file at most once a second.
                    _settingsCheckedAt = stamp;

                    DateTime fileStamp = StampOf(_settingsPath);
                    // A file that disappears gives DateTime.MinValue. That differs from an earlier
                    // real stamp, so Load is called for the missing path.
                    if (fileStamp != _settingsStamp)
                    {
                        _settingsStamp = fileStamp;
                        SecuritySettings settings = SecuritySettings.Load(_settingsPath);

                        // Only these two values are compared. A file change that leaves both the
                        // same replaces _settings without logging or raising an event.
                        if (settings.RequireSignIn != _settings.RequireSignIn ||
                            settings.AllowHttp != _settings.AllowHttp)
                        {
                            // The copy is captured inside the lock; it is logged and published
                            // after the lock is released.
                            changed = settings.Copy();
                        }

                        _settings = settings;
                    }
                }

                // Read under the lock, so a caller gets either the old or the new settings object,
                // never a half-updated one.
                result = _settings;
            }

            if (changed != null)
            {
                _log.Event(LogEventLevel.Information,
                    $"Security settings for {_cwsPath} changed on file: sign-in " +
                    $"{(changed.RequireSignIn ? "required" : "OFF")}, http sign-in " +
                    $"{(changed.AllowHttp ? "ALLOWED" : "refused")}");

                RaiseSettingsChanged(changed);
            }

            return result;
        }

        /// <summary>
        /// Missing files and files whose time cannot be read both give DateTime.MinValue. Two such
        /// checks in a row compare equal and do not reload.
        /// </summary>
        private static DateTime StampOf(string path)
        {
            try
            {
                return File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
            }
            catch (Exception)
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// SecuritySettingsChanged is copied to a local first, so an unsubscription between the
        /// null check and the call cannot leave a null delegate. A subscriber's exception is logged
        /// and does not reach the request or the settings check.
        /// </summary>
        private void RaiseSettingsChanged(SecuritySettings settings)
        {
            Action<SecuritySettings> handler = SecuritySettingsChanged;
            if (handler == null) return;

            try
            {
                handler(settings);
            }
            catch (Exception ex)
            {
                _log.Event(LogEventLevel.Error, $"A security settings handler failed: {ex.Message}");
            }
        }


        /// <summary>
        /// Raised when the security settings change, whether through the settings route or
        /// by editing the file.
        /// </summary>
        public event Action<SecuritySettings> SecuritySettingsChanged;


        /// <summary>
        /// The security settings that belong to a CWS path, as they are on file now.
        /// </summary>
        public static SecuritySettings ReadSecuritySettings(string cwsPath)
        {
            // Reads the file directly: no check interval, no stamp and no event. It needs no
            // instance.
            return SecuritySettings.Load(SecuritySettings.PathFor(AuthFolder, cwsPath));
        }


        public string BaseUrlDns
        {
            get
            {
                // Looks up the LAN adapter's id once and uses it for every parameter read below.
                short adapterId = CrestronEthernetHelper.GetAdapterdIdForSpecifiedAdapterType(EthernetAdapterType.EthernetLANAdapter);

                string adapterHostname = CrestronEthernetHelper.GetEthernetParameter(
                    CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_HOSTNAME,
                    adapterId);

                string adapterDomainname = CrestronEthernetHelper.GetEthernetParameter(
                    CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_DOMAIN_NAME,
                    adapterId);

                string adapterPort = CrestronEthernetHelper.GetEthernetParameter(
                    CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_WEBSERVER_PORT,
                    adapterId);

                return
                    $"http://" +
                    $"{adapterHostname}" +
                    $"{(adapterDomainname.Length > 0 ? "." + adapterDomainname : "")}" +
                    $"{(adapterPort == "80" ? "" : ":" + adapterPort)}" +
                    $"/cws" +
                    $"{(_cwsPath.StartsWith("/") ? _cwsPath : "/" + _cwsPath)}/";
            }
        }


        /// <summary>
        /// Same as BaseUrlDns, but uses the adapter's current IP address and no domain.
        /// </summary>
        public string BaseUrlIp
        {
            get
            {
                short adapterId = CrestronEthernetHelper.GetAdapterdIdForSpecifiedAdapterType(EthernetAdapterType.EthernetLANAdapter);

                string adapterIpAddress = CrestronEthernetHelper.GetEthernetParameter(
                    CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_CURRENT_IP_ADDRESS,
                    adapterId);

                string adapterPort = CrestronEthernetHelper.GetEthernetParameter(
                    CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_WEBSERVER_PORT,
                    adapterId);

                return
                    $"http://" +
                    $"{adapterIpAddress}" +
                    $"{(adapterPort == "80" ? "" : ":" + adapterPort)}" +
                    $"/cws" +
                    $"{(_cwsPath.StartsWith("/") ? _cwsPath : "/" + _cwsPath)}/";
            }
        }


        /// <summary>
        /// Registers the server and logs its URLs. Security settings are logged only when they are
        /// less strict than the default. Then it builds the sign-in service and attaches the
        /// request router and the program-stop handler.
        /// </summary>
        public void Start()
        {
            // Registers the server before its URLs are logged.
            cwsServer.Register();

            _log.Event(LogEventLevel.Verbose, $"HttpCwsServer Started for path: {_cwsPath}");
            _log.Event(LogEventLevel.Verbose, $"Base URL: {BaseUrlDns}");
            _log.Event(LogEventLevel.Verbose, $"Base URL: {BaseUrlIp}");

            ErrorLog.Notice(LogHeader + "Starting CWS API Server {0} ", _cwsPath);

            // Each property call goes through CurrentSettings. Nothing is logged here when sign-in
            // is required and plain HTTP is refused.
            if (!RequireSignIn || AllowHttp)
            {
                _log.Event(LogEventLevel.Information,
                    $"Security settings for {_cwsPath}: sign-in " +
                    $"{(RequireSignIn ? "required" : "OFF")}, http sign-in " +
                    $"{(AllowHttp ? "ALLOWED" : "refused")}");
            }

            // Build the sign-in service now, so a failure shows in the log at start-up
            // rather than at the first request.
            SignIn();

            // Route the request
            cwsServer.ReceivedRequestEvent += (sender, args) =>
            {
                _log.Event(LogEventLevel.Verbose, $"Incoming http request from {args.Context.Request.UserHostAddress} {args.Context.Request.UserHostName}");
                _log.Event(LogEventLevel.Verbose, $"Request Path: {args.Context.Request.Path}");
                _log.Event(LogEventLevel.Verbose, $"Request Method: {args.Context.Request.HttpMethod}");

                try
                {
                    // OPTIONS requests get an empty 204 before any routing, so they never reach
                    // the gate or a handler. No CORS headers are added here.
                    if (args.Context.Request.HttpMethod == "OPTIONS")
                    {
                        args.Context.Response.StatusCode = 204;
                        args.Context.Response.Write(string.Empty, true);
                        return;
                    }


                    // Removes every occurrence of the CWS path and trims slashes from both ends.
                    // If Path is "/api/rooms/3/" and _cwsPath is "api", the result is "rooms/3".
                    string requestPath =
                        args.Context.Request
                            .Path.Replace(_cwsPath, "")
                            .Trim(new char[] { '/' });
                    _log.Event(LogEventLevel.Verbose, $"RequestPath: {requestPath}");

                    // Auth routes take precedence over registered routes with the same text.
                    if (_authRoutes.TryGetValue(requestPath, out Action<HttpCwsContext> authHandler))
                    {
                        authHandler(args.Context);
                    }
                    else
                    {
                        // Look for a matching route
                        foreach (RouteHandler routeHandler in _routeHandlers)
                        {
                            // The first handler whose pattern matches answers. When no pattern
                            // matches, this handler writes nothing.
                            Match routeMatch = routeHandler.RoutePattern.Match(requestPath);
                            if (routeMatch.Success)
                            {
                                _log.Event(LogEventLevel.Verbose, $"Route Match Found: {routeHandler.Url} ({routeHandler.Access})");

                                // The handler only runs if the route's access check passes.
                                if (!PassesGate(args.Context, routeHandler))
                                {
                                    // The gate has already written the refusal.
                                    return;
                                }

                                IHttpCwsRequest request = new CwsRequest(args.Context);
                                IHttpCwsResponse response = new CwsResponse(args.Context);

                                // Gives the handler the regex match, so it can read the captured
                                // groups.
                                request.match = routeMatch;
                                routeHandler.Handler(request, response);

                                return;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from the gate, an auth route or a handler are logged with the
                    // full exception text and answered with a 500 HTML page.
                    _log.Event(LogEventLevel.Error,
                        $"Request {args.Context.Request.HttpMethod} {args.Context.Request.Path} failed: {ex}");

                    HandleError(args.Context, 500, "Server Error", "The driver could not handle this request.");
                }
            };

            // Ensure we close the server correctly when the program is terminated.
            CrestronEnvironment.ProgramStatusEventHandler += (type) =>
            {
                // Only the Stopping status disposes the server; other program status events are
                // ignored.
                if (type == eProgramStatusEventType.Stopping)
                {
                    cwsServer.Dispose();
                }
            };
        }


        /// <summary>
        /// Disposes the server directly, without waiting for the program to stop.
        /// </summary>
        public void Stop()
        {
            cwsServer.Dispose();
        }


        /// <summary>
        /// A route registered without an access level gets RouteAccess.Session.
        /// </summary>
        public void RegisterHandler(string url, Action<IHttpCwsRequest, IHttpCwsResponse> handler)
        {
            // A route registered without naming an access level requires a sign-in.
            RegisterHandler(url, handler, RouteAccess.Session);
        }


        /// <summary>
        /// Nothing stops duplicate URLs: each call appends, and the earlier registration matches
        /// first. Each URL is also added to the server.
        /// </summary>
        public void RegisterHandler(string url, Action<IHttpCwsRequest, IHttpCwsResponse> handler, RouteAccess access)
        {
            // Add the url to the list of registered routes

            RouteHandler convertedRoute = new RouteHandler(url, handler, access);
            _routeHandlers.Add(convertedRoute);

            HttpCwsRoute route = new HttpCwsRoute(url);
            cwsServer.AddRoute(route);
        }


        /// <summary>
        /// Clears the body and every header already set, Set-Cookie included, before writing an
        /// HTML error page and ending the response. It is virtual, so a subclass can change the
        /// page.
        /// </summary>
        protected virtual void HandleError(HttpCwsContext context, int statusCode, string status, string customMessage)
        {
            context.Response.Clear();
            context.Response.ClearHeaders();
            context.Response.StatusCode = statusCode;
            context.Response.StatusDescription = status;

            string body = $"<H1>Error {statusCode} <span>{status}</span></H1><P>{customMessage}</P>";

            context.Response.Write(body, true);
        }


        /// <summary>
        /// Decides whether a matched route handler is allowed to answer, and if not,
        /// answers for it. Returns false when the request has already been answered.
        /// </summary>
        private bool PassesGate(HttpCwsContext context, RouteHandler routeHandler)
        {
            HttpCwsRequest request = context.Request;

            SessionState session = null;
            // The session cookie is read only for Session routes. For other access levels,
            // RouteGate gets false for the session.
            if (routeHandler.Access == RouteAccess.Session)
            {
                session = ReadSession(context);
            }

            // The origin check runs only for Session routes; other routes are treated as
            // same-origin.
            bool sameOrigin = routeHandler.Access != RouteAccess.Session
                                 || SameOrigin(context);

            // RouteGate.Decide makes the choice from the access level, the session, the origin,
            // the client address and the current RequireSignIn value.
            var decision = RouteGate.Decide(
                routeHandler.Access,
                session != null,
                sameOrigin,
                request.UserHostAddress,
                RequireSignIn);

            switch (decision)
            {
                case GateDecision.SignInRequired:
                    WriteJson(context, 401, ApiStatus.fail, Reason("signin-required"));
                    return false;

                case GateDecision.CrossOrigin:
                    _log.Event(LogEventLevel.Information,
                        $"Refused {request.HttpMethod} {routeHandler.Url} from {request.UserHostAddress}: " +
                        "sent by another site");
                    WriteJson(context, 403, ApiStatus.fail, Reason("cross-origin"));
                    return false;

                case GateDecision.Forbidden:
                    _log.Event(LogEventLevel.Information,
                        $"Refused {request.HttpMethod} {routeHandler.Url} from {request.UserHostAddress}: " +
                        "only the processor may call it");
                    WriteJson(context, 403, ApiStatus.fail, Reason("forbidden"));
                    return false;

                default:
                    // Any decision not listed above lets the handler run. A refreshed token is set
                    // as a cookie first, so the header goes out with whatever the handler writes.
                    if (session != null && session.RefreshedToken != null)
                    {
                        SetSessionCookie(context, session.RefreshedToken, session.Claims);
                    }
                    return true;
            }
        }


        /// <summary>
        /// Answers a sign-in attempt with a session cookie and session data, or with a reason code
        /// plus attempts left and a retry delay where known.
        /// </summary>
        private void Login(HttpCwsContext context)
        {
            HttpCwsRequest request = context.Request;

            // Only POST can sign in; other methods get the HTML 405 page.
            if (request.HttpMethod != "POST")
            {
                HandleError(context, 405, "Method Not Allowed Error", "POST only");
                return;
            }

            // The origin is checked before the body is read or the credential check is reached.
            if (!SameOrigin(context))
            {
                _log.Event(LogEventLevel.Information,
                    $"Refused a sign-in from {request.UserHostAddress}: sent by another site");
                WriteJson(context, 403, ApiStatus.fail, Reason("cross-origin"));
                return;
            }

            AuthJson.ReadCredentials(new CwsRequest(context).GetContents(), out string user, out string password);

            SignInService signIn = SignIn();
            // The third argument is true when the connection is HTTPS or the settings allow HTTP.
            // If the service could not be built, an Unavailable result is used instead.
            SignInResult result = signIn != null
                ? signIn.SignIn(user, password, request.IsSecureConnection || AllowHttp)
                : new SignInResult(SignInOutcome.Unavailable, null, null, null, null);
            // A null username is shown as ''.
            string who = $"'{(user ?? string.Empty).Trim()}' from {request.UserHostAddress}";

            // The details go in the log; the response carries only the reason code.
            switch (result.Outcome)
            {
                // Sign-ins over HTTPS log at Debug and those over HTTP log at Information, so HTTP
                // sign-ins stand out in the log.
                case SignInOutcome.SignedIn:
                    _log.Event(request.IsSecureConnection ? LogEventLevel.Debug : LogEventLevel.Information,
                        $"Sign-in: {who} signed in ({result.Claims.Access})" +
                        $"{(request.IsSecureConnection ? "" : " over http, allowed by the driver's settings")}");
                    SetSessionCookie(context, result.Token, result.Claims);
                    // Only a successful sign-in returns here; every other outcome falls through to
                    // the shared reply below.
                    WriteJson(context, 200, ApiStatus.success, SessionData(result.Claims, signIn.Policy));
                    return;

                case SignInOutcome.Invalid:
                    _log.Event(LogEventLevel.Information,
                        $"Sign-in refused: {who}, wrong username or password " +
                        $"({result.AttemptsLeft} tries left before a pause)");
                    break;

                case SignInOutcome.NotAllowed:
                    _log.Event(LogEventLevel.Information,
                        $"Sign-in refused: {who}, not an administrator or in the processor's SELLEVAN group");
                    break;

                case SignInOutcome.Locked:
                    _log.Event(LogEventLevel.Information, $"Sign-in refused: {who}, paused after wrong passwords");
                    break;

                case SignInOutcome.Unavailable:
                    _log.Event(LogEventLevel.Error, $"Sign-in failed: {who}, the processor's account check is unavailable");
                    break;

                case SignInOutcome.HttpsRequired:
                    _log.Event(LogEventLevel.Information, $"Sign-in refused: {who}, sent over http");
                    break;
            }

            // Answer with the reason, and with how long to wait where that is known.
            Dictionary<string, object> data = Reason(result.Reason);
            if (result.AttemptsLeft != null)
            {
                data["attemptsLeft"] = result.AttemptsLeft.Value;
            }
            if (result.RetryAfter != null)
            {
                // Rounds up to whole seconds, with a minimum of 1. For example, 0.2 s gives 1,
                // 29.1 s gives 30, and zero or a negative delay gives 1.
                int seconds = Math.Max(1, (int)Math.Ceiling(result.RetryAfter.Value.TotalSeconds));
                data["retryAfterSeconds"] = seconds;
                context.Response.Headers.Add("Retry-After",
                    seconds.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }

            // The status code comes from the result. Unavailable is sent as a JSend "error" and
            // every other refusal as "fail".
            WriteJson(context, result.StatusCode,
                result.Outcome == SignInOutcome.Unavailable ? ApiStatus.error : ApiStatus.fail,
                data);
        }


        /// <summary>
        /// Requires POST and the same origin. The session is read only to log who signed out.
        /// </summary>
        private void Logout(HttpCwsContext context)
        {
            HttpCwsRequest request = context.Request;

            if (request.HttpMethod != "POST")
            {
                HandleError(context, 405, "Method Not Allowed Error", "POST only");
                return;
            }

            if (!SameOrigin(context))
            {
                WriteJson(context, 403, ApiStatus.fail, Reason("cross-origin"));
                return;
            }

            SessionState session = ReadSession(context);
            if (session != null)
            {
                _log.Event(LogEventLevel.Debug, $"Sign-out: '{session.Claims.User}' from {request.UserHostAddress}");
            }

            // Nothing is kept server-side, so signing out clears the session cookies.
            if (context.Request.IsSecureConnection)
            {
                // The HTTPS cookie is cleared only on a secure connection, because browsers do not
                // accept a Secure cookie sent over plain HTTP.
                context.Response.Headers.Add("Set-Cookie",
                    SessionPolicy.CookieName + "=; Path=/; HttpOnly; Secure; SameSite=Strict; Max-Age=0");
            }
            // The HTTP cookie is cleared on every sign-out. Both cookies use Max-Age=0, which
            // tells the browser to delete them.
            context.Response.Headers.Add("Set-Cookie",
                SessionPolicy.HttpCookieName + "=; Path=/; HttpOnly; SameSite=Strict; Max-Age=0");

            WriteJson(context, 200, ApiStatus.success, new Dictionary<string, object> { { "signedIn", false } });
        }


        /// <summary>
        /// Answers any method. The reply says whether there is a session, whether sign-in is
        /// required, and whether HTTP sign-in is allowed.
        /// </summary>
        private void Session(HttpCwsContext context)
        {
            SessionState session = ReadSession(context);

            // _signIn.Policy is only read when a session was found, and ReadSession finds one only
            // after the service has been built.
            Dictionary<string, object> data = session != null
                ? SessionData(session.Claims, _signIn.Policy)
                : new Dictionary<string, object> { { "signedIn", false } };

            // Whether a sign-in is needed, and whether it is allowed over plain HTTP.
            data["required"] = RequireSignIn;
            data["allowHttp"] = AllowHttp;

            // A refreshed token is sent back as a cookie, so checking the session also extends it.
            if (session != null && session.RefreshedToken != null)
            {
                SetSessionCookie(context, session.RefreshedToken, session.Claims);
            }

            WriteJson(context, 200, ApiStatus.success, data);
        }


        /// <summary>
        /// Reads (GET) or changes (POST) the security settings of this CWS path.
        /// </summary>
        private void Settings(HttpCwsContext context)
        {
            // GET answers with the settings and POST changes them; both go through the same gate
            // checks first.
            HttpCwsRequest request = context.Request;
            bool isChange = request.HttpMethod == "POST";

            if (!isChange && request.HttpMethod != "GET")
            {
                HandleError(context, 405, "Method Not Allowed Error", "GET or POST only");
                return;
            }

            SessionState session = ReadSession(context);

            var decision = RouteGate.Decide(
                RouteAccess.Session,
                session != null,
                SameOrigin(context),
                request.UserHostAddress,
                RequireSignIn);

            // Only these two decisions refuse the request; any other decision lets it go ahead.
            if (decision == GateDecision.SignInRequired)
            {
                WriteJson(context, 401, ApiStatus.fail, Reason("signin-required"));
                return;
            }
            if (decision == GateDecision.CrossOrigin)
            {
                _log.Event(LogEventLevel.Information,
                    $"Refused a security settings change from {request.UserHostAddress}: sent by another site");
                WriteJson(context, 403, ApiStatus.fail, Reason("cross-origin"));
                return;
            }

            if (session != null && session.RefreshedToken != null)
            {
                SetSessionCookie(context, session.RefreshedToken, session.Claims);
            }

            // A GET only reads the settings.
            if (!isChange)
            {
                WriteJson(context, 200, ApiStatus.success, SettingsData());
                return;
            }

            // The body is read before the settings lock is taken.
            string contents = new CwsRequest(context).GetContents();

            // Keep the previous settings, so the log can say what actually changed.
            SecuritySettings currentSettings;
            SecuritySettings updatedSettings;
            try
            {
                // The forced reload comes first, so Apply works on the latest file contents and
                // any file edit raises its own event before this change.
                CurrentSettings(now: true);

                lock (_settingsLock)
                {
                    currentSettings = _settings.Copy();
                    // Apply works on a copy; a null result means the body was rejected, which
                    // gives a 400 below.
                    updatedSettings = currentSettings.Apply(contents);
                    if (updatedSettings != null)
                    {
                        // _settings and the stamp are updated only after Save succeeds. Storing
                        // the new stamp stops the next check from treating this write as a file
                        // edit and raising a second event.
                        updatedSettings.Save(_settingsPath);

                        _settings = updatedSettings;
                        _settingsStamp = StampOf(_settingsPath);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed Apply or Save gives a 500 with "unavailable". If Save fails, the
                // in-memory settings keep their previous values.
                _log.Event(LogEventLevel.Error, $"Could not save the security settings: {ex.Message}");
                WriteJson(context, 500, ApiStatus.error, Reason("unavailable"));
                return;
            }

            if (updatedSettings == null)
            {
                WriteJson(context, 400, ApiStatus.fail, Reason("bad-request"));
                return;
            }

            string who = $"'{(session == null ? "(no sign-in)" : session.Claims.User)}' from {request.UserHostAddress}";
            // Each setting is logged only if it actually changed.
            if (currentSettings.RequireSignIn != updatedSettings.RequireSignIn)
            {
                _log.Event(LogEventLevel.Information,
                    $"Security: sign-in turned {(updatedSettings.RequireSignIn ? "ON" : "OFF")} for {_cwsPath} by {who}");
            }
            if (currentSettings.AllowHttp != updatedSettings.AllowHttp)
            {
                _log.Event(LogEventLevel.Information,
                    $"Security: http sign-in {(updatedSettings.AllowHttp ? "ALLOWED" : "refused")} for {_cwsPath} by {who}");
            }

            // The reply is written first. The event is then raised for every accepted POST, even
            // one that changed neither value.
            WriteJson(context, 200, ApiStatus.success, SettingsData());
            RaiseSettingsChanged(updatedSettings.Copy());
        }

        private Dictionary<string, object> SettingsData()
        {
            // Goes through CurrentSettings, so it can trigger the once-a-second file check.
            SecuritySettings settings = CurrentSettings();
            return new Dictionary<string, object>
            {
                { "requireSignIn", settings.RequireSignIn },
                { "allowHttp", settings.AllowHttp }
            };
        }

        /// <summary>The session the HTTPS cookie carries, or failing that, when sign-in
        /// over HTTP is allowed, the one the plain HTTP cookie carries.</summary>
        private SessionState ReadSession(HttpCwsContext context)
        {
            // Returns null when the sign-in service cannot be built, so every Session route is
            // then treated as having no session.
            SignInService signIn = SignIn();
            if (signIn == null)
            {
                return null;
            }

            SessionState session = signIn.ReadSession(CookieValue(context, SessionPolicy.CookieName));
            // The HTTP cookie is tried only while AllowHttp is on. Turning it off makes HTTP
            // sessions unreadable from the next request.
            if (session == null && AllowHttp)
            {
                session = signIn.ReadSession(CookieValue(context, SessionPolicy.HttpCookieName));
            }
            return session;
        }

        private static string SecureAttribute(HttpCwsContext context)
        {
            // Gives " Secure;" with a leading space, or an empty string, to fit the cookie format
            // in SetSessionCookie.
            return context.Request.IsSecureConnection ? " Secure;" : string.Empty;
        }

        /// <summary>
        /// Builds the service once, under _signInLock, and returns the same instance afterwards. A
        /// failed build is logged and returns null.
        /// </summary>
        private SignInService SignIn()
        {
            lock (_signInLock)
            {
                if (_signIn != null) return _signIn;

                try
                {
                    _signIn = _createSignIn();
                }
                catch (Exception ex)
                {
                    // Left null: the next call tries again.
                    _log.Event(LogEventLevel.Error, $"Sign-in is unavailable: {ex.Message}");
                }

                return _signIn;
            }
        }

        private bool SameOrigin(HttpCwsContext context)
        {
            HttpCwsRequest request = context.Request;

            string origin = Header(request, "Origin");
            string referer = Header(request, "Referer");
            string host = Header(request, "Host");
            // A request without a Url gives a null authority.
            string authority = request.Url == null ? null : request.Url.Authority;

            // RequestOrigin.IsAllowed decides. The host and authority list can contain nulls when
            // the Host header or the Url is missing.
            bool same = RequestOrigin.IsAllowed(request.HttpMethod, origin, referer, new[] { host, authority });

            if (!same)
            {
                _log.Event(LogEventLevel.Information,
                    $"Cross-site check failed: Origin '{origin}', Referer '{referer}', " +
                    $"Host '{host}', URL authority '{authority}'");
            }

            return same;
        }

        private static string Header(HttpCwsRequest request, string name)
        {
            // Gives null when the request has no header collection.
            return request.Headers != null ? request.Headers[name] : null;
        }

        private static string CookieValue(HttpCwsContext context, string name)
        {
            HttpCwsCookieCollection cookies = context.Request.Cookies;
            if (cookies == null) return null;

            HttpCwsCookie cookie = cookies[name];
            // An empty value counts as no cookie, so a cleared "name=" cookie gives null.
            return cookie != null && !string.IsNullOrEmpty(cookie.Value) ? cookie.Value : null;
        }


        /// <summary>
        /// Sets the session cookie for the kind of connection the request came in on.
        /// </summary>
        private void SetSessionCookie(HttpCwsContext context, string token, SessionClaims claims)
        {
            // Seconds until the claims expire, cut to a whole number and never below 0. For
            // example, 3599.7 s gives Max-Age=3599, and an expired session gives 0. _signIn is
            // built on every path that reaches here.
            int maxAge = Math.Max(0, (int)(claims.ExpiresAt(_signIn.Policy) - DateTime.UtcNow).TotalSeconds);

            // Two cookies on two names: an HTTPS connection and a plain HTTP one keep their
            // own session.
            string name = context.Request.IsSecureConnection
                ? SessionPolicy.CookieName
                : SessionPolicy.HttpCookieName;

            // For example, an HTTPS request gives "<CookieName>=<token>; Path=/; HttpOnly; Secure;
            // SameSite=Strict; Max-Age=3599".
            context.Response.Headers.Add("Set-Cookie",
                $"{name}={token}; Path=/; HttpOnly;{SecureAttribute(context)} SameSite=Strict; Max-Age={maxAge}");
        }

        /// <summary>
        /// The expiry is written to the second with a literal 'T' and 'Z'. It comes from the same
        /// ExpiresAt that SetSessionCookie compares with DateTime.UtcNow.
        /// </summary>
        private static Dictionary<string, object> SessionData(SessionClaims claims, SessionPolicy policy)
        {
            return new Dictionary<string, object>
            {
                { "signedIn", true },
                { "user", claims.User },
                { "access", claims.Access },
                { "expiresAt", claims.ExpiresAt(policy).ToString("yyyy-MM-ddTHH:mm:ssZ",
                    System.Globalization.CultureInfo.InvariantCulture) }
            };
        }


        /// <summary>
        /// The JSON body for refusals, for example {"reason":"cross-origin"}; Login adds more keys
        /// to it.
        /// </summary>
        private static Dictionary<string, object> Reason(string reason)
        {
            return new Dictionary<string, object> { { "reason", reason } };
        }


        /// <summary>
        /// Sets the code, the JSON content type and no-store on every JSON reply, refusals
        /// included. The data is wrapped by AuthJson.Jsend, and the true argument ends the
        /// response.
        /// </summary>
        private static void WriteJson(HttpCwsContext context, int statusCode, ApiStatus status, object data)
        {
            context.Response.StatusCode = statusCode;
            context.Response.ContentType = "application/json";

            // A session answer describes who is signed in now; it must not be cached.
            context.Response.Headers.Add("Cache-Control", "no-store");

            context.Response.Write(AuthJson.Jsend(status, data), true);
        }


    }


    /// <summary>Checks a username and password against the processor's user database.</summary>
    public class CrestronCredentialValidator : ICredentialValidator
    {
        /// <summary>
        /// Hands the check to Check; the attribute below keeps Check from being inlined into this
        /// method.
        /// </summary>
        public CredentialCheck Validate(string user, string password)
        {
            return Check(user, password);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static CredentialCheck Check(string user, string password)
        {
            // Checks the name and password against the processor's accounts.
            global::Crestron.SimplSharp.CrestronAuthentication.Authentication.UserInformation result =
                global::Crestron.SimplSharp.CrestronAuthentication.Authentication.ValidateUserInformation(user, password);

            // A null group list becomes empty. Null entries are dropped and the rest trimmed, so "
            // SELLEVAN " and "SELLEVAN" compare equal downstream.
            string[] groups = result.Groups == null
                ? new string[0]
                : result.Groups.Where(g => g != null).Select(g => g.Trim()).ToArray();

            // The authenticated flag and access level from the processor are passed through
            // unchanged, along with the cleaned group list.
            return new CredentialCheck(result.Authenticated, result.Access, groups);
        }
    }
}
