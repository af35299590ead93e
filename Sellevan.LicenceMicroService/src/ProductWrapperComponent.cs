/*
 * Serves the licence HTTP API, registered as component routes on a base API component. It reports
 * licence and version status, sets or clears the licence key, and turns verbose logging on, off,
 * or on for a set number of hours. The constructor primes a version-info cache, hooks the log
 * timer, registers the routes and installs the shared web component bundle. The logging routes
 * share one LogTimer, whose Elapsed event turns logging back down. VersionInfoCache keeps the
 * fetch, backoff and last-good value behind one lock, so a summary request waits at most its
 * bound.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using BaseComponent;
using Crestron.SimplSharp;
using Sellevan.Cws.Interfaces;
using Sellevan.Core.Utils;
using Sellevan.Licencing.Common.Models;
using Sellevan.Chome.Deploy;
using Sellevan.Cws;
using Sellevan.LicencingServer.Client;
using Sellevan.Logging.Abstractions;
using LCCommon;
using LCCommon.ViewModels;
using Newtonsoft.Json;

namespace Sellevan.LicenceMicroService
{
    /// <summary>
    /// Each instance owns its client, log, timer and cache, but the install flag and the target
    /// flag are static and so are shared by every instance.
    /// </summary>
    public class ProductWrapperComponent : SellevanApiComponent
    {
        private const string ProductWrapperComponentId = "SELLEVAN.ProductWrapper";
        private const string ProductWrapperZipResource = "Sellevan.LicenceMicroService.WebComponent.SELLEVAN.ProductWrapper.zip";
        /// <summary>
        /// Guards the static install flag, so two instances constructed at the same time do not
        /// both run the install.
        /// </summary>
        private static readonly object InstallLock = new object();
        private static bool _htmlComponentProductWrapperInstalled;
        /// <summary>
        /// Static, so each constructor call overwrites it. Every instance, and the static helpers
        /// below, read the value given to the most recently constructed one.
        /// </summary>
        private static bool _targetIsCrestron;
        private readonly ILog _log;
        private readonly LogTimer _logTimer;
        private readonly string _productInstanceId;
        private readonly ProductWebComponents _productWebComponents;
        private readonly string _version;
        private readonly VersionInfoCache _versionInfo;

        protected readonly LicencingServerClient Client;

        public ProductWrapperComponent(string instanceId,
                                       string componentInstanceId,
                                       LicencingServerClient client,
                                       ICwsController cwsController,
                                       IHttpClient httpClient,
                                       ILog log,
                                       ProductWebComponents productWebComponents,
                                       string componentLoadDir,
                                       string assetLoadDir,
                                       string version,
                                       bool targetIsCrestron = true)
            : base(componentInstanceId, ProductWrapperComponentId, cwsController)
        {
            _version = version;
            _targetIsCrestron = targetIsCrestron;
            _productWebComponents = productWebComponents;
            _productInstanceId = instanceId;
            _log = log.ForContext(nameof(ProductWrapperComponent));
            // Client must be set before the cache below is primed, because Prime starts the fetch
            // lambda on a pool thread at once and that lambda reads Client.
            Client = client;

            // Cache version info so the /licence/summary payload is a memory read,
            // never a server round trip on the request path. Prime at startup so the
            // first summary request already has data; VersionInfoCache re-fetches in
            // the background thereafter and never lets a failed fetch erase the last
            // good value.
            _versionInfo = new VersionInfoCache(
                fetch: () => Client.GetVersionInfoAsync(Client.Sku),
                onError: e => _log?.Exception(e, "Version info refresh failed"),
                freshFor: TimeSpan.FromHours(6),
                retryAfter: TimeSpan.FromMinutes(1),
                waitBound: TimeSpan.FromSeconds(5));
            _versionInfo.Prime();


            _logTimer = new LogTimer();
            // LogTimer raises Elapsed on a thread-pool thread, so LogTimerOnElapsed runs outside
            // any request.
            _logTimer.Elapsed += LogTimerOnElapsed;

            AddComponentRoute("licence/summary", SummaryHandler);
            AddComponentRoute("licence/key", KeyHandler);
            AddComponentRoute("licence/deactivate", DeactivateHandler);
            AddComponentRoute("lcdlog", LogHandler);
            AddComponentRoute("lcdlog/start", StartLoggingHandler);
            AddComponentRoute("lcdlog/stop", StopLoggingHandler);
            AddComponentRoute("lcdlog/period/cancel", LogPeriodCancel);
            // {Hours} is a named placeholder that LogPeriod reads back through
            // request.match.Groups["Hours"].
            AddComponentRoute("lcdlog/period/{Hours}", LogPeriod);


            // The flag is checked and set under the lock, so only one thread at a time can run an
            // install.
            lock (InstallLock)
            {
                if (!_htmlComponentProductWrapperInstalled)
                {
                    var success = false;
                    try
                    {
                        success = SharedComponentInstaller.Install(typeof(ProductWrapperComponent).Assembly,
                                                                   ProductWrapperZipResource,
                                                                   ProductWrapperComponentId,
                                                                   Path.Combine(componentLoadDir, "Components"),
                                                                   Path.Combine(assetLoadDir, "assets"),
                                                                   componentLoadDir,
                                                                   instanceId,
                                                                   message => { _log.Event(LogEventLevel.Information, message); });
                    }
                    catch (Exception e)
                    {
                        // ErrorLog is a Crestron API, so it is only called on a Crestron target;
                        // the ILog entry below is written either way.
                        if (_targetIsCrestron)
                        {
                            ErrorLog.Error("Error installing the Product Wrapper " + e.Message);
                        }

                        _log.Exception(e, "Error installing the Product Wrapper");
                    }

                    // A failed or throwing install leaves the flag false. For example, if the
                    // first instance's install throws, the next instance constructed runs the
                    // install again.
                    _htmlComponentProductWrapperInstalled = success;
                }
            }
        }



        /// <summary>
        /// Runs when a period started through LogPeriod ends, and turns logging down the same way
        /// the stop route does.
        /// </summary>
        private void LogTimerOnElapsed(object sender, EventArgs e)
        {
            _log.Event(LogEventLevel.Verbose, "Log Timer Expired stopping log now.");

            StopLogging();
        }

        private void StopLogging()
        {
            _log.Event(LogEventLevel.Verbose, "Log Disabled From Product Wrapper");

            // The Verbose event above is written before the level drops to Fatal. After this, only
            // Fatal events pass: the console and memory sinks are switched off and the file sink
            // is kept on.
            _log.LogLevel = LogEventLevel.Fatal;
            _log.SetCondition(SinkConditionType.CrestronConsole, false);
            _log.SetCondition(SinkConditionType.MemoryLog, false);
            _log.SetCondition(SinkConditionType.FileLog, true);
        }

        /// <summary>
        /// Only POST changes anything. It turns logging down and disposes any pending period timer,
        /// so an earlier period cannot fire later.
        /// </summary>
        private void StopLoggingHandler(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            if (request.HttpMethod == "POST")
            {
                StopLogging();
                _logTimer.StopTimer();

                response.SetStatusCode(200);
                response.SetContentType("application/json");
                response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                                                                {
                                                                    Status = ApiStatus.success,
                                                                    Data = "Sellevan Log Stopped"
                                                                }, Formatting.Indented)
                                   );
            }
            else
            {
                response.UnsupportedMethodError(request.HttpMethod);
            }
        }


        private void StartLoggingHandler(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            if (request.HttpMethod == "POST")
            {
                // Starts no timer, so logging stays on until a stop or cancel request arrives or
                // until an already running period ends.
                StartLogging();

                response.SetStatusCode(200);
                response.SetContentType("application/json");
                response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                                                                {
                                                                    Status = ApiStatus.success,
                                                                    Data = "Sellevan Log Started"
                                                                }, Formatting.Indented)
                                   );
            }
            else
            {
                response.UnsupportedMethodError(request.HttpMethod);
            }
        }

        private void StartLogging()
        {
            // The level is raised before the event on the next line is written, so that Verbose
            // message is emitted under the new level.
            _log.LogLevel = LogEventLevel.Verbose;
            _log.Event(LogEventLevel.Verbose, "Log Enabled From Product Wrapper");
            // On a Crestron target the console sink is left as it was; on any other target it is
            // switched on.
            if (!_targetIsCrestron)
            {
                _log.SetCondition(SinkConditionType.CrestronConsole, true);
            }

            _log.SetCondition(SinkConditionType.MemoryLog, true);
            _log.SetCondition(SinkConditionType.FileLog, true);
        }


        /// <summary>
        /// Same effect as the stop route, and it first logs the cancellation while the level is
        /// still high.
        /// </summary>
        private void LogPeriodCancel(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            if (request.HttpMethod == "POST")
            {
                _log.Event(LogEventLevel.Verbose, "Log Timer Cancelled stopping log now.");

                StopLogging();
                _logTimer.StopTimer();

                response.SetStatusCode(200);
                response.SetContentType("application/json");
                response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                                                                {
                                                                    Status = ApiStatus.success,
                                                                    Data = "Log Timer Cancelled stopping log now."
                                                                }, Formatting.Indented)
                                   );
            }
            else
            {
                response.UnsupportedMethodError(request.HttpMethod);
            }
        }

        private void LogPeriod(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            // Taken from the URL for every method, but only the POST branch uses it.
            var hours = request.match.Groups["Hours"].Value;

            if (request.HttpMethod == "POST")
            {
                // Read before logging is switched on, so a period that is not a number changes
                // nothing.
                var period = Convert.ToDouble(hours);
                StartLogging();

                // The message repeats the raw URL text, not the parsed number.
                var message = "Started Log Timer will Stop logging in " + hours + " hours";

                _log.Event(LogEventLevel.Verbose, message);
                // StartTimer discards any earlier timer. For example, a 2-hour request followed by
                // a 1-hour request stops logging one hour after the second request.
                _logTimer.StartTimer(period);

                response.SetStatusCode(200);
                response.SetContentType("application/json");
                response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                                                                {
                                                                    Status = ApiStatus.success,
                                                                    Data = message
                                                                }, Formatting.Indented)
                                   );
            }
            else
            {
                response.UnsupportedMethodError(request.HttpMethod);
            }
        }

        private void LogHandler(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            switch (request.HttpMethod)
            {
                case "GET":
                {
                    var logViewModel = new SellevanLogViewModel();
                    // GET reports the current log level as Enabled, together with the LogTimer's
                    // IsRunning flag.
                    logViewModel.Enabled = _log.LogLevel;
                    logViewModel.LogTimerRunning = _logTimer.IsRunning;
                    response.SetStatusCode(200);
                    response.SetContentType("application/json");
                    response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                                                                    {
                                                                        Status = ApiStatus.success,
                                                                        Data = logViewModel
                                                                    }, Formatting.Indented)
                                       );
                    break;
                }
                case "POST":
                   
                    break;
                default:
                    response.UnsupportedMethodError(request.HttpMethod);
                    break;
            }
        }

        /// <summary>
        /// Off-Crestron it returns the fixed room "1" and never reads InitialParametersClass.
        /// </summary>
        private static string RoomId()
        {
            if (_targetIsCrestron)
            {
                return InitialParametersClass.RoomId;
            }

            return "1";
        }


        private bool DeviceIsServer()
        {
            // && short-circuits, so CrestronEnvironment is read only when the target is Crestron.
            return _targetIsCrestron && CrestronEnvironment.DevicePlatform == eDevicePlatform.Server;
        }

        private static string GetApplicationRootDirectory()
        {
            // Uses the Crestron directory API on a Crestron target and the process's current
            // directory anywhere else.
            if (_targetIsCrestron)
            {
                return Crestron.SimplSharp.CrestronIO.Directory.GetApplicationRootDirectory();
            }

            return Directory.GetCurrentDirectory();
        }


        private static void CreateDirectoryIfDoesntExist(string directoryPath)
        {
            if (!Directory.Exists(directoryPath))
            {
                // Directory.CreateDirectory also creates any missing parent directories.
                Directory.CreateDirectory(directoryPath);
            }
        }


        private void DeactivateHandler(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            if (request.HttpMethod == "POST")
            {
                try
                {
                    // Deactivation sends an empty key through the same UpdateLicenceKey call that
                    // KeyHandler uses to set one.
                    var responseItems = Client.UpdateLicenceKey(string.Empty);

                    // ConvertResponse dereferences the reply, so a null reply lands in the 500
                    // branch below, as does the server refusing the deactivation.
                    ConvertResponse(responseItems);
                    // Throwing here sends a refusal through the catch below, so the caller gets a
                    // 500 response with this message as Data.
                    if (Client.DeactivationRefused)
                    {
                        throw new InvalidOperationException("The licence server refused the deactivation. The licence key was cleared here.");
                    }

                    response.SetStatusCode(200);
                    response.SetContentType("application/json");
                    response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                                                                    {
                                                                        Status = ApiStatus.success,
                                                                        Data = "Deactivation Successful Licence key Cleared"
                                                                    }, Formatting.Indented)
                                       );
                }
                catch (Exception e)
                {
                    // Every failure in this branch, whether a thrown call, a null reply or a
                    // refusal, returns 500 with status fail and the exception message.
                    response.SetStatusCode(500);
                    response.SetContentType("application/json");
                    response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                                                                    {
                                                                        Status = ApiStatus.fail,
                                                                        Data = e.Message
                                                                    }, Formatting.Indented)
                                       );
                }
            }
            else
            {
                response.UnsupportedMethodError(request.HttpMethod);
            }
        }

        private void KeyHandler(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            try
            {
                // If the body deserializes to null, for example the JSON literal null, then
                // licenceKeyJson is null and ?. passes a null key on.
                var licenceKeyJson = JsonConvert.DeserializeObject<LicenceKeyJson>(request.GetContents());

                var result = Client.UpdateLicenceKey(licenceKeyJson?.LicenceKey);

                // ConvertResponse runs while the argument to SetContent is built, so a null result
                // throws before any content is set and ends in a catch below.
                response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                                                                {
                                                                    Status = ApiStatus.success, Data = ConvertResponse(result)
                                                                }, Formatting.Indented)
                                   );
            }

            catch (JsonSerializationException jse)
            {
                response.Error(jse);
            }
            catch (Exception e)
            {
                response.Error(e);
            }
        }

        /// <summary>
        /// Copies seven fields one to one. There is no null check, so a null result throws and is
        /// handled by the caller's catch.
        /// </summary>
        private LicenceResponseViewModel ConvertResponse(LicenceViewModel result)
        {
            return new LicenceResponseViewModel
            {
                Message = result.Message,
                Status = result.Status,
                StatusCode = result.StatusCode,
                LicenceExpire = result.LicenceExpire,
                LicenceStart = result.LicenceStart,
                LicenceKey = result.LicenceKey,
                LicenceStatus = result.LicenceStatus
            };
        }

        private void SummaryHandler(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            // Memory read only — see VersionInfoCache for the timeout/retry/cache policy.
            var result = _versionInfo.Get();

            var summary = new Data
            {
                Magic = false,
                Pset = Client.ActiveLicenceKey?.Contains("PERP") == true && Client.Iset,
                DaysSinceLastCheckIn = 0,
                LicenceWarning = 0,
                DaysUntilLicenceExpire = Client?.RemainingDays ?? 0,
                DemoActive = Client?.ActiveLicenceKey?.Contains("DEMO") == true,
                LicenceType = 0,
                InstanceId = _productInstanceId,
                ProductId = Client?.Sku,
                Iset = Client?.Iset == true,
                LicenceKey = Client?.ActiveLicenceKey,
                ProductData = result?.VersionInfo,
                LoadedVersion = _version,
                ProductWebComponents = _productWebComponents,
                LicenceExpire = Client?.LicenceExpire,
                LicenceStart = Client?.LicenceStart
            };

            // Status 200 is set before serialization; if serialization throws, response.Error
            // below handles the failure instead.
            response.SetStatusCode(200);

            response.SetContentType("application/json");

            try
            {
                response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                                                                {
                                                                    Status = ApiStatus.success,
                                                                    Data = summary
                                                                }, Formatting.Indented));
            }
            catch (Exception e)
            {
                response.Error(e);
            }
        }
    }

    // Last-good/TTL/backoff cache around an async version-info fetch, for a handler
    // whose caller can only block synchronously. A failed or timed-out fetch never
    // erases the last good value. The caller still blocks for a result, but waits at
    // most waitBound, then gets whatever is cached.
    internal sealed class VersionInfoCache
    {
        private readonly Func<Task<VersionViewModel>> _fetch;
        private readonly Func<DateTime> _utcNow;
        private readonly Action<Exception> _onError;
        private readonly TimeSpan _freshFor;
        private readonly TimeSpan _retryAfter;
        private readonly TimeSpan _waitBound;
        private readonly object _gate = new object();

        /// <summary>
        /// _cached only ever holds a result with non-null VersionInfo. _cachedAt is when that
        /// result arrived, _lastAttempt is when the latest fetch started, and _refresh is the fetch
        /// in flight or null. All four are read and written under _gate.
        /// </summary>
        private VersionViewModel _cached;
        private DateTime _cachedAt;
        private DateTime? _lastAttempt;
        private Task _refresh;

        /// <param name="fetch">Supplies the (possibly hanging) version fetch.</param>
        /// <param name="onError">Called for a fetch that faulted; the cache keeps its
        /// existing last-good value. May be null.</param>
        /// <param name="freshFor">How long a cached value is served without a new fetch.</param>
        /// <param name="retryAfter">Backoff between fetch attempts.</param>
        /// <param name="waitBound">Longest a caller waits for an in-flight fetch before
        /// serving the cached value.</param>
        /// <param name="utcNow">Clock; defaults to DateTime.UtcNow.</param>
        public VersionInfoCache(Func<Task<VersionViewModel>> fetch,
                                Action<Exception> onError,
                                TimeSpan freshFor,
                                TimeSpan retryAfter,
                                TimeSpan waitBound,
                                Func<DateTime> utcNow = null)
        {
            // fetch is required; onError may be null and is then skipped.
            _fetch = fetch ?? throw new ArgumentNullException(nameof(fetch));
            _onError = onError;
            _freshFor = freshFor;
            _retryAfter = retryAfter;
            _waitBound = waitBound;
            // An injectable clock, so the freshness and backoff windows can be driven without real
            // time passing.
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
        }

        /// <summary>Kick off the first fetch at startup so the first request is already
        /// warm; never blocks the caller.</summary>
        public void Prime()
        {
            // StartRefreshIfDue needs _gate held. Prime does not wait for the fetch it may start.
            lock (_gate)
            {
                StartRefreshIfDue(_utcNow());
            }
        }

        /// <summary>Fresh value if one arrives within waitBound, otherwise the last good
        /// cached value (null only if nothing has ever succeeded). Never unbounded.</summary>
        public VersionViewModel Get()
        {
            Task toWait;
            var remaining = TimeSpan.Zero;

            lock (_gate)
            {
                var now = _utcNow();
                // Fresh hit: with freshFor at six hours, a value cached at 00:00 is returned
                // without any fetch until just before 06:00.
                if (_cached != null && now - _cachedAt < _freshFor)
                {
                    return _cached;
                }

                // Starts at most one fetch, and only if none is in flight and the backoff has
                // passed.
                StartRefreshIfDue(now);

                if (_cached != null)
                {
                    return _cached; // stale-while-refresh: an old value now beats a wait
                }

                toWait = _refresh;
                // The bound is counted from when the in-flight fetch started, not from this call.
                // With waitBound at 5 s, a fetch started 2 s ago leaves 3 s; one started 7 s ago
                // gives a negative value and no wait.
                if (toWait != null && _lastAttempt.HasValue)
                {
                    remaining = _waitBound - (now - _lastAttempt.Value);
                }
            }

            // Once, outside the lock: give an in-flight fetch the remaining bound.
            if (toWait != null && remaining > TimeSpan.Zero)
            {
                // Wait returns false on timeout without stopping the fetch, which can still fill
                // the cache for a later call.
                toWait.Wait(remaining);
            }

            lock (_gate)
            {
                return _cached; // whatever we have now; the old value if the wait lost
            }
        }

        // Caller holds _gate.
        private void StartRefreshIfDue(DateTime now)
        {
            if (_refresh != null)
            {
                return; // a fetch is already in flight
            }

            // Backoff is counted from the start of the last attempt. With retryAfter at one
            // minute, a fetch started at t=0 that fails at t=20 s is not retried by a call at t=30
            // s, but a call at t=61 s starts a new one.
            if (_lastAttempt.HasValue && now - _lastAttempt.Value < _retryAfter)
            {
                return; // backoff: don't hammer the upstream
            }

            // Set before the task starts, so Get can work out the remaining wait from it.
            _lastAttempt = now;
            // Task.Run moves the fetch to a pool thread, so the caller, which holds _gate, is not
            // held up by the fetch. Refresh's final lock cannot run until the caller releases
            // _gate, so _refresh is always assigned before it is cleared.
            _refresh = Task.Run(Refresh);
        }

        private async Task Refresh()
        {
            try
            {
                // The continuation may run on any pool thread; the locks, not the thread, order it
                // against Get.
                var result = await _fetch().ConfigureAwait(false);
                if (result?.VersionInfo != null)
                {
                    // Only a usable value replaces the cache; a fault or an empty result
                    // leaves the last good value standing rather than blanking it.
                    lock (_gate)
                    {
                        _cached = result;
                        // Records the completion time, so a slow fetch still gets the full
                        // freshFor window from when it finished.
                        _cachedAt = _utcNow();
                    }
                }
            }
            catch (Exception e)
            {
                // Fetch exceptions are reported through onError and not rethrown; the cached value
                // stays as it was.
                _onError?.Invoke(e);
            }
            finally
            {
                lock (_gate)
                {
                    // Cleared whatever the outcome, so the next call that is due can start a new
                    // fetch.
                    _refresh = null;
                }
            }
        }
    }
}
