using System;
using System.Linq;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronIO;
using Sellevan.Core.Data;
using Sellevan.Core.Utils;
using Sellevan.Licencing.Common.Models;
using Sellevan.Licencing.Common.Models.Enums;
using Sellevan.Logging.Abstractions;
using Sellevan.LicencingServer.Client;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Sellevan.Chome.Notifications.Licensing
{
    /// <summary>
    /// Licence façade for the driver. It owns the licensing client, validates the licence key
    /// against the licence server, falls back to the licence cached on this processor when the
    /// server cannot be reached, and exposes the outcome as State.
    /// </summary>
    public class LicenceManager : IDisposable
    {
        // Base address of the licence server.
        private const string LicenceServerUrl = "https://licensing-server.example/licenceapi/";

        // File name of the licensing client's SQLite database inside the licence folder.
        private const string LicenceDbFileName = "SELLEVAN_db";

        // Bounds for the direct server check and for the client's own licence check.
        private const int LicenceCheckTimeoutMs = 10000;
        private const int ClientCheckTimeoutMs = 20000;

        /// <summary>
        /// How long to wait for the client's LicensingChanged event after its licence check
        /// has been started.
        /// </summary>
        private const int LicensingSettleMs = 2000;

        /// <summary>Product unique id registered in the licence server's product repository — validated by the direct licence check.</summary>
        private readonly string _productId;

        private readonly ILog _log;
        private DriverLicencingClient _client;
        private ManualResetEvent _licensingSettled;

        public LicenceManager(string productId, ILog log = null)
        {
            _productId = productId;
            _log = (log ?? new CrestronConsoleLog()).ForContext("Licence");
        }

        /// <summary>Writes an informational trace to the licence log.</summary>
        private void Log(string message)
        {
            _log.Event(LogEventLevel.Information, message);
        }

        /// <summary>Current licence state.</summary>
        public LicenceState State { get; private set; }

        /// <summary>Human-readable reason the driver is unlicensed, or null when licensed.</summary>
        public string FailureReason { get; private set; }

        /// <summary>True when the server verdict was fetched live (not served from cache).</summary>
        public bool VerifiedOnline { get; private set; }

        /// <summary>True only when the licence state is Licensed.</summary>
        public bool IsLicensed => State == LicenceState.Licensed;

        /// <summary>The underlying licensing client.</summary>
        public LicencingServerClient Client => _client;


        /// <summary>Licence key currently held by the client (mask it before any logging in the host).</summary>
        public string ActiveLicenceKey => _client?.ActiveLicenceKey;

        /// <summary>
        /// Fires when the licensing client reports a change of its licensing state.
        /// </summary>
        public event EventHandler LicensingChanged;

        /// <summary>The last key Initialize verified.</summary>
        public string LastCheckedKey { get; private set; }

        /// <summary>
        /// Validates the licence key: first directly against the licence server, and when the
        /// server cannot be reached, from the licence cached on this processor.
        /// </summary>
        /// <returns>true when the driver may run (Licensed), false otherwise.</returns>
        public bool Initialize(string licenceKey)
        {
            State    = LicenceState.Unverified;
            FailureReason = null;
            VerifiedOnline = false;
            LastCheckedKey = licenceKey ?? string.Empty;
            var licensingSettled = new ManualResetEvent(false);
            _licensingSettled = licensingSettled;

            EnsureClient(licenceKey ?? string.Empty);

            if (string.IsNullOrEmpty(licenceKey))
            {
                State         = LicenceState.Rejected;
                FailureReason = "No licence key was entered.";
                Log("Licence check: no key entered.");
                return false;
            }

            var hardwareId = GetHardwareId();
            Log("Licence check starting. product='" + _productId + "' hardwareId='" + hardwareId + "' keyLength=" + (licenceKey == null ? 0 : licenceKey.Length));

            // ---- 1) DIRECT runtime check ------------------------------------------------
            var direct = TryDirectLicenceCheck(licenceKey);

            if (direct.Reached)
            {
                // The server answered — its verdict is authoritative.
                ApplyServerVerdict(direct, licenceKey);
            }
            else
            {
                // Server unreachable (network down / timeout): allow operation from the cached licence.
                Log("Licence server unreachable (" + direct.Message + "). Falling back to cached licence.");

                var cacheExists = _client.HasCachedLicence(licenceKey);
                if (cacheExists)
                {
                    LoadCachedLicenceAsync();
                }
                else
                {
                    // No cached licence for this key: run the client's own check, bounded by a
                    // timeout, then wait briefly for its LicensingChanged event.
                    try
                    {
                        RunWithTimeout(() => _client.CheckLicence().GetAwaiter().GetResult(), ClientCheckTimeoutMs);
                    }
                    catch (Exception ex)
                    {
                        Log("Cached licence check failed: " + ex.GetBaseException().Message);
                    }

                    licensingSettled.WaitOne(LicensingSettleMs);
                }

                if (cacheExists || (_client.Iset && string.Equals(_client.ActiveLicenceKey, licenceKey, StringComparison.Ordinal)))
                {
                    State = LicenceState.Licensed;
                    Log("Using cached licence (server unreachable).");
                }
                else
                {
                    State         = LicenceState.Unverified;
                    FailureReason = "The licence server could not be reached (" + direct.Message + ") and no validated licence is cached on this processor.";
                }
            }

            Log("Licence resolved: State=" + State
                + (FailureReason == null ? "" : " reason='" + FailureReason + "'")
                + " activeKey='" + MaskKey(ActiveLicenceKey) + "'");

            return IsLicensed;
        }

        /// <summary>
        /// Re-verifies the last checked key against the licence server now — no process restart.
        /// </summary>
        /// <returns>false when the server could not be reached this pass (no change made).</returns>
        public bool Recheck()
        {
            var licenceKey = LastCheckedKey;
            if (_client == null || string.IsNullOrEmpty(licenceKey))
            {
                return false;
            }

            Log("Licence re-check starting (the last verdict came from the cached licence).");

            var direct = TryDirectLicenceCheck(licenceKey);
            if (!direct.Reached)
            {
                Log("Licence re-check could not reach the server (" + direct.Message + "). State stays " + State + ".");
                return false;
            }

            if (_client == null || !string.Equals(licenceKey, LastCheckedKey, StringComparison.Ordinal))
            {
                return true; // disposed, or superseded by a newly entered key
            }

            ApplyServerVerdict(direct, licenceKey);
            Log("Licence re-check resolved: State=" + State
                + (FailureReason == null ? "" : " reason='" + FailureReason + "'"));
            return true;
        }

        /// <summary>
        /// Applies the verdict of a direct check that reached the server, then brings the
        /// client's own state in line with it.
        /// </summary>
        /// <param name="direct">Result of the direct server check for licenceKey.</param>
        private void ApplyServerVerdict(DirectCheckResult direct, string licenceKey)
        {
            VerifiedOnline = true;

            if (direct.Licensed)
            {
                State         = LicenceState.Licensed;
                FailureReason = null;

                var settled = _licensingSettled;
                if (settled != null)
                {
                    settled.Reset();
                }

                // Reset the settle window first so the hydration waits for the client's next
                // LicensingChanged event.
                HydrateClientAsync(settled, licenceKey);
            }
            else
            {
                // A definitive rejection clears the licence state and the client's cached licence.
                State         = LicenceState.Rejected;
                FailureReason = string.IsNullOrEmpty(direct.Message)
                    ? "The licence server rejected this licence key."
                    : direct.Message;

                RevokeClientLicenceAsync(licenceKey);
            }
        }

        /// <summary>
        /// Clears the client's cached licence for a key the server refused — only when the client
        /// holds that key — then re-runs the client's check so it reports the revocation.
        /// </summary>
        /// <param name="licenceKey">The key the server just refused.</param>
        private void RevokeClientLicenceAsync(string licenceKey)
        {
            var client = _client;
            if (client == null)
            {
                return;
            }

            Task.Run(() =>
            {
                try
                {
                    if (!client.ForgetCachedLicence(licenceKey))
                    {
                        return;
                    }

                    client.CheckLicence().GetAwaiter().GetResult();
                    Log("Client licence state cleared after the server refused the licence. Iset=" + client.Iset);
                }
                catch (Exception ex)
                {
                    Log("Could not clear the client licence state after a refusal; the Product Wrapper may still show the driver as licensed: " + ex.GetBaseException().Message);
                }
            });
        }

        /// <summary>
        /// Brings the client in line with a key the server just validated: re-checks when the
        /// client already holds the key, otherwise switches it to the key with UpdateLicenceKey.
        /// </summary>
        /// <param name="licensingSettled">Window signalled by the client's LicensingChanged event.</param>
        /// <param name="licenceKey">Key the server just validated.</param>
        private void HydrateClientAsync(ManualResetEvent licensingSettled, string licenceKey)
        {
            var client = _client;
            if (client == null)
            {
                return;
            }

            Task.Run(() =>
            {
                try
                {
                    LicenceViewModel details = string.Equals(client.ActiveLicenceKey, licenceKey, StringComparison.Ordinal)
                        ? client.CheckLicence().GetAwaiter().GetResult()
                        : client.UpdateLicenceKey(licenceKey);

                    // Give the client's LicensingChanged event a chance to arrive.
                    if (licensingSettled != null)
                    {
                        licensingSettled.WaitOne(LicensingSettleMs);
                    }

                    Log("Client licence state hydrated. Iset=" + client.Iset
                        + " expires='" + (client.LicenceExpire ?? "(none)") + "'"
                        + (details == null ? "" : " status='" + details.Status + "'"));
                }
                catch (Exception ex)
                {
                    Log("Client licence hydration failed — the Product Wrapper will report the driver as unlicensed: " + ex.GetBaseException().Message);
                }
            });
        }

        /// <summary>
        /// A direct request to the licence server's activate endpoint. Reached means a parseable
        /// response came back; Licensed is derived from the response's status ("success"),
        /// status_code ("s100") or licence_status ("active") fields.
        /// </summary>
        /// <param name="licenceKey">Key to verify.</param>
        /// <returns>Reached + Licensed + server Message; Reached false with the failure reason when the server could not be contacted.</returns>
        private DirectCheckResult TryDirectLicenceCheck(string licenceKey)
        {
            try
            {
                // The domain is the hardware id with ':' removed, lower-cased.
                var domain   = GetLicenceDomain();
                var endpoint = LicenceServerUrl
                               + "?woo_sl_action=activate"
                               + "&product_unique_id=" + Uri.EscapeDataString(_productId)
                               + "&licence_key=" + Uri.EscapeDataString(licenceKey)
                               + "&domain=" + Uri.EscapeDataString(domain);

                Log($"Direct licence check. domain='{domain}'");

                var timer = Stopwatch.StartNew();
                var json  = RunWithTimeout(() => HttpGet(endpoint), LicenceCheckTimeoutMs);

                // Log the response body with the hash redacted.
                var safe = Regex.Replace(json, @"(""hash""\s*:\s*"")[^""]*""", "$1***\"");
                Log("Direct licence check responded in " + timer.ElapsedMilliseconds + "ms. Body: " + safe);

                var response = JArray.Parse(json);
                if (response.Count == 0)
                {
                    return new DirectCheckResult { Reached = false, Message = "the server returned an empty response" };
                }

                var row     = response[0];
                var status  = (string)row["status"];
                var code    = (string)row["status_code"];
                var verdict = (string)row["licence_status"];
                var message = (string)row["message"];

                // Any of the three fields may report success; recognise all of them.
                var licensed = string.Equals(status, "success", StringComparison.OrdinalIgnoreCase)
                               || string.Equals(code, "s100", StringComparison.OrdinalIgnoreCase)
                               || string.Equals(verdict, "active", StringComparison.OrdinalIgnoreCase);

                Log("Direct licence check parsed. status='" + status + "' status_code='" + code
                    + "' licence_status='" + verdict + "' => licensed=" + licensed);

                return new DirectCheckResult
                {
                    Reached  = true,
                    Licensed = licensed,
                    Message  = string.IsNullOrEmpty(message)
                                   ? "the licence server reported '" + (verdict ?? status) + "'"
                                   : message
                };
            }
            catch (Exception ex)
            {
                var reason = ex.GetBaseException().Message;
                Log("Direct licence check could not reach the server: " + reason);
                return new DirectCheckResult { Reached = false, Message = reason };
            }
        }

        private static string HttpGet(string url)
        {
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            using (var client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromMilliseconds(LicenceCheckTimeoutMs);
                return client.GetAsync(url).GetAwaiter().GetResult()
                             .Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// The domain sent to the licence server: the hardware id with ':' removed, lower-cased.
        /// </summary>
        private static string GetLicenceDomain()
        {
            return GetHardwareId().Replace(":", string.Empty).ToLower();
        }

        /// <summary>
        /// Loads the cached licence into the client in the background.
        /// </summary>
        private void LoadCachedLicenceAsync()
        {
            var client = _client;
            if (client == null)
            {
                return;
            }

            Task.Run(() =>
            {
                try
                {
                    client.CheckLicence().GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    Log("The licence client could not load the cached licence; the Product Wrapper may show the driver as unlicensed: " + ex.GetBaseException().Message);
                }
            });
        }

        private static T RunWithTimeout<T>(Func<T> func, int timeoutMs)
        {
            Task<T> task = Task.Run<T>(func);
            if (!task.Wait(timeoutMs))
            {
                throw new TimeoutException();
            }

            return task.Result;
        }

        private void RaiseLicensingChanged()
        {
            var handler = LicensingChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>Masks a licence key for logging, keeping only its last four characters.</summary>
        private static string MaskKey(string key)
        {
            if (key == null)
            {
                return "(null)";
            }

            return key.Length <= 4 ? "***" : "***" + key.Substring(key.Length - 4);
        }

        /// <summary>
        /// Hardware ID for the licensing client. The MAC comes from adapter 0.
        /// </summary>
        /// <returns>"{RoomId}-{ControllerPromptName}-{MAC}".</returns>
        private static string GetHardwareId()
        {
            var mac = CrestronEthernetHelper.GetEthernetParameter(
                CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0);

            return InitialParametersClass.RoomId + "-" + InitialParametersClass.ControllerPromptName + "-" + mac;
        }

        /// <summary>
        /// Lazily builds the client and its SQLite backing store. Idempotent.
        /// </summary>
        /// <param name="licenceKey">Licence key for the client (may be empty).</param>
        private void EnsureClient(string licenceKey)
        {
            if (_client != null)
            {
                return;
            }

            // Make sure the licence folder exists before SQLite opens its database there.
            Directory.CreateDirectory(CrestronFileHelperClass.LicenceFolder);

            var dbFile         = CrestronFileHelperClass.LicenceFolder + "/" + LicenceDbFileName;
            var instanceCreator = new Sellevan.Core.Data.Sqlite.Mono.SqliteInstanceCreator(dbFile);
            var dbFactory       = new SqliteLicenceClientDbFactory(instanceCreator);

            _client = new DriverLicencingClient(
                httpClient: new SellevanHttpClient(),
                baseUri: LicenceServerUrl,
                log: new BorrowedLog(_log).ForContext("SELLEVAN.Licencing"),
                clientDbFactory: dbFactory,
                domain: GetHardwareId(),
                sku: _productId,
                licenceKey: licenceKey);

            _client.LicensingChanged += (s, args) =>
            {
                var settled = _licensingSettled;
                if (settled != null)
                {
                    settled.Set();
                }

                RaiseLicensingChanged();
            };
        }

        /// <summary>Releases the client (flushes its SQLite connection). Idempotent.</summary>
        public void Dispose()
        {
            if (_client == null)
            {
                return;
            }

            _client.Dispose();
            _client = null;
            _licensingSettled = null;
        }

        /// <summary>Result of the direct server check.</summary>
        private class DirectCheckResult
        {
            /// <summary>True when the server returned a parseable response (i.e. it was reached).</summary>
            public bool Reached { get; set; }

            /// <summary>True when the response parsed as a positively active licence.</summary>
            public bool Licensed { get; set; }

            /// <summary>The server's message for this licence key, or the failure reason when unreachable.</summary>
            public string Message { get; set; }
        }

        /// <summary>
        /// Licensing client that can also forget a cached licence the server refused.
        /// </summary>
        private sealed class DriverLicencingClient : LicencingServerClient
        {
            public DriverLicencingClient(IHttpClient httpClient, string baseUri, ILog log,
                ILicenceClientDbFactory clientDbFactory, string domain, string sku, string licenceKey)
                : base(httpClient, baseUri, log, clientDbFactory, domain, sku, licenceKey)
            {
            }

            /// <summary>
            /// Clears the cached licence for refusedKey from THIS client's database, but only
            /// when that key is the one the client holds.
            /// </summary>
            /// <param name="refusedKey">Key the licence server just refused.</param>
            /// <returns>True when the client held the refused key; false when it held a different key and was left untouched.</returns>
            public bool ForgetCachedLicence(string refusedKey)
            {
                var db     = DbClient;
                var cached = db.Query(new QueryOptions
                {
                    CustomWhere = " Sku = '" + (Sku ?? string.Empty).Replace("'", "''")
                                  + "' and Domain = '" + (Domain ?? string.Empty).Replace("'", "''") + "' "
                }).FirstOrDefault();

                // ActiveLicenceKey first: the in-memory key may be updated before the DB write
                // completes. Either key matching the refused one counts as revocation.
                var cachedKey = cached?.LicenceKey;
                if (!string.Equals(ActiveLicenceKey, refusedKey, StringComparison.Ordinal)
                    && !string.Equals(cachedKey, refusedKey, StringComparison.Ordinal))
                {
                    return false;
                }

                if (cached != null && string.Equals(cachedKey, refusedKey, StringComparison.Ordinal)
                    && !string.IsNullOrEmpty(cached.Hash))
                {
                    cached.Hash      = string.Empty;
                    cached.UpdatedAt = DateTime.Now;
                    DbClient.UpdateAsync(cached).GetAwaiter().GetResult();
                }

                return true;
            }
        }
    }
}
