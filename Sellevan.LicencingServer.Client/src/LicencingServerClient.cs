/*
 * Activates a product licence against a remote licence server, keeps checking it, and caches the
 * outcome in a Licence row selected by Sku and Domain. The constructor loads or creates that row.
 * CheckLicence then either trusts a cached HMAC hash of the domain or asks the server to activate,
 * stores the returned hash and starts a LicenceDailyCheck. Each daily tick runs CheckNow, which
 * sends a status check and, on refusal or repeated failure, clears the key through DisableLicence.
 * UpdateLicenceKey deactivates the old key before storing and checking the new one. Iset,
 * FailedDays and ActiveLicenceKey are the state all these paths share.
 */
using Sellevan.Core.Data;
using Newtonsoft.Json;
using Sellevan.Core.Utils;
using Sellevan.Licencing.Common;
using Sellevan.Licencing.Common.Models;
using Sellevan.Logging.Abstractions;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;


namespace Sellevan.LicencingServer.Client
{
    public class LicencingServerClient : ILicencingServerClient
    {
        
        /// <summary>
        /// Serves both as the number of failed check-ins tolerated before a licence without PERP is
        /// disabled and as the fallback expiry offset in RemainingDays.
        /// </summary>
        private const int GRACE_PERIOD = 7;
        /// <summary>
        /// Request parameter names. LicenceRequestAsync sends all four, and GetVersionInfoAsync
        /// sends only the action and the product id.
        /// </summary>
        private const string WOO_SL_ACTION = "woo_sl_action";
        private const string PRODUCT_UNIQUE_ID = "product_unique_id";
        private const string DOMAIN = "domain";
        private const string KEY = "licence_key";
        /// <summary>
        /// Static, so the snake_case settings built by the first constructor are shared by every
        /// instance and reused for each deserialisation.
        /// </summary>
        private static JsonSerializerSettings _jsonSerializerSettings;
        private readonly string _baseUri;
        private readonly IHttpClient _httpClient;
        private readonly ILog _log;
        /// <summary>
        /// Maps a key number to the HMAC key used by Hash. Number 2 produces the domain hash cached
        /// in the Licence row. Number 3 produces the value that CheckInFull and CheckInAsync accept
        /// as a key needing no server call.
        /// </summary>
        private readonly Dictionary<int, string> _secretKeys = new Dictionary<int, string>
        {
            {1, Constants.SecretKey1}, {2, Constants.SecretKey2}, {3, Constants.SecretKey3}
        };
        /// <summary>
        /// Set by Dispose and read by CheckNow, so a daily tick that arrives after disposal does
        /// nothing.
        /// </summary>
        private bool _disposed;
        private bool _iSet;
        /// <summary>
        /// Created lazily on the first successful activation of a key without PERP. Its CheckNow
        /// event drives the daily check-in.
        /// </summary>
        private LicenceDailyCheck _licenceDailyCheck;
        
        /// <summary>
        /// Opened once in the constructor and disposed in Dispose. Every lookup on it filters by
        /// this instance's Sku and Domain.
        /// </summary>
        protected ILicenceClientDb DbClient;

        public EventHandler CheckInFailed;
        public EventHandler DemoExpired;
        public EventHandler LicensingChanged;


        /// <summary>
        /// Query and add failures are only logged and leave LicenceEntity null, so construction
        /// still succeeds. A newly added row holds the compile-time key and no hash, so the first
        /// CheckLicence has to reach the server.
        /// </summary>
        public LicencingServerClient(IHttpClient httpClient,
            string baseUri, ILog log,
            ILicenceClientDbFactory clientDbFactory,
            string domain, string sku, string compileTimeLicenceKey = "")
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            if (clientDbFactory == null) throw new ArgumentNullException(nameof(clientDbFactory));
            if (string.IsNullOrWhiteSpace(baseUri))
                throw new ArgumentException("baseUri cannot be null or whitespace.", nameof(baseUri));
            _baseUri = baseUri;
            _log = log.ForContext(nameof(LicencingServerClient)) ?? throw new ArgumentNullException(nameof(log));
            Sku = sku;
            Domain = domain;
            DbClient = clientDbFactory.Create();
            // Fills the static settings field that every deserialisation reads; the returned value
            // is not needed here.
            GetJsonSerializerSettings();
            ActiveLicenceKey = compileTimeLicenceKey;
            try
            {
                // FirstOrDefault takes the first row if several match the same Sku and Domain.
                LicenceEntity =
                    DbClient.Query(new QueryOptions
                        {CustomWhere = " Sku = '" + SqlEscape(Sku) + "' and Domain = '" + SqlEscape(Domain) + "' "}).FirstOrDefault();
                if (LicenceEntity == null)
                {
                    LicenceEntity = new Licence
                    {
                        Sku = Sku,
                        Domain = Domain,
                        LicenceKey = compileTimeLicenceKey,
                        CreatedAt = DateTime.Now
                    };
                    // Blocks until the row is added, so a CheckLicence called right after
                    // construction finds it.
                    AsyncHelper.RunSync(() => DbClient.AddAsync(LicenceEntity));
                }
            }
            catch (Exception e)
            {
                _log.Exception(e, "Exception occurred on getting licence entity within ctor.");
            }
        }


        public string Sku { get; }
        public string Domain { get; }
        public string ActiveLicenceKey { get; private set; }
        public Licence LicenceEntity { get; private set; }

        /// <summary>
        /// Counts consecutive failed daily check-ins. A successful server answer resets it to zero,
        /// and CheckNow compares it with GRACE_PERIOD.
        /// </summary>
        public int FailedDays { get; private set; }

        /// <summary>Whether the server refused to deactivate the old key in the last key change.</summary>
        public bool DeactivationRefused { get; private set; }
        public int RemainingDays
        {
            get
            {
                // Before any successful activation no days are reported, whatever LicenceExpire
                // holds.
                if (!Iset) return 0;
                if (LicenceExpire == null)
                {
                    // FailedDays 3 gives 4, while FailedDays 7 or more gives 0 rather than a
                    // negative count.
                    return 7 - FailedDays <= 0 ? 0 : 7 - FailedDays;
                }

                var date = DateTime.Now.AddDays(GRACE_PERIOD);
                try
                {
                    // DateTime.Parse uses the current culture. An unparseable string falls back to
                    // seven days from now. Any other exception is logged and keeps the same
                    // fallback set above.
                    date = DateTime.Parse(LicenceExpire);
                }
                catch (FormatException)
                {
                    date = DateTime.Now.AddDays(GRACE_PERIOD);
                }
                catch (Exception e)
                {
                    _log.Exception(e, "Error in Get Days");
                }

                var now = DateTime.Now;
                var remainingDays = date - now;
                // Days truncates toward zero. An expiry 30 hours away gives 1, one 20 hours away
                // gives 0, and a past date gives 0 or a negative number.
                return remainingDays.Days;
            }
        }


        /// <summary>
        /// The setter raises LicensingChanged on every assignment, even when the value is
        /// unchanged, so each CheckLicence run notifies subscribers.
        /// </summary>
        public bool Iset
        {
            get => _iSet;
            private set
            {
                _iSet = value;
                LicensingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Copied from the server's answer after a successful activation; the hash path in
        /// CheckLicence leaves them as they were.
        /// </summary>
        public string LicenceExpire { get; set; }
        public string LicenceStart { get; set; }
        

        /// <summary>
        /// Disposes the HTTP client passed in and the log context derived in the constructor, as
        /// well as the daily check and the database. None of them can be reused afterwards.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            _httpClient?.Dispose();
            _log?.Dispose();
            _licenceDailyCheck?.Dispose();
            DbClient?.Dispose();
        }


        /// <summary>
        /// A changed key is handled in order: deactivate the old key, switch ActiveLicenceKey,
        /// store the new key with an empty hash, then activate. Clearing the hash stops
        /// CheckLicence from returning the old cached hash for the new key. If no row exists, the
        /// new key lives only in memory, and CheckLicence activates it through its fallback path.
        /// </summary>
        public LicenceViewModel UpdateLicenceKey(string newKey)
        {
            DeactivationRefused = false;
            if (ActiveLicenceKey == newKey)
            {
                _log.Event(LogEventLevel.Information, "Licence Key Updated Key not Changed");

                // With an unchanged key there is no deactivation, just a fresh check, which may
                // return the cached hash without a server call.
                return AsyncHelper.RunSync(CheckLicence);
            }

            _log.Event(LogEventLevel.Information, "Licence Key Updated and changed Checking new key ");

            // Blocks on the server call. If deactivation fails, the exception stops the key change
            // before the new key is stored; a refusal or no model lets it go on.
            DeactivationRefused = !DeActivateLicence(ActiveLicenceKey, Sku, Domain).GetAwaiter().GetResult();
            _log.Event(LogEventLevel.Information, "Old Key " + LicenceKeyMask.Mask(ActiveLicenceKey) + " Deactivation Attempted ");
            ActiveLicenceKey = newKey;
            _log.Event(LogEventLevel.Information, "Set ActiveKey to " + LicenceKeyMask.Mask(ActiveLicenceKey) + " ");
            _log.Event(LogEventLevel.Information, "Saving key to file " + LicenceKeyMask.Mask(ActiveLicenceKey) + " ");
            var licenceModel = DbClient.Query(new QueryOptions
                { CustomWhere = " Sku = '" + SqlEscape(Sku) + "' and Domain = '" + SqlEscape(Domain) + "' " }).FirstOrDefault();
            if (licenceModel != null)
            {
                licenceModel.LicenceKey = newKey;
                licenceModel.Hash = string.Empty;
                AsyncHelper.RunSync(() => DbClient.UpdateAsync(licenceModel));
            }

            _log.Event(LogEventLevel.Information, "Checking Licence Key " + LicenceKeyMask.Mask(ActiveLicenceKey) + " ");
            return AsyncHelper.RunSync(CheckLicence);
        }
        
        /// <summary>
        /// Asks the server for version data with the code_version action. The answer must be a JSON
        /// array: its first element is returned, and an empty or null array gives null. Request and
        /// parse errors are rethrown as InvalidOperationException carrying only the original
        /// message.
        /// </summary>
        public async Task<VersionViewModel> GetVersionInfoAsync(string productSku)
        {
            VersionViewModel jsonResponse = null;
            var parameters = new Dictionary<string, string>
            {
                [WOO_SL_ACTION] = "code_version", [PRODUCT_UNIQUE_ID] = productSku
            };

            try
            {
                var responseString = await (await _httpClient.SendAsync(
                        HttpHelpers.BuildHttpRequestMessage(_baseUri, parameters)))
                    .Content.ReadAsStringAsync().ConfigureAwait(false);
                var versionInfos =
                    JsonConvert.DeserializeObject<IEnumerable<VersionViewModel>>(responseString,
                        _jsonSerializerSettings)?.ToArray();
                if (versionInfos?.FirstOrDefault() != null)
                    jsonResponse = versionInfos.FirstOrDefault();
                // A missing VersionInfo is only logged and the model is still returned, so callers
                // must check VersionInfo themselves.
                if (jsonResponse != null && jsonResponse.VersionInfo == null)
                    _log.Event(LogEventLevel.Warning,
                        $"GetVersionInfoAsync: response contained no update payload. Status: {jsonResponse.Status}, Message: {jsonResponse.ResponseMessage}");
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("Related Method : GetVersionInfoAsync \n Error : " + e.Message);
            }

            return jsonResponse;
        }

        /// <summary>
        /// Tries three sources in order. First, a cached hash valid for this domain and the active
        /// key, which returns at once without a server call. Second, the key stored in the row.
        /// Third, ActiveLicenceKey. Errors from LicenceRequestAsync propagate as
        /// InvalidOperationException, and only the last path sets Iset false on refusal.
        /// </summary>
        public async Task<LicenceViewModel> CheckLicence()
        {
            _log.Event(LogEventLevel.Debug, "CheckLicence()");
            // Re-read on each call so that changes written by UpdateLicenceKey, DisableLicence or
            // CheckNow are seen.
            LicenceEntity = DbClient.Query(new QueryOptions
                    { CustomWhere = " Sku = '" + SqlEscape(Sku) + "' and Domain = '" + SqlEscape(Domain) + "' " })
                .FirstOrDefault();
            var result = new LicenceViewModel();

            if (LicenceEntity != null)
            {
                
                // CheckHash recomputes the key-2 HMAC of the lower-cased Domain, so a hash stored
                // for another domain fails. A null or whitespace Domain makes Hash throw
                // ArgumentException here.
                if (!string.IsNullOrEmpty(LicenceEntity.Hash)
                    && CheckHash(Domain, LicenceEntity.Hash)
                    && CachedLicenceIsForActiveKey())
                {
                    result.Hash = LicenceEntity.Hash;
                    result.Message = "Hash Check Successful";
                    result.StatusCode = "s205";
                    result.LicenceExpire = "Never";
                    result.LicenceStatus = "Do Not Expire";
                    result.LicenceKey = LicenceEntity.LicenceKey;
                    // No daily check is started on this path, so a licence accepted by its hash
                    // alone gets no check-ins in this session.
                    Iset = true;
                    _log.Event(LogEventLevel.Debug, "Hash used.");
                    return result;
                }

                //Entity has the licence...
                if (!string.IsNullOrEmpty(LicenceEntity.LicenceKey) && (string.IsNullOrEmpty(ActiveLicenceKey)
                                                                        || string.Equals(LicenceEntity.LicenceKey,
                                                                            ActiveLicenceKey,
                                                                            StringComparison.Ordinal)))
                {
                    /*Entity has the licence load it back into the ActiveKey
                    */
                    _log.Event(LogEventLevel.Debug, "Using licence key from db persistent storage.");
                    result = await LicenceRequestAsync(LicensingActions.ACTIVATE, LicenceEntity.LicenceKey, Sku, Domain);
                    if (result.IsSuccess)
                    {
                        LicenceExpire = result.LicenceExpire;
                        LicenceStart = result.LicenceStart;
                        ActiveLicenceKey = LicenceEntity.LicenceKey;
                        result.LicenceKey = ActiveLicenceKey;
                        Iset = true;
                        // Stores the server's hash so the next CheckLicence can skip the server,
                        // but only if that hash equals the local key-2 HMAC of the domain.
                        LicenceEntity.Hash = result.Hash;
                        LicenceEntity.UpdatedAt = DateTime.Now;
                        await DbClient.UpdateAsync(LicenceEntity);
                        StartDailyCheck(ActiveLicenceKey);
                        _log.Event(LogEventLevel.Debug, "Activated via licence entity's licence key: " +
                                                          LicenceKeyMask.Mask(LicenceEntity.LicenceKey) + " ");
                        return result;
                    }
                }
            }

            _log.Event(LogEventLevel.Debug,
                "No entity found. Using ActiveLicenceKey field: " + LicenceKeyMask.Mask(ActiveLicenceKey) + ".");
            // Reached when there is no row, the row has no key, its key differs from the active
            // one, or activation with it was refused. With an empty ActiveLicenceKey the request
            // still goes out, carrying an empty key.
            result = await LicenceRequestAsync(LicensingActions.ACTIVATE, ActiveLicenceKey, Sku, Domain);
            if (result.IsSuccess)
            {
                LicenceExpire = result.LicenceExpire;
                LicenceStart = result.LicenceStart;
                result.LicenceKey = ActiveLicenceKey;
                Iset = true;
                // Writes the active key into the row, so a key held only in memory becomes the
                // stored key once the server accepts it.
                if (LicenceEntity != null)
                {
                    LicenceEntity.LicenceKey = ActiveLicenceKey;
                    LicenceEntity.Hash = result.Hash;
                    LicenceEntity.UpdatedAt = DateTime.Now;
                    await DbClient.UpdateAsync(LicenceEntity);
                }

                StartDailyCheck(ActiveLicenceKey);
            }
            else
            {
                Iset = false;
            }

            return result;
        }
        
        /// <summary>
        /// The result depends only on the lower-cased identifier and key number 2, not on any
        /// licence key, so "ABC" and "abc" give the same hash.
        /// </summary>
        public bool CheckHash(string hardwareId, string hash)
        {
               //Hardware ID/Domanin should be lowercase
            return hash  == Hash(hardwareId?.ToLowerInvariant(), 2);
        }

        /// <summary>
        /// Verifies that a hash was computed with the current client's hardware identity
        /// AND that it was validated against the exact same licence key.
        /// The hashed blob is identity-bound, so a cached hash from a prior/different key
        /// must not be reused to report a new key as valid.
        /// </summary>
        public bool HasCachedLicence(string licenceKey)
        {
            // An empty key never counts as cached, unlike CachedLicenceIsForActiveKey, which
            // accepts any valid hash when no key is active.
            if (string.IsNullOrEmpty(licenceKey))
            {
                return false;
            }

            try
            {
                // Reads the stored row rather than LicenceEntity, so the answer reflects the
                // database now. Any query or hash error, including a blank Domain, is logged and
                // yields false.
                Licence cached = DbClient.Query(new QueryOptions
                        { CustomWhere = " Sku = '" + SqlEscape(Sku) + "' and Domain = '" + SqlEscape(Domain) + "' " })
                    .FirstOrDefault();
                if (cached == null || string.IsNullOrEmpty(cached.Hash) || !CheckHash(Domain, cached.Hash))
                {
                    return false;
                }

                return string.Equals(cached.LicenceKey, licenceKey, StringComparison.Ordinal);
            }
            catch (Exception ex)
            {
                _log.Exception(ex, "Could not read the cached licence.");
                return false;
            }
        }

        /// <summary>
        /// True when the cached licence entity was validated with exactly the active key
        /// (or when there is no active key). Prevents
        /// short-circuiting to a hash cached from a different licence key.
        /// </summary>
        private bool CachedLicenceIsForActiveKey()
        {
            // With no active key there is nothing to compare against. This is the state after
            // construction without a compile-time key, or after a DEMO or disabled key was
            // cleared.
            if (string.IsNullOrEmpty(ActiveLicenceKey))
            {
                return true;
            }

            if (string.IsNullOrEmpty(LicenceEntity.LicenceKey))
            {
                // A hash exists but was never bound to a key - never gate on it alone.
                _log.Event(LogEventLevel.Information,
                    "Cached licence has no key; revalidating with the server.");
                return false;
            }

            if (string.Equals(LicenceEntity.LicenceKey, ActiveLicenceKey, StringComparison.Ordinal))
            {
                return true;
            }

            // A hash exists but the cached entity was validated with a different key:
            // do not grant this (possibly new) key the prior key's resources.
            _log.Event(LogEventLevel.Information,
                "Cached licence was validated with a different key; not using it.");
            return false;
        }

        /// <summary>
        /// Runs one check-in at once. CheckNow is async void, so the caller cannot await it or
        /// observe its exceptions.
        /// </summary>
        public void CheckNowTest()
        {
            CheckNow(this, EventArgs.Empty);
        }
        
        /// <summary>
        /// Builds the snake_case settings once and caches them in the static field; for example, a
        /// LicenceExpire property is read from a licence_expire JSON field. Because the constructor
        /// calls this virtual method, an override runs before the subclass constructor body.
        /// </summary>
        protected virtual JsonSerializerSettings GetJsonSerializerSettings()
        {
            var settings = _jsonSerializerSettings;
            if (settings == null)
            {
                settings = new JsonSerializerSettings
                {
                    ContractResolver = new DefaultContractResolver
                    {
                        NamingStrategy = new SnakeCaseNamingStrategy()
                    }
                };
            }

            _jsonSerializerSettings = settings;
            return settings;
        }

        /// <summary>
        /// Doubles single quotes for the CustomWhere literals, so O'Brien becomes O''Brien. Null
        /// becomes an empty string and so matches rows whose column is empty.
        /// </summary>
        private static string SqlEscape(string value)
        {
            return (value ?? string.Empty).Replace("'", "''");
        }

        /// <summary>
        /// Computes the HMAC-SHA256 of the UTF-8 identifier with the chosen key, writes it as 64
        /// lower-case hex characters, then Base64-encodes those ASCII bytes into an 88-character
        /// string ending in "==". Blank input throws ArgumentException before the try. An unknown
        /// key number surfaces as InvalidOperationException.
        /// </summary>
        private string Hash(string hardwareId, int secretKeyNumber)
        {
            if (string.IsNullOrWhiteSpace(hardwareId)) throw new ArgumentException("Value cannot be null or whitespace.", nameof(hardwareId));
            try
            {
                var secretKey = _secretKeys[secretKeyNumber];
                var keyByte = Encoding.ASCII.GetBytes(secretKey);
                var messageBytes = Encoding.UTF8.GetBytes(hardwareId);

                byte[] hashmessage;
                using (var hmac = new HMACSHA256(keyByte))
                {
                    hashmessage = hmac.ComputeHash(messageBytes);
                }


                var sb = new StringBuilder();
                foreach (var b in hashmessage) sb.Append(b.ToString("x2"));
                var str = sb.ToString();
                return Convert.ToBase64String(Encoding.ASCII.GetBytes(str));
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("Related Method : Hash \n Error : " + e.Message);
            }
        }

        
        /// <summary>
        /// Returns true without a server call when the key equals the key-3 hash of the identifier,
        /// or when nSet is false; only otherwise does it send a status check. An empty identifier
        /// gives false, and server errors propagate.
        /// </summary>
        private async Task<bool> CheckInAsync(bool nSet, string licenceKey, string hardwareId,
            string productId)
        {
            if (string.IsNullOrEmpty(hardwareId)) return false;
            var hash = Hash(hardwareId, 3);
            if (licenceKey == hash) return true;
            if (!nSet) return true;
            {
                var licenceModel = await LicenceRequestAsync(LicensingActions.STATUS_CHECK, licenceKey, productId, hardwareId);
                return licenceModel.IsSuccess;
            }
        }

        /// <summary>
        /// Sends one request with the action, product id, domain and key parameters, and reads the
        /// body as a JSON array of LicenceViewModel. It returns the first element, or null when the
        /// array is empty or absent. Any failure, whether from the HTTP call or the JSON parse, is
        /// rethrown as InvalidOperationException carrying only the original message.
        /// </summary>
        private async Task<LicenceViewModel> LicenceRequestAsync(string action, string licenceKey,
            string productId, string domainId)
        {
            LicenceViewModel model = null;
            try
            {
                var parameters = new Dictionary<string, string>
                {
                    [WOO_SL_ACTION] = action,
                    [PRODUCT_UNIQUE_ID] = productId,
                    [DOMAIN] = domainId,
                    [KEY] = licenceKey
                };
                var responseString = await (
                        await _httpClient.SendAsync(
                            HttpHelpers.BuildHttpRequestMessage(_baseUri, parameters)).ConfigureAwait(false))
                    .Content.ReadAsStringAsync().ConfigureAwait(false);

                var jsonResponse =
                    JsonConvert.DeserializeObject<List<LicenceViewModel>>(responseString, _jsonSerializerSettings);
                if (jsonResponse?.FirstOrDefault() != null)
                    model = jsonResponse.FirstOrDefault();
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("Related Method : LicenceRequestAsync \n Error : " + e.Message);
            }

            return model;
        }

        /// <summary>
        /// Creates the runner on first use and calls Start on every successful activation. The PERP
        /// test is case-sensitive, so a key containing "perp" is still checked daily.
        /// </summary>
        private void StartDailyCheck(string licenceKey)
        {
            if(licenceKey.Contains("PERP")) //Never Check in Perpetual Licence
                return;
            /*Let's create a daily checkin task runner*/
            if (_licenceDailyCheck == null)
            {
                CreateDailyCheck();
            }
            _licenceDailyCheck?.Start();
        }

        /// <summary>
        /// Only reached while the field is null, so the Dispose call has nothing to release. The
        /// CheckNow subscription is made once per runner.
        /// </summary>
        private void CreateDailyCheck()
        {
            _licenceDailyCheck?.Dispose();
            _licenceDailyCheck = new LicenceDailyCheck();
            _licenceDailyCheck.CheckNow += CheckNow;
        }
        
        /// <summary>
        /// Acts on one check-in outcome. A magic key does nothing, and a server acceptance resets
        /// FailedDays. A server refusal expires a DEMO key or disables any other key. An
        /// unreachable server counts one failed day.
        /// </summary>
        private async void CheckNow(object sender, EventArgs e)
        {
            _log.Event(LogEventLevel.Debug, "Daily Check in Start ");
            if (_disposed) return;

            
                // CheckInFull takes the key, then the identifier, then the product id, so Domain
                // is hashed and sent as the domain and Sku is sent as the product.
                var checkInResult = await CheckInFull(ActiveLicenceKey, Domain, Sku);
                switch (checkInResult.CheckType)
                {
                    
                    
                    case CheckInFullRequestType.MagicKey:
                        _log.Event(LogEventLevel.Debug, "Daily Check in Successful");
                        break;
                    case CheckInFullRequestType.ServerRequest:
                        if (checkInResult.IsSuccess)
                        {
                            _log.Event(LogEventLevel.Debug, "Daily Check in Successful - Server Checkin Successful");
                            if (FailedDays > 0)
                            {
                                FailedDays = 00; //Reset Grace period Start
                                _log.Event(LogEventLevel.Debug,
                                    "Daily Check in Successful - Reset Failed Checkin Counter");
                            }


                            break;
                        }
                        // A refused key containing DEMO keeps its stored key but loses its hash.
                        // The CheckLicence below therefore skips the hash path and, with
                        // ActiveLicenceKey empty, activates the stored key through the row branch.
                        // DemoExpired is raised only after that re-check returns.
                        if (ActiveLicenceKey.Contains("DEMO")) //Handle Expired Demo Here
                        {
                            _log.Event(LogEventLevel.Information,
                                "Demo Licence Expired for " + LicenceKeyMask.Mask(ActiveLicenceKey) );
                            
                            Console.WriteLine("Demo Licence Expired for " + LicenceKeyMask.Mask(ActiveLicenceKey) );
                            var licenceModel = DbClient.Query(new QueryOptions
                                    { CustomWhere = " Sku = '" + SqlEscape(Sku) + "' and Domain = '" + SqlEscape(Domain) + "' " })
                                .FirstOrDefault();
                            if (licenceModel != null)
                            {
                                licenceModel.Hash = string.Empty;

                                AsyncHelper.RunSync(() => DbClient.UpdateAsync(licenceModel));
                            }

                            ActiveLicenceKey = string.Empty;
                            StopDailyCheck();
                            await CheckLicence();
                            OnLicenceDemoExpired();

                            break;
                        }
                        _log.Event(LogEventLevel.Debug, "Licence Server Checkin Responded Licence Expired or Deactivated ");
                        DisableLicence();

                        break;
                    case CheckInFullRequestType.Failed:
                        // Keys containing PERP count failures and raise CheckInFailed, but they
                        // are never disabled however high FailedDays grows.
                        if (ActiveLicenceKey.Contains("PERP"))
                        {
                            _log.Event(LogEventLevel.Information,
                                $"PERP Licence Check In Failed for {FailedDays} ");
                            FailedDays++;
                            OnLicenceCheckInFailed();
                            break;
                        }
                        // The first seven failures in a row raise FailedDays from 0 to 7. The
                        // eighth sees 7 and disables the licence without raising CheckInFailed.
                        if (FailedDays >= GRACE_PERIOD) DisableLicence();
                        else
                        {
                            _log.Event(LogEventLevel.Information,
                                $"Licence Check In Failed for {FailedDays} ");
                            FailedDays++;
                            OnLicenceCheckInFailed();
                        }

                        break;
                    default:
                        // Any CheckType other than these three throws ArgumentOutOfRangeException
                        // from this async void handler.
                        throw new ArgumentOutOfRangeException();
                }
            
        }

        /// <summary>
        /// Clears the key and hash in both the database row and the in-memory entity, stops
        /// checking, and re-runs activation, which then fails with the empty key; while the
        /// server cannot be reached the re-run throws, and the licence is cleared all the same.
        /// </summary>
        private void DisableLicence()
        {
            _log.Event(LogEventLevel.Information,
                "Licence Expired " + LicenceKeyMask.Mask(ActiveLicenceKey) + " Clearing Key");
            var licenceModel = DbClient.Query(new QueryOptions
                    { CustomWhere = " Sku = '" + SqlEscape(Sku) + "' and Domain = '" + SqlEscape(Domain) + "' " })
                .FirstOrDefault();
            if (licenceModel != null)
            {
                licenceModel.Hash = string.Empty;
                licenceModel.LicenceKey = string.Empty;
                // Relies on LicenceEntity being non-null whenever the row exists, as the
                // constructor sets it by loading or adding that row.
                LicenceEntity.Hash = string.Empty;
                LicenceEntity.LicenceKey = string.Empty;
                AsyncHelper.RunSync(() => DbClient.UpdateAsync(licenceModel));
            }

            ActiveLicenceKey = string.Empty;
            StopDailyCheck();

            try
            {
                AsyncHelper.RunSync(CheckLicence);
            }
            catch (Exception e)
            {
                _log.Exception(e, "Licence cleared; the licence server could not be reached to check it again.");
                // Set here because CheckLicence threw before it reached its own Iset assignment.
                Iset = false;
            }
        }


        private void OnLicenceDemoExpired()
        {
            DemoExpired?.Invoke(this, EventArgs.Empty);
        }
        private void OnLicenceCheckInFailed()
        {
            CheckInFailed?.Invoke(this, EventArgs.Empty);
        }


        private void StopDailyCheck()
        {
            _licenceDailyCheck?.Stop();
        }


        /// <summary>
        /// A key containing PERP whose row hash is valid for the domain gets a local HASH result
        /// and adopts the row's key without a server call; every other key goes to the server. The
        /// row is looked up with this instance's Sku and Domain, not the sku and domain arguments.
        /// </summary>
        [Obsolete]
        private async Task<LicenceViewModel> ActivateLicence(string licenceKey, string sku, string domain)
        {
            var licenceModel = new LicenceViewModel();
            var model = DbClient.Query(new QueryOptions
                    { CustomWhere = " Sku = '" + SqlEscape(Sku) + "' and Domain = '" + SqlEscape(Domain) + "' " })
                .FirstOrDefault();
            if (licenceKey.Contains("PERP") && model?.Hash != null && CheckHash(domain, model.Hash))
            {
                ActiveLicenceKey = model.LicenceKey;
                licenceModel.Hash = model.Hash;
                licenceModel.Message = "Hash Check Successful";
                licenceModel.StatusCode = "HASH";
                licenceModel.LicenceExpire = "Never";
                return licenceModel;
            }

            return await LicenceRequestAsync(LicensingActions.ACTIVATE, licenceKey, sku, domain);
        }

        /// <summary>
        /// A null model counts the same as a refusal.
        /// </summary>
        private async Task<bool> DeActivateLicence(string licenceKey, string productId, string domainId)
        {
            var licenceModel = await LicenceRequestAsync(LicensingActions.DEACTIVATE, licenceKey, productId, domainId);
            return licenceModel != null && licenceModel.IsSuccess;
        }

        
        /// <summary>
        /// The outcome is MagicKey when the key is the key-3 hash, ServerRequest when the server answered,
        /// and Failed on an exception or a null response. A blank identifier returns
        /// IsSuccess false with the default CheckType.
        /// </summary>
        private async Task<CheckInFullResult> CheckInFull(string licenceKey, string hardwareId,
            string productId)
        {
            var checkInResult = new CheckInFullResult();
            if (string.IsNullOrEmpty(hardwareId))
            {
                checkInResult.IsSuccess = false;
                return checkInResult;
            }
            // A whitespace-only identifier passes the empty check and makes Hash throw
            // ArgumentException before the try, so that error leaves this method.
            var hash = Hash(hardwareId, 3);
            if (licenceKey == hash)
            {
                checkInResult.IsSuccess = true;
                checkInResult.CheckType = CheckInFullRequestType.MagicKey;
                return checkInResult;
            }

            try
            {
                // The product id goes as product_unique_id and the identifier as the domain
                // parameter.
                var licenceModel = await LicenceRequestAsync(LicensingActions.STATUS_CHECK, licenceKey, productId, hardwareId);
                checkInResult.LicenceViewModel = licenceModel;
                if (licenceModel != null)
                {
                    checkInResult.IsSuccess = licenceModel.IsSuccess;
                    checkInResult.CheckType = CheckInFullRequestType.ServerRequest;
                    return checkInResult;
                }

                checkInResult.CheckType = CheckInFullRequestType.Failed;
            }
            catch (Exception)
            {
                checkInResult.CheckType = CheckInFullRequestType.Failed;
            }

            return checkInResult;
        }

    }
}
