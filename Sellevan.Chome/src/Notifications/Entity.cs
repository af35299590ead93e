using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.SimplSharp;

namespace Sellevan.Chome.Notifications
{
    // Entity-model building blocks: events, commands and properties defined at run time.
    namespace Dynamic
    {
        /// <summary>
        /// An event with no properties that holds at most one subscriber; a second subscription
        /// replaces the first.
        /// </summary>
        public sealed class DynamicEvent : EventInstance
        {
            private Action<DriverEntityEvent> _sink;

            public DynamicEvent(string id, string friendlyName)
                : base(new DriverEntityEventDefinition(new Dictionary<string, DriverEntityPropertyDefinition>(), new DriverEntityLocalizedString(friendlyName)), new DriverEntityEventMetadata(true, new string[0]))
            {
                Id = id;
                FriendlyName = friendlyName;
            }

            public string Id { get; private set; }

            public string FriendlyName { get; private set; }

            public override Action Subscribe(object instance, Action<DriverEntityEvent> eventHandler, EntityTypeLookup typeLookup)
            {
                // Only the newest handler is kept; an unsubscribe clears it only while it is still
                // the current one, so an older subscriber's unsubscribe leaves a newer one alone.
                _sink = eventHandler;
                return () => System.Threading.Interlocked.CompareExchange(ref _sink, null, eventHandler);
            }

            /// <summary>Sends the event to whoever is subscribed to it, and reports back whether anyone was.</summary>
            public bool Raise()
            {
                // Copied to a local so an unsubscribe on another thread between the check and the
                // call cannot leave a null to invoke.
                var sink = _sink;
                if (sink == null)
                {
                    return false;
                }
                sink(new DriverEntityEvent(Id));
                return true;
            }
        }

        /// <summary>
        /// A command that takes either no parameters or a single one named "value" of the given
        /// type, and runs a delegate.
        /// </summary>
        public sealed class DynamicCommand : CommandInstance
        {
            private readonly Action<IDictionary<string, DriverEntityValue>> _execute;
            private readonly string _commandId;
            public const string ValueParameter = "value";

            public DynamicCommand(string id, string friendlyName, Action<IDictionary<string, DriverEntityValue>> execute,
                DriverEntityValueType? valueType = null, bool programmable = false)
                : base(id, new DriverEntityCommandDefinition(Parameters(valueType), null, null, new DriverEntityLocalizedString(friendlyName)), new DriverEntityCommandMetadata(programmable, false), valueType.HasValue ? new[] { ValueParameter } : new string[0])
            {
                _execute = execute;
                _commandId = id;
            }

            /// <summary>
            /// With no value type the command takes no parameters at all, and the parameter name
            /// list passed to the base is empty to match.
            /// </summary>
            private static IDictionary<string, DriverEntityParameterDefinition> Parameters(DriverEntityValueType? valueType)
            {
                var parameters = new Dictionary<string, DriverEntityParameterDefinition>();
                if (valueType.HasValue)
                {
                    parameters[ValueParameter] = new DriverEntityParameterDefinition(new DriverEntityLocalizedString(ValueParameter), null, new DriverEntityTypeDefinition(valueType.Value, DriverEntityValueType.Unspecified, null));
                }
                return parameters;
            }

            public override void Execute(object instance, IDictionary<string, DriverEntityValue> args, EntityTypeLookup lookup, Action<DriverEntityCommandResult> callback)
            {
                try
                {
                    // A throwing delegate is reported as Failure rather than escaping to the SDK;
                    // the callback may be null.
                    _execute(args);
                    callback?.Invoke(DriverEntityCommandResult.Completed);
                }
                catch (Exception ex)
                {
                    // Reported on the processor console, under the command's id.
                    CrestronConsole.PrintLine("[Notifications] Command " + _commandId + " failed: " + ex.GetBaseException().Message);
                    callback?.Invoke(DriverEntityCommandResult.Failure);
                }
            }
        }

        /// <summary>A boolean panel field, read from a delegate at the moment the panel asks.</summary>
        public sealed class DelegateBoolProperty : PropertyInstance
        {
            private readonly Func<bool> _read;

            public DelegateBoolProperty(string friendlyName, Func<bool> read)
                : base(DriverEntityPropertyDefinition.Create(DriverEntityValueType.Boolean, DriverEntityValueType.Unspecified, null, new DriverEntityLocalizedString(friendlyName), null, null, null, null, null, null), new DriverEntityPropertyMetadata(false, true, false))
            {
                _read = read;
            }

            public override DriverEntityValue? GetValue(object instance, EntityTypeLookup lookup)
            {
                // A throwing reader shows as false on the panel instead of failing the property
                // read.
                try { return new DriverEntityValue(_read()); }
                catch { return new DriverEntityValue(false); }
            }
        }

        /// <summary>A string panel field, read from a delegate at the moment the panel asks.</summary>
        public sealed class DelegateStringProperty : PropertyInstance
        {
            private readonly Func<string> _read;

            public DelegateStringProperty(string friendlyName, Func<string> read)
                : base(DriverEntityPropertyDefinition.Create(DriverEntityValueType.String, DriverEntityValueType.Unspecified, null, new DriverEntityLocalizedString(friendlyName), null, null, null, null, null, null), new DriverEntityPropertyMetadata(false, true, false))
            {
                _read = read;
            }

            public override DriverEntityValue? GetValue(object instance, EntityTypeLookup lookup)
            {
                // Null and a throwing reader both show as an empty string, so the panel never
                // receives null.
                try { return new DriverEntityValue(_read() ?? string.Empty); }
                catch { return new DriverEntityValue(string.Empty); }
            }
        }

        /// <summary>
        /// Reading what the room's own panel sent to a command when the value asked for is a plain
        /// <c>bool</c> or <c>string</c>.
        /// </summary>
        public static class PanelValues
        {
            /// <summary>
            /// A panel's boolean button send arrives as a boolean. This falls back to reading
            /// it as text for the moments the collection hands the parameters back as text.
            /// </summary>
            public static bool ReadBool(IDictionary<string, DriverEntityValue> args)
            {
                if (args == null)
                {
                    return false;
                }
                // Only the first parameter is ever looked at: every path inside the loop returns
                // except a failed text parse, which moves on to the next one.
                foreach (var pair in args)
                {
                    // A value that is not a boolean is tried as text, so "True" or "false" still
                    // parse; anything else gives false.
                    try { return pair.Value.GetValue<bool>(); }
                    catch
                    {
                        if (bool.TryParse(Text(pair.Value), out var parsed))
                        {
                            return parsed;
                        }
                    }
                }
                return false;
            }

            /// <summary>The first parameter a panel sent, read as a string.</summary>
            public static string ReadString(IDictionary<string, DriverEntityValue> args)
            {
                if (args == null)
                {
                    return null;
                }
                foreach (var pair in args)
                {
                    // Returns on the first parameter whichever way it reads, so later parameters
                    // are ignored; null or empty args give null.
                    try { return pair.Value.GetValue<string>(); }
                    catch { return Text(pair.Value); }
                }
                return null;
            }

            /// <summary>What a value is when read as text at all, as a fallback.</summary>
            private static string Text(DriverEntityValue value)
            {
                try { return value.ToString(); }
                catch { return null; }
            }
        }
    }

    // Where the settings are written on the processor, in the driver's own folder.
    namespace Settings
    {
        using System.IO;
        using Sellevan.Notifications.Engine.Api;
        using Sellevan.Notifications.Engine.Inbox;
        using Sellevan.Notifications.Engine.Settings;
        using Newtonsoft.Json;

        /// <summary>
        /// Reads and writes the notification settings as a single JSON file.
        /// </summary>
        public sealed class NotificationSettingsStore
        {
            /// <summary>
            /// The largest settings file that will be read.
            /// </summary>
            public const long MaxBytes = 1024L * 1024L;

            private readonly string _folder;
            private readonly string _path;
            private readonly object _gate = new object();

            public NotificationSettingsStore(string folder)
            {
                _folder = folder;
                _path = Path.Combine(folder, "settings.json");
            }

            public NotificationSettings Load(Action<string> log)
            {
                lock (_gate)
                {
                    try
                    {
                        // A missing file is not an error: fresh defaults are returned and no copy
                        // is kept.
                        if (!File.Exists(_path))
                        {
                            return new NotificationSettings();
                        }
                        var length = new FileInfo(_path).Length;
                        // Files over 1 MB throw into the catch below, so they are logged, copied
                        // aside and replaced by defaults just like unparseable JSON.
                        if (length > MaxBytes)
                        {
                            throw new System.IO.InvalidDataException("the file is " + (length / 1024L) + " KB, over the " + (MaxBytes / 1024L) + " KB limit");
                        }
                        // A file containing only "null" deserialises to null, which is passed on
                        // to the normaliser as it is.
                        return Normalise(JsonConvert.DeserializeObject<NotificationSettings>(File.ReadAllText(_path)));
                    }
                    catch (Exception ex)
                    {
                        log("Could not read the notification settings, starting empty: " + ex.GetBaseException().Message);
                        // A copy, not a move, so the unreadable file stays in place until the next
                        // Save replaces it.
                        TryKeepCopy(log);
                        return new NotificationSettings();
                    }
                }
            }

            public void Save(NotificationSettings settings)
            {
                lock (_gate)
                {
                    if (!Directory.Exists(_folder))
                    {
                        Directory.CreateDirectory(_folder);
                    }
                    // Written to a temporary file first, then moved into place.
                    var temp = _path + ".tmp";
                    // The settings are fully written to the temporary file before the old file is
                    // touched, so a failed write leaves the previous settings in place.
                    File.WriteAllText(temp, JsonConvert.SerializeObject(settings, Formatting.Indented));
                    // File.Move on .NET Framework will not overwrite, so the old file is deleted
                    // first; a failure between the two steps leaves only the .tmp file.
                    if (File.Exists(_path))
                    {
                        File.Delete(_path);
                    }
                    File.Move(temp, _path);
                }
            }

            /// <summary>
            /// Brings loaded settings into shape through the engine's settings normaliser.
            /// </summary>
            public static NotificationSettings Normalise(NotificationSettings settings)
            {
                return SettingsNormaliser.Normalise(settings);
            }

            /// <summary>
            /// Sets an unreadable settings file aside under a name of its own, so a bad file is
            /// kept rather than overwritten.
            /// </summary>
            private void TryKeepCopy(Action<string> log)
            {
                try
                {
                    // Named to the second, so two failures within the same second copy over each
                    // other because overwrite is allowed.
                    var aside = _path + ".unreadable-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                    File.Copy(_path, aside, true);
                    log("Kept the unreadable settings file as " + aside + ".");
                }
                catch (Exception ex)
                {
                    log("Could not keep a copy of the unreadable settings file: " + ex.GetBaseException().Message);
                }
            }
        }

        /// <summary>
        /// Reads and writes the inbox as a single JSON file on the processor.
        /// </summary>
        public sealed class InboxFileStore
        {
            /// <summary>
            /// The largest inbox file that will be read.
            /// </summary>
            public const long MaxBytes = 2L * 1024 * 1024;

            private readonly string _folder;
            private readonly string _path;
            private readonly object _gate = new object();

            public InboxFileStore(string folder)
            {
                _folder = folder;
                _path = Path.Combine(folder, "inbox.json");
            }

            public InboxState Load(Action<string> log)
            {
                lock (_gate)
                {
                    try
                    {
                        if (!File.Exists(_path))
                        {
                            return new InboxState();
                        }
                        var length = new FileInfo(_path).Length;
                        // Unlike the settings store, an oversized inbox is logged here and moved
                        // aside directly instead of throwing.
                        if (length > MaxBytes)
                        {
                            log("The inbox file is " + (length / 1024L) + " KB, over the " + (MaxBytes / 1024L) + " KB limit. Starting with an empty inbox.");
                            SetAside(log);
                            return new InboxState();
                        }
                        return InboxStore.Normalise(JsonConvert.DeserializeObject<InboxState>(File.ReadAllText(_path)));
                    }
                    catch (Exception ex)
                    {
                        log("Could not read the inbox, starting empty: " + ex.GetBaseException().Message);
                        SetAside(log);
                        return new InboxState();
                    }
                }
            }

            public void Save(InboxState state)
            {
                lock (_gate)
                {
                    if (!Directory.Exists(_folder))
                    {
                        Directory.CreateDirectory(_folder);
                    }
                    var temp = _path + ".tmp";
                    // Written without indentation, unlike the settings and tile files.
                    File.WriteAllText(temp, JsonConvert.SerializeObject(state));
                    if (File.Exists(_path))
                    {
                        File.Delete(_path);
                    }
                    File.Move(temp, _path);
                }
            }

            private void SetAside(Action<string> log)
            {
                try
                {
                    var aside = _path + ".unreadable-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                    // Moved rather than copied, so the next Load finds no file and starts empty
                    // without logging again.
                    File.Move(_path, aside);
                    log("Set the inbox file aside as " + aside + ".");
                }
                catch (Exception ex)
                {
                    log("Could not set the inbox file aside: " + ex.GetBaseException().Message);
                }
            }
        }
        /// <summary>
        /// Reads and writes the tile's own settings as a single JSON file in the
        /// driver's folder.
        /// </summary>
        public sealed class TileSettingsStore
        {
            private readonly string _folder;
            private readonly string _path;
            private readonly object _gate = new object();

            public TileSettingsStore(string folder)
            {
                _folder = folder;
                _path = Path.Combine(folder, "tile.json");
            }

            /// <summary>
            /// The saved settings, or the built-in defaults when there has been nothing
            /// saved yet (or the file cannot be read, in which case the defaults are used
            /// and the problem is logged).
            /// </summary>
            public TileSettings Load(Action<string> log)
            {
                lock (_gate)
                {
                    try
                    {
                        if (!File.Exists(_path))
                        {
                            return new TileSettings();
                        }
                        // A file containing "null" yields the defaults rather than null.
                        return JsonConvert.DeserializeObject<TileSettings>(File.ReadAllText(_path)) ?? new TileSettings();
                    }
                    catch (Exception ex)
                    {
                        log("Could not read the tile settings, using the defaults: " + ex.GetBaseException().Message);
                        return new TileSettings();
                    }
                }
            }

            public void Save(TileSettings settings)
            {
                lock (_gate)
                {
                    if (!Directory.Exists(_folder))
                    {
                        Directory.CreateDirectory(_folder);
                    }
                    // Written to a temporary file first, then moved into place.
                    var temp = _path + ".tmp";
                    File.WriteAllText(temp, JsonConvert.SerializeObject(settings, Formatting.Indented));
                    if (File.Exists(_path))
                    {
                        File.Delete(_path);
                    }
                    File.Move(temp, _path);
                }
            }
        }
    }

    // The commissioning surface: the always-on event log buffer.
    namespace Commissioning
    {
        using System.Collections.Generic;
        using Sellevan.Notifications.Engine.Api;

        /// <summary>
        /// A bounded buffer of the newest management events, newest first, always on.
        /// </summary>
        public sealed class EventLogBuffer
        {
            /// <summary>
            /// Adding the 51st entry drops the oldest, so at most 50 are ever held.
            /// </summary>
            public const int Capacity = 50;

            private readonly object _lock = new object();
            private readonly LinkedList<EventLogEntry> _entries = new LinkedList<EventLogEntry>();

            public void Add(EventLogEntry entry)
            {
                // Null entries are dropped so Newest and Snapshot never hand back a null entry
                // from the list.
                if (entry == null)
                {
                    return;
                }
                lock (_lock)
                {
                    _entries.AddFirst(entry);
                    while (_entries.Count > Capacity)
                    {
                        _entries.RemoveLast();
                    }
                }
            }

            /// <summary>The buffer, newest first, as a copy safe to serialise off the lock.</summary>
            public IReadOnlyList<EventLogEntry> Snapshot()
            {
                lock (_lock)
                {
                    // A new list is made under the lock, so callers can enumerate it while Add
                    // keeps running.
                    return new List<EventLogEntry>(_entries);
                }
            }

            /// <summary>The newest event, or null when nothing has been recorded.</summary>
            public EventLogEntry Newest()
            {
                lock (_lock)
                {
                    return _entries.First?.Value;
                }
            }
        }
    }
}
