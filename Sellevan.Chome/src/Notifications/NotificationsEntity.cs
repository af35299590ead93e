/*
 * Core of the notifications driver. The constructor loads settings, inbox and tile settings from a
 * per-instance folder. The first ApplyConfiguration checks the licence, starts the CWS routes,
 * product wrapper and app deployment, a licence recheck timer and a background delivery thread.
 * Accept stores allowed plans in the inbox and outbox and wakes the delivery loop, which sends due
 * jobs, expires inbox messages and then sleeps until the next due time or expiry. _inboxGate
 * guards the inbox and panel state and _startGate guards start-up and licence checks. Settings and
 * tile settings are replaced as whole objects, and readers copy the reference once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.SimplSharp;
using Sellevan.Chome.Health;
using Sellevan.Chome.Notifications.Commissioning;
using Sellevan.Chome.Notifications.Cws;
using Sellevan.Chome.Notifications.Licensing;
using Sellevan.Chome.Notifications.Settings;
using Sellevan.Crestron.Cws;
using Sellevan.Licencing.Common.Models.Enums;
using Sellevan.Notifications.Engine.Api;
using Sellevan.Notifications.Engine.Delivery;
using Sellevan.Notifications.Engine.Inbox;
using Sellevan.Notifications.Engine.Messages;
using Sellevan.Notifications.Engine.Settings;

namespace Sellevan.Chome.Notifications
{
    /// <summary>
    /// The notifications driver: its settings, inbox and tile settings in its own folder, the
    /// licence, the CWS routes, and the delivery of what is sent.
    /// </summary>
    public sealed partial class NotificationsEntity : IApiHost, IHealthSource, IConfigurationController, IDriverEntity, IDisposable
    {
        /// <summary>The product id the licence is checked for.</summary>
        public const string ProductId = "SELLEVAN-NOTIFICATIONS";

        /// <summary>The configuration value that holds the licence key.</summary>
        public const string LicenceKeySetting = "licenceKey";

        // How often an unverified licence is checked again.
        private static readonly TimeSpan RecheckEvery = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Upper bound on one sleep of the delivery loop, so due work is still picked up when
        /// nothing sets _wake.
        /// </summary>
        private static readonly TimeSpan LongestWait = TimeSpan.FromSeconds(5);

        private readonly string _room;
        /// <summary>
        /// UTC start time that GetHealth uses for StartedUtc and uptime.
        /// </summary>
        private readonly DateTime _started = DateTime.UtcNow;
        private readonly CrestronConsoleLog _log = new CrestronConsoleLog();
        private readonly NotificationSettingsStore _settingsStore;
        private readonly InboxFileStore _inboxStore;
        private readonly TileSettingsStore _tileStore;
        private readonly EventLogBuffer _eventLog = new EventLogBuffer();
        private readonly InboxStore _inbox;
        /// <summary>
        /// Guards _inbox and the panel's open-message fields. SaveInbox expects its caller to hold
        /// it.
        /// </summary>
        private readonly object _inboxGate = new object();
        private readonly Outbox _outbox = new Outbox();
        private readonly ChannelSender _sender = new ChannelSender();
        /// <summary>
        /// Set by Accept and Dispose to end the delivery loop's sleep early. Being auto-reset, one
        /// Set releases one wait.
        /// </summary>
        private readonly AutoResetEvent _wake = new AutoResetEvent(false);
        /// <summary>
        /// Serializes ApplyConfiguration, LicensingChanged and Recheck, which all read or change
        /// _licence.
        /// </summary>
        private readonly object _startGate = new object();

        /// <summary>
        /// Replaced as a whole by SaveConfig and NewSendToken. Methods copy it into a local once so
        /// they work from one version.
        /// </summary>
        private NotificationSettings _settings;
        private TileSettings _tile;
        private SendReport _lastSend;
        private LicenceManager _licence;
        private CwsController _controller;
        private ProductWrapperManager _productWrapper;
        private Timer _recheck;
        /// <summary>
        /// Volatile, so the delivery thread and the receipt tasks see the value Dispose writes.
        /// </summary>
        private volatile bool _stopping;

        public NotificationsEntity(DriverControllerCreationArgs args, DriverImplementationResources resources)
        {
            ControllerId = args.ControllerId;
            _room = args.RoomName;
            InstanceId = "notifications-" + ControllerId;
            // Each instance gets its own folder; for ControllerId "12" this is
            // user/Data/ThirdParty/SELLEVAN/notifications-12 under the application root.
            var folder = Path.Combine(global::Crestron.SimplSharp.CrestronIO.Directory.GetApplicationRootDirectory(),
                "user/Data/ThirdParty/SELLEVAN/" + InstanceId);
            _settingsStore = new NotificationSettingsStore(folder);
            _inboxStore = new InboxFileStore(folder);
            _tileStore = new TileSettingsStore(folder);
            // Note is passed in so load problems land in the event log. The three loads must run
            // before BuildProperties and BuildTemplateMembers, whose delegates and members read
            // this state.
            _settings = _settingsStore.Load(Note);
            _inbox = new InboxStore(_inboxStore.Load(Note));
            _tile = _tileStore.Load(Note);
            BuildProperties();
            BuildTemplateMembers();
        }

        public string ControllerId { get; }

        /// <summary>The CWS path this instance serves its routes under.</summary>
        public string InstanceId { get; }

        public IConfigurationController ConfigurationController => this;

        // ------------------------------------------------------------ start

        /// <summary>
        /// The first configuration starts the driver; a later one with another licence key has
        /// the key checked again.
        /// </summary>
        public void ApplyConfiguration(IDictionary<string, string> values)
        {
            string key;
            // A null dictionary or a missing key both become an empty key, and the key is trimmed.
            if (values == null || !values.TryGetValue(LicenceKeySetting, out key)) key = string.Empty;
            key = (key ?? string.Empty).Trim();

            lock (_startGate)
            {
                // A non-null _licence means the driver has already started. Later configurations
                // only re-check the key, and only when it differs from the last key checked.
                if (_licence != null)
                {
                    if (key != _licence.LastCheckedKey) CheckLicence(key);
                    return;
                }

                _licence = new LicenceManager(ProductId, _log);
                // The handler runs on the thread pool, so the thread raising the event never waits
                // on _startGate. A change raised during start-up waits until the lock is released.
                _licence.LicensingChanged += (sender, e) => Task.Run(() => LicensingChanged());
                CheckLicence(key);

                _controller = new CwsController(InstanceId, _log);
                // These objects are handed _controller and nothing here keeps a reference to them.
                new CwsAdapter(_controller, new NotificationsApi(this, new NewtonsoftCodec(), AppDeployer.RoutePrefix));
                new HealthEndpoint(_controller, this);
                _productWrapper = new ProductWrapperManager(_log, InstanceId, _controller);
                // Needs the licence client, so it has to come after the LicenceManager is created.
                _productWrapper.Deploy(_licence.Client);
                AppDeployer.Deploy();
                // Started only after the routes above are set up.
                _controller.Start();

                // First fires five minutes after start and then every five minutes.
                _recheck = new Timer(_ => Recheck(), null, RecheckEvery, RecheckEvery);
                // A background thread, so it does not keep the process alive. It stops once
                // _stopping is set.
                new Thread(DeliveryLoop) { IsBackground = true, Name = "Notifications delivery" }.Start();
                Note("The driver started on " + InstanceId + ".");
            }
        }

        /// <summary>
        /// Callers hold _startGate.
        /// </summary>
        private void CheckLicence(string key)
        {
            _licence.Initialize(key);
            Note("Licence: " + _licence.State + (_licence.FailureReason == null ? "." : " (" + _licence.FailureReason + ")."));
        }

        /// <summary>A key entered on the Product Wrapper page reaches the client; check that key.</summary>
        private void LicensingChanged()
        {
            lock (_startGate)
            {
                var key = _licence?.ActiveLicenceKey;
                // Skips the check after Dispose, when the client has no key, or when the key was
                // already checked.
                if (_licence == null || _stopping || key == null || key == _licence.LastCheckedKey) return;
                CheckLicence(key);
            }
        }

        private void Recheck()
        {
            lock (_startGate)
            {
                // Only a licence in the Unverified state is checked again. Other states are left
                // alone.
                if (_licence == null || _stopping || _licence.State != LicenceState.Unverified) return;
                if (_licence.Recheck()) Note("Licence re-checked: " + _licence.State + ".");
            }
        }

        public void Dispose()
        {
            // _stopping is set before _wake, so the delivery loop wakes and exits at once instead
            // of after up to five seconds. The thread is not joined, and receipt tasks end after
            // their current delay.
            _stopping = true;
            _wake.Set();
            _recheck?.Dispose();
            _controller?.Stop();
            _productWrapper?.Dispose();
            _licence?.Dispose();
        }

        // ------------------------------------------------------------ IApiHost

        public string DriverVersion
        {
            get
            {
                var assembly = typeof(NotificationsEntity).Assembly;
                var file = assembly.GetCustomAttribute<AssemblyFileVersionAttribute>();
                // Prefers the file version attribute and falls back to the assembly version.
                return file != null ? file.Version : assembly.GetName().Version.ToString();
            }
        }

        public bool Licensed => _licence != null && _licence.IsLicensed;

        /// <summary>
        /// A reason is reported only while the licence is Unverified, which GetHealth turns into
        /// "standby".
        /// </summary>
        public string StandbyReason => _licence != null && _licence.State == LicenceState.Unverified ? _licence.FailureReason : null;

        public NotificationSettings Settings => _settings;

        public string InstancePath => "cws/" + InstanceId;

        /// <summary>
        /// Current IP address of the processor's LAN adapter.
        /// </summary>
        public string ProcessorAddress => CrestronEthernetHelper.GetEthernetParameter(
            CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_CURRENT_IP_ADDRESS,
            CrestronEthernetHelper.GetAdapterdIdForSpecifiedAdapterType(EthernetAdapterType.EthernetLANAdapter));

        public CommissioningStatus GetStatus()
        {
            // Settings and the event log are read outside the lock. Only the inbox values are read
            // under _inboxGate.
            var settings = _settings;
            var newest = _eventLog.Newest();
            lock (_inboxGate)
            {
                return new CommissioningStatus
                {
                    Licensed = Licensed,
                    StandbyReason = StandbyReason,
                    LicenceState = (_licence == null ? LicenceState.Unverified : _licence.State).ToString(),
                    InboxStatus = _inbox.Status(),
                    NotificationsEnabled = settings.Enabled,
                    EmailConfigured = settings.EmailReady(),
                    PushoverConfigured = settings.Pushover.IsConfigured(),
                    RecipientCount = settings.Recipients.Count,
                    TemplateCount = settings.Templates.Count,
                    EndpointCount = settings.Endpoints.Count,
                    PushoverRemaining = _sender.PushoverRemaining,
                    LastSend = _lastSend,
                    LastDelivery = _outbox.Log().FirstOrDefault(),
                    Pending = _outbox.PendingCount,
                    InboxCount = _inbox.Messages.Count,
                    Unread = _inbox.UnreadCount(),
                    LastEvent = newest?.Event,
                    LastEventTime = newest?.Time
                };
            }
        }

        public IReadOnlyList<EventLogEntry> GetEventLog()
        {
            return _eventLog.Snapshot();
        }

        public TileSettings GetTileSettings()
        {
            return _tile;
        }

        public TileSettings SetTileSettings(TileSettings settings)
        {
            // Saved before it is assigned, so if the save throws, the tile settings in memory stay
            // as they were.
            _tileStore.Save(settings);
            _tile = settings;
            return _tile;
        }

        public NotificationSettings GetConfig()
        {
            // Callers get a masked copy, never the live settings object.
            return SecretMasking.Mask(_settings);
        }

        public IList<string> SaveConfig(NotificationSettings settings)
        {
            // The incoming settings are merged with a copy of the current ones before validation,
            // so both validation and saving see the merged result.
            SecretMasking.MergeSecrets(settings, SecretMasking.Copy(_settings));
            var problems = SettingsValidator.Validate(settings);
            // Any problem returns the list with nothing saved. An empty list means the settings
            // were saved and applied.
            if (problems.Count > 0) return problems;

            _settingsStore.Save(settings);
            _settings = settings;
            // Template events and commands are rebuilt from the new settings immediately after the
            // swap.
            BuildTemplateMembers();
            Note("The settings were saved.");
            return problems;
        }

        public TestSendResult TestSend(TestSendRequest request)
        {
            // Every refusal is returned in Refused rather than thrown.
            if (!Licensed) return new TestSendResult { Refused = "The driver is not licensed, so nothing was sent." };

            var settings = _settings;
            var now = DateTime.Now;
            Message message;
            string what;
            if (!string.IsNullOrWhiteSpace(request.Template))
            {
                var template = DeliveryPlanner.FindTemplate(settings, request.Template);
                if (template == null) return new TestSendResult { Refused = "There is no template called '" + request.Template.Trim() + "'." };
                message = DeliveryPlanner.ToMessage(template, new TemplateContext { Room = _room, Now = now });
                what = "Test: template '" + template.Name + "'";
            }
            else
            {
                message = new Message { Subject = "Test message", Body = "A test from the SELLEVAN Notifications driver." };
                what = "Test message";
            }

            // A blank RecipientId matches everything. Otherwise an id matches the trimmed
            // RecipientId, ignoring case, among both recipients and endpoints.
            Func<string, bool> wanted = id => string.IsNullOrWhiteSpace(request.RecipientId)
                                              || string.Equals(id, request.RecipientId.Trim(), StringComparison.OrdinalIgnoreCase);
            var recipients = settings.Recipients.Where(r => wanted(r.Id)).ToList();
            var endpoints = settings.Endpoints.Where(e => wanted(e.Id)).ToList();
            if (!string.IsNullOrWhiteSpace(request.RecipientId) && recipients.Count + endpoints.Count == 0)
                return new TestSendResult { Refused = "There is no recipient or destination called '" + request.RecipientId.Trim() + "'." };

            // This Email default only matters when Channel is given. A blank Channel sends on
            // every channel in the plan.
            ChannelKind channel = ChannelKind.Email;
            if (!string.IsNullOrWhiteSpace(request.Channel) && !ChannelKinds.TryParse(request.Channel, out channel))
                return new TestSendResult { Refused = "'" + request.Channel.Trim() + "' is not a channel. Use email, pushover, webhook or ntfy." };

            var plan = DeliveryPlanner.ForTest(settings, message, recipients, endpoints);
            var report = new SendReport { What = what, Time = now.ToString("yyyy-MM-dd HH:mm:ss") };
            report.Notes.AddRange(plan.Notes);
            // Sends one delivery at a time and blocks until each finishes. For example, Channel
            // "pushover" with RecipientId "kitchen" sends only the Pushover deliveries of whatever
            // is called kitchen.
            foreach (var delivery in plan.Deliveries.Where(d => string.IsNullOrWhiteSpace(request.Channel) || d.Channel == channel))
            {
                var context = TemplateContext.ForMessage(message, _room, now);
                report.Results.Add(_sender.SendAsync(settings, message, delivery, context).GetAwaiter().GetResult());
            }
            // Replaces the previous report; GetStatus shows only the most recent one.
            _lastSend = report;
            Note(report.Summary);
            return new TestSendResult { Report = report };
        }

        public SendAnswer Accept(DeliveryPlan plan, string what)
        {
            var now = DateTime.Now;
            var settings = _settings;
            var answer = new SendAnswer { Accepted = plan.Allowed };
            // The plan's notes are returned even when it is refused.
            answer.Notes.AddRange(plan.Notes);
            if (!plan.Allowed)
            {
                Note(what + ": not sent. " + string.Join(" ", plan.Notes));
                return answer;
            }

            if (plan.Message.Inbox)
            {
                lock (_inboxGate)
                {
                    // The inbox size from settings is passed along with the message.
                    _inbox.Add(plan.Message, now, settings.Inbox.Size);
                    SaveInbox();
                }
                answer.KeptInInbox = true;
            }
            // Queued is the number of jobs Enqueue returns for this plan. The repeat window is
            // given in minutes from settings.
            answer.Queued = _outbox.Enqueue(plan, what, now, TimeSpan.FromMinutes(settings.RepeatWindowMinutes)).Count;
            // Wakes the delivery loop so the new jobs go out without waiting for the sleep to end.
            _wake.Set();
            Note(what + ": " + answer.Queued + " to send" + (answer.KeptInInbox ? ", kept in the inbox." : "."));
            return answer;
        }

        /// <summary>
        /// Read without _inboxGate, since only the outbox is involved.
        /// </summary>
        public SendLogView GetSendLog()
        {
            return new SendLogView
            {
                Pending = _outbox.Pending().Select(job => new PendingDelivery
                {
                    What = job.What,
                    Channel = job.Delivery.Channel.ToName(),
                    Destination = job.Delivery.DestinationName,
                    Level = job.Message.Level.ToName(),
                    Due = InboxItem.Utc(job.Due),
                    Attempt = job.Attempt
                }).ToList(),
                Log = _outbox.Log()
            };
        }

        public InboxView GetInbox()
        {
            lock (_inboxGate)
            {
                return new InboxView
                {
                    Status = _inbox.Status(),
                    Unread = _inbox.UnreadCount(),
                    Size = _settings.Inbox.Size,
                    Messages = _inbox.Messages.Select(InboxItem.From).ToList(),
                    ClearCodeSet = !string.IsNullOrWhiteSpace(_settings.Inbox.ClearCode)
                };
            }
        }

        public int MarkRead(int? id)
        {
            lock (_inboxGate)
            {
                // A null id marks every message read. Either way the result is the number of
                // messages changed, and the inbox is saved only if that number is above zero.
                var changed = id.HasValue ? (_inbox.MarkRead(id.Value) ? 1 : 0) : _inbox.MarkAllRead();
                if (changed > 0) SaveInbox();
                return changed;
            }
        }

        public ClearOutcome ClearMessage(int id, string code)
        {
            lock (_inboxGate)
            {
                // Checked against the configured clear code. The inbox is saved only on Cleared.
                var outcome = _inbox.Clear(id, code, _settings.Inbox.ClearCode);
                if (outcome == ClearOutcome.Cleared) SaveInbox();
                return outcome;
            }
        }

        public int ClearAll()
        {
            lock (_inboxGate)
            {
                var cleared = _inbox.ClearAll();
                if (cleared > 0) SaveInbox();
                return cleared;
            }
        }

        public string NewSendToken()
        {
            const string letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            var bytes = new byte[32];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }
            // Maps each of the 32 random bytes onto the 62 letters by remainder, giving a
            // 32-character token. For example, byte 200 gives 200 % 62 = 14, the letter 'O'.
            var token = new string(bytes.Select(b => letters[b % letters.Length]).ToArray());
            // The token is set on the object SecretMasking.Copy returns, which is saved before it
            // becomes the current settings.
            var settings = SecretMasking.Copy(_settings);
            settings.SendToken = token;
            _settingsStore.Save(settings);
            _settings = settings;
            return token;
        }

        public void Note(string line)
        {
            Note(line, null);
        }

        /// <summary>
        /// crestronEvent records the Crestron event tied to the line, as RunAction does for a
        /// button press.
        /// </summary>
        private void Note(string line, string crestronEvent)
        {
            _eventLog.Add(new EventLogEntry { Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Event = line, CrestronEvent = crestronEvent });
        }

        // ------------------------------------------------------------ health

        public HealthReport GetHealth()
        {
            var state = _licence == null ? LicenceState.Unverified : _licence.State;
            // The state is "running" when licensed. Otherwise it is "standby" if the licence is
            // Unverified with a reason, and "unlicensed" in every other case.
            var report = new HealthReport
            {
                Sku = ProductId,
                Model = "Notifications",
                Version = DriverVersion,
                InstanceId = InstanceId,
                State = Licensed ? "running" : StandbyReason != null ? "standby" : "unlicensed",
                StartedUtc = HealthTime.Iso(_started),
                UptimeSeconds = (long)(DateTime.UtcNow - _started).TotalSeconds,
                Licence = new LicenceHealth { State = state.ToString(), Detail = _licence?.FailureReason },
                Dependency = new DependencyHealth
                {
                    Name = "licence server",
                    Reachable = _licence != null && _licence.VerifiedOnline,
                    LastError = _licence != null && !_licence.VerifiedOnline ? _licence.FailureReason : null
                }
            };
            // Each warning is added on its own, so one report can carry all three.
            if (!Licensed) report.Warnings.Add("Not licensed: nothing is sent.");
            if (!_settings.Enabled) report.Warnings.Add("Notifications are turned off.");
            if (string.IsNullOrWhiteSpace(_settings.SendToken)) report.Warnings.Add("No send token is set, so the send API is closed.");
            return report;
        }

        // ------------------------------------------------------------ delivery

        private void DeliveryLoop()
        {
            // Each pass sends due jobs one after another, expires inbox messages, then sleeps.
            while (!_stopping)
            {
                var now = DateTime.Now;
                foreach (var job in _outbox.TakeDue(now))
                {
                    Deliver(job);
                }
                ExpireInbox(DateTime.Now);

                var wait = LongestWait;
                // Finds the earliest of the next outbox due time and the next inbox expiry. When
                // neither exists it uses MaxValue, which keeps the five-second wait.
                var next = new[] { _outbox.NextDue(), NextExpiry() }.Where(d => d.HasValue).Select(d => d.Value).DefaultIfEmpty(DateTime.MaxValue).Min();
                if (next != DateTime.MaxValue)
                {
                    var until = next - DateTime.Now;
                    // The wait is clamped between 200 ms and LongestWait. For example, due in 50
                    // ms gives 200 ms, already overdue gives 200 ms, due in 2 s gives 2 s, and due
                    // in 30 s gives 5 s.
                    wait = until < TimeSpan.FromMilliseconds(200) ? TimeSpan.FromMilliseconds(200) : until < wait ? until : wait;
                }
                // Returns early when Accept or Dispose sets _wake.
                _wake.WaitOne(wait);
            }
        }

        private void Deliver(OutboxJob job)
        {
            // The same settings object serves both the send and any receipt follow-up.
            var settings = _settings;
            var context = TemplateContext.ForMessage(job.Message, _room, DateTime.Now);
            var result = _sender.SendAsync(settings, job.Message, job.Delivery, context).GetAwaiter().GetResult();
            _outbox.Complete(job, result, DateTime.Now);
            // Only a successful result that carries a receipt is followed, using the Pushover
            // settings.
            if (result.Ok && !string.IsNullOrEmpty(result.Receipt))
            {
                FollowReceipt(settings.Pushover, result.Receipt, job.What);
            }
        }

        /// <summary>Asks Pushover about an emergency message until it is acknowledged, expires or is gone.</summary>
        private void FollowReceipt(PushoverSettings pushover, string receipt, string what)
        {
            // Polls at least five seconds apart: a setting of 2 gives 5 s, and 30 gives 30 s.
            var every = TimeSpan.FromSeconds(Math.Max(5, pushover.EmergencyRetrySeconds));
            // Not awaited. The task ends on acknowledgement, on expiry or disappearance, or when
            // the driver stops.
            Task.Run(async () =>
            {
                while (!_stopping)
                {
                    await Task.Delay(every).ConfigureAwait(false);
                    var state = await _sender.CheckReceiptAsync(pushover, receipt).ConfigureAwait(false);
                    if (state.Acknowledged)
                    {
                        Note(what + ": acknowledged on Pushover" + (string.IsNullOrEmpty(state.AcknowledgedBy) ? "." : " by " + state.AcknowledgedBy + "."));
                        return;
                    }
                    if (state.Expired || state.Gone)
                    {
                        Note(what + ": nobody acknowledged it on Pushover.");
                        return;
                    }
                }
            });
        }

        private DateTime? NextExpiry()
        {
            lock (_inboxGate)
            {
                return _inbox.NextExpiry();
            }
        }

        private void ExpireInbox(DateTime now)
        {
            lock (_inboxGate)
            {
                if (_inbox.Expire(now) > 0) SaveInbox();
            }
        }

        // The caller holds _inboxGate.
        private void SaveInbox()
        {
            // A failed save is only noted. The inbox in memory keeps the change, and the file
            // stays behind until a later save succeeds.
            try
            {
                _inboxStore.Save(_inbox.State);
            }
            catch (Exception ex)
            {
                Note("Could not save the inbox: " + ex.GetBaseException().Message);
            }
        }
    }
}
