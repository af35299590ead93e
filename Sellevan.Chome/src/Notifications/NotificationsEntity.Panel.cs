/*
 * Builds the Crestron Home panel side of the notifications entity: a UI definition from the
 * current inbox and tile state, string and boolean properties that read live state through
 * delegates, and commands that open, clear, mark read, run action buttons or send templates.
 * Property readers and command handlers take _inboxGate, which the entity's other methods also use
 * for the inbox, so the panel never reads the inbox halfway through a change. The _openId,
 * _openCleared, _clearCode and _clearCodeError fields hold the panel's view of the open message.
 * Template events and commands are rebuilt from settings, while Commands builds a fresh dictionary
 * on every read so it matches the inbox at that moment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Sellevan.Chome.Notifications.Dynamic;
using Sellevan.Notifications.Engine.Api;
using Sellevan.Notifications.Engine.Delivery;
using Sellevan.Notifications.Engine.Inbox;
using Sellevan.Notifications.Engine.Messages;

namespace Sellevan.Chome.Notifications
{
    /// <summary>
    /// The inbox tile and panel in Crestron Home: the definition, the values it binds, the commands
    /// it sends, and the events and commands programming uses.
    /// </summary>
    public sealed partial class NotificationsEntity
    {
        /// <summary>
        /// Joined directly to the template id, so a template with id "door" is exposed as the
        /// command "sendTemplatedoor".
        /// </summary>
        private const string TemplateCommandPrefix = "sendTemplate";

        /// <summary>
        /// One guard for the whole entity counts wrong-code attempts on protected messages.
        /// ClearOpen consults it before trying a clear.
        /// </summary>
        private readonly ClearCodeGuard _codeGuard = new ClearCodeGuard();
        private readonly Dictionary<string, PropertyInstance> _properties = new Dictionary<string, PropertyInstance>();
        /// <summary>
        /// Not readonly: BuildTemplateMembers swaps in a complete new dictionary rather than
        /// editing this one, so a reader that already holds the old one still sees a whole set.
        /// </summary>
        private Dictionary<string, EventInstance> _events = new Dictionary<string, EventInstance>();
        private Dictionary<string, CommandInstance> _templateCommands = new Dictionary<string, CommandInstance>();

        /// <summary>
        /// Id of the message open on the panel, or null when none is open. Readers look the message
        /// up again with _inbox.Find on every read instead of keeping the message itself.
        /// </summary>
        private int? _openId;
        private bool _openCleared;
        /// <summary>
        /// Code the user typed through the ClearCode command. Open and a successful clear reset it
        /// to empty.
        /// </summary>
        private string _clearCode = string.Empty;
        private string _clearCodeError = string.Empty;

        public string GetUiDefinition()
        {
            // The lock keeps the message list that ToList copies consistent with the other inbox
            // values read here.
            lock (_inboxGate)
            {
                return InboxPanel.Build(new InboxPanelModel
                {
                    Licensed = Licensed,
                    NotificationsEnabled = _settings.Enabled,
                    ShowOnHomePage = _tile.ShowOnHomePage,
                    ShowOnRoomPage = _tile.ShowOnRoomPage,
                    SortByLevel = _tile.SortByLevel,
                    Messages = _inbox.Messages.ToList()
                });
            }
        }

        public IDictionary<string, PropertyInstance> Properties => _properties;

        public IDictionary<string, EventInstance> Events => _events;

        /// <summary>The panel's commands, one to open each message now in the inbox, and the template commands.</summary>
        public IDictionary<string, CommandInstance> Commands
        {
            get
            {
                // Starts from a copy of the template commands, so the fixed, slot and per-message
                // commands added below never change _templateCommands.
                var commands = new Dictionary<string, CommandInstance>(_templateCommands);
                Add(commands, InboxPanel.Commands.MarkAllRead, args => MarkRead(null));
                Add(commands, InboxPanel.Commands.ClearAll, args => ClearAll());
                Add(commands, InboxPanel.Commands.ClearOpen, args => ClearOpen());
                for (var slot = 1; slot <= InboxPanel.ActionSlots; slot++)
                {
                    // The for-loop variable is shared by every iteration's closure. Without this
                    // copy, every RunAct command would run slot ActionSlots + 1.
                    var used = slot;
                    Add(commands, InboxPanel.Commands.RunAct(slot), args => RunAction(used));
                }
                // These two commands are keyed by binding names rather than command names, which
                // is how the panel writes back the code field and the sort switch. A null value is
                // stored as empty.
                commands[InboxPanel.Bindings.ClearCode] = new DynamicCommand(InboxPanel.Bindings.ClearCode, "Clear code",
                    args => _clearCode = PanelValues.ReadString(args) ?? string.Empty, DriverEntityValueType.String);
                // Keeps the home and room page flags as they are and changes only the sort order.
                // SetTileSettings also saves the result to disk.
                commands[InboxPanel.Bindings.SortByLevel] = new DynamicCommand(InboxPanel.Bindings.SortByLevel, "Most important first",
                    args => SetTileSettings(new TileSettings
                    {
                        ShowOnHomePage = _tile.ShowOnHomePage,
                        ShowOnRoomPage = _tile.ShowOnRoomPage,
                        SortByLevel = PanelValues.ReadBool(args)
                    }), DriverEntityValueType.Boolean);
                // Only messages in the inbox when Commands is read get an Open command. A message
                // added later gets one on the next read.
                lock (_inboxGate)
                {
                    foreach (var message in _inbox.Messages)
                    {
                        var id = message.Id;
                        Add(commands, InboxPanel.Commands.Open(id), args => Open(id));
                    }
                }
                return commands;
            }
        }

        /// <summary>
        /// Uses the id as both the command id and its label. An existing entry with the same id is
        /// replaced.
        /// </summary>
        private static void Add(IDictionary<string, CommandInstance> commands, string id, Action<IDictionary<string, DriverEntityValue>> execute)
        {
            commands[id] = new DynamicCommand(id, id, execute);
        }

        /// <summary>
        /// Called once from the constructor. Every property is a delegate evaluated on each read,
        /// so values follow the inbox without being pushed. OpenClearable is true for an
        /// unprotected message, or for a protected one when a clear code is configured. For each
        /// action slot, ActDirect and ActAsk are never both true: an unused action with a blank
        /// Confirm is direct, one with a Confirm asks first, and an empty slot or a used action
        /// sets both to false. Slot 1 reads action index 0, and a slot beyond the message's action
        /// list reads null.
        /// </summary>
        private void BuildProperties()
        {
            Func<InboxMessage> open = () => _openId.HasValue ? _inbox.Find(_openId.Value) : null;
            Text(InboxPanel.Bindings.Status, () => _inbox.Status());
            Text(InboxPanel.Bindings.TileIcon, () => InboxPanel.TileIcon(_inbox.HighestUnread()));
            Text(InboxPanel.Bindings.OpenSubject, () => open()?.Subject);
            Text(InboxPanel.Bindings.OpenBody, () => open()?.Body);
            Text(InboxPanel.Bindings.OpenMeta, () => open() == null ? null : InboxPanel.Meta(open()));
            Flag(InboxPanel.Bindings.OpenProtected, () => open()?.Protected == true);
            Flag(InboxPanel.Bindings.OpenClearable, () => open() != null && (!open().Protected || !string.IsNullOrWhiteSpace(_settings.Inbox.ClearCode)));
            Flag(InboxPanel.Bindings.OpenCleared, () => _openCleared);
            Text(InboxPanel.Bindings.ClearCode, () => _clearCode);
            Text(InboxPanel.Bindings.ClearCodeError, () => _clearCodeError);
            Flag(InboxPanel.Bindings.ClearCodeErrorShown, () => !string.IsNullOrEmpty(_clearCodeError));
            Flag(InboxPanel.Bindings.SortByLevel, () => _tile.SortByLevel);
            for (var slot = 1; slot <= InboxPanel.ActionSlots; slot++)
            {
                var index = slot - 1;
                Func<InboxAction> action = () => open()?.Actions.ElementAtOrDefault(index);
                Text(InboxPanel.Bindings.ActLabel(slot), () => action()?.Label);
                Text(InboxPanel.Bindings.ActConfirm(slot), () => action()?.Confirm);
                Flag(InboxPanel.Bindings.ActDirect(slot), () => action() != null && !action().Used && string.IsNullOrWhiteSpace(action().Confirm));
                Flag(InboxPanel.Bindings.ActAsk(slot), () => action() != null && !action().Used && !string.IsNullOrWhiteSpace(action().Confirm));
            }
        }

        private void Text(string name, Func<string> read)
        {
            // Each read takes _inboxGate. Monitor locks are re-entrant, so the delegate can be
            // read by a thread that already holds the gate.
            _properties[name] = new DelegateStringProperty(name, () => { lock (_inboxGate) return read(); });
        }

        private void Flag(string name, Func<bool> read)
        {
            _properties[name] = new DelegateBoolProperty(name, () => { lock (_inboxGate) return read(); });
        }

        // ------------------------------------------------------------ panel commands

        private void Open(int id)
        {
            // Opening a message resets the clear state, so a code or error left from the previous
            // message does not carry over. The inbox is saved only when MarkRead reports a change.
            lock (_inboxGate)
            {
                _openId = id;
                _openCleared = false;
                _clearCode = string.Empty;
                _clearCodeError = string.Empty;
                if (_inbox.MarkRead(id)) SaveInbox();
            }
        }

        private void RunAction(int slot)
        {
            InboxAction action;
            lock (_inboxGate)
            {
                // With no open message, or when UseAction returns null, the press ends here with
                // nothing saved or noted.
                action = _openId.HasValue ? _inbox.UseAction(_openId.Value, slot) : null;
                if (action == null) return;
                SaveInbox();
            }
            EventInstance instance;
            // The event is raised after the lock is released, so whatever reacts to it does not
            // run while the inbox is locked. A null Event maps to the empty name, which never
            // matches because BuildTemplateMembers skips blank names. The match ignores case.
            var raised = _events.TryGetValue(action.Event ?? string.Empty, out instance) && ((DynamicEvent)instance).Raise();
            Note("Button '" + action.Label + "' pressed" + (raised ? "." : "; nothing in Crestron Home is listening for its event."), action.Event);
        }

        private void ClearOpen()
        {
            lock (_inboxGate)
            {
                var message = _openId.HasValue ? _inbox.Find(_openId.Value) : null;
                if (message == null) return;
                // While the guard is locked, a protected message is refused before any attempt is
                // made, so the attempt is not counted either.
                if (message.Protected && _codeGuard.Locked)
                {
                    _clearCodeError = ClearCodeGuard.LockedMessage;
                    return;
                }
                var outcome = _inbox.Clear(message.Id, _clearCode, _settings.Inbox.ClearCode);
                // Only attempts on protected messages count toward the lock. Clearing an
                // unprotected message leaves the tries untouched.
                if (message.Protected) _codeGuard.Count(outcome);
                switch (outcome)
                {
                    case ClearOutcome.Cleared:
                        _openCleared = true;
                        _clearCode = string.Empty;
                        _clearCodeError = string.Empty;
                        SaveInbox();
                        break;
                    case ClearOutcome.WrongCode:
                        // If this wrong code used up the last try, the lock message is shown
                        // instead of the number of tries left.
                        _clearCodeError = _codeGuard.Locked ? ClearCodeGuard.LockedMessage : ClearCodeGuard.WrongCodeMessage(_codeGuard.TriesLeft);
                        break;
                    case ClearOutcome.NeedsCode:
                        _clearCodeError = "Enter the code to clear this message.";
                        break;
                }
            }
        }

        // ------------------------------------------------------------ programming

        /// <summary>
        /// An event for every button event the templates name, and a command that sends each
        /// template, made again whenever the settings are saved.
        /// </summary>
        private void BuildTemplateMembers()
        {
            // Reads _settings once, so a concurrent SaveConfig cannot mix two versions of the
            // settings into one build. Event names are trimmed and compared without case, so "Door
            // " and "door" give a single event named after the first spelling found. Templates
            // with no Actions add no events.
            var settings = _settings;
            var events = new Dictionary<string, EventInstance>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in settings.Templates.SelectMany(t => t.Actions ?? new List<Sellevan.Notifications.Engine.Settings.TemplateAction>())
                         .Select(a => a.Event).Where(e => !string.IsNullOrWhiteSpace(e)).Select(e => e.Trim()))
            {
                if (!events.ContainsKey(name)) events[name] = new DynamicEvent(name, name);
            }

            var commands = new Dictionary<string, CommandInstance>();
            // Templates with a blank id get no command. Two templates with the same id leave only
            // the later one's command.
            foreach (var template in settings.Templates.Where(t => !string.IsNullOrWhiteSpace(t.Id)))
            {
                var id = TemplateCommandPrefix + template.Id;
                var templateId = template.Id;
                commands[id] = new DynamicCommand(id, "Send " + (template.Name ?? template.Id), args => SendTemplate(templateId), null, true);
            }
            // Both dictionaries are assigned only once they are complete.
            _events = events;
            _templateCommands = commands;
        }

        /// <summary>
        /// Failures are thrown, so the programming that ran the command sees them. The licence
        /// refusal is noted in the event log before it is thrown. Accept makes the inbox and outbox
        /// entries.
        /// </summary>
        private void SendTemplate(string templateId)
        {
            var settings = _settings;
            var template = DeliveryPlanner.FindTemplate(settings, templateId);
            if (template == null) throw new InvalidOperationException("There is no template " + templateId + ".");
            var what = "Crestron Home: template '" + (template.Name ?? template.Id).Trim() + "'";
            if (!Licensed)
            {
                Note(what + " refused: the driver is not licensed.");
                throw new InvalidOperationException("The driver is not licensed.");
            }
            Accept(DeliveryPlanner.ForTemplate(settings, template, new TemplateContext { Room = _room, Now = DateTime.Now }), what);
        }
    }
}
