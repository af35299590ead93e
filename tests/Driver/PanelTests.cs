/*
 * Tests of the panel side of the driver. Driver() seeds a controller with three inbox messages:
 * the two oldest are protected, the oldest carries a Close action, and a clear code is set. The
 * tests drive it through RunCommand and read state back through GetProperty and CommandNames. The
 * last test uses a bare entity to show that template commands are refused while unlicensed but
 * deliver once planned directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Sellevan.Chome.Notifications;
using Sellevan.Notifications.Engine.Delivery;
using Sellevan.Notifications.Engine.Inbox;
using Sellevan.Notifications.Engine.Messages;
using Sellevan.Notifications.Engine.Settings;
using Xunit;

namespace Tests.Driver
{
    public class PanelTests
    {
        private static DriverController Driver()
        {
            var id = DriverTests.NewId();
            var settings = new NotificationSettings
            {
                Inbox = { ClearCode = "1234" },
                Templates = { new Template { Id = "door", Name = "Door", Subject = "Door", Actions = { new TemplateAction { Label = "Close", Event = "CloseDoor" } } } }
            };
            var now = DateTime.Now;
            // NextId is past the highest seeded id, so messages added later do not reuse ids 1 to
            // 3.
            var inbox = new InboxState
            {
                NextId = 4,
                Messages =
                {
                    new InboxMessage { Id = 1, Subject = "Gate open", Level = "warning", Time = now.AddMinutes(-3), Protected = true, Actions = { new InboxAction { Label = "Close", Event = "CloseDoor" } } },
                    new InboxMessage { Id = 2, Subject = "Wash done", Level = "info", Time = now.AddMinutes(-2), Protected = true },
                    new InboxMessage { Id = 3, Subject = "Heater on", Level = "info", Time = now.AddMinutes(-1) }
                }
            };
            DriverTests.Folder(id, settings, inbox);
            return DriverTests.Start(id);
        }

        private static DriverEntityCommandResult Run(DriverController controller, string command, string value = null)
        {
            // Commands that take input get it under the key value; the others get null parameters.
            return controller.RunCommand(command, value == null ? null : new Dictionary<string, DriverEntityValue> { ["value"] = new DriverEntityValue(value) });
        }

        [Fact]
        public void Job_OpenARow_RunItsButton_RaisesTheEvent()
        {
            var controller = Driver();
            // The generated UI definition must not repeat any element id.
            Assert.Empty(InboxPanel.DuplicateIds(controller.GetUiDefinition()));
            var raised = new List<string>();
            // The first handler is unsubscribed straight away, so only the second one should see
            // CloseDoor; this checks that removing one handler leaves the other in place.
            var unsubscribeOlder = controller.Subscribe("CloseDoor", e => { });
            controller.Subscribe("CloseDoor", e => raised.Add(e.Id));
            unsubscribeOlder();

            // open1 loads message 1 into the detail properties. The level shows as a capitalised
            // prefix in the meta line, and its action is marked as runnable. Opening the message
            // leaves 2 of the 3 unread.
            Assert.Equal(DriverEntityCommandResult.Completed, Run(controller, "open1"));
            Assert.Equal("Gate open", controller.GetProperty("openSubject").ToString());
            Assert.StartsWith("Warning, ", controller.GetProperty("openMeta").ToString());
            Assert.Equal("true", controller.GetProperty("act1Direct").ToString());
            Assert.Equal("2 unread", controller.GetProperty("inboxStatus").ToString());

            // Running the action raises CloseDoor once and then marks it as used, so a second run
            // raises nothing.
            Run(controller, "runAct1");
            Assert.Equal(new[] { "CloseDoor" }, raised);
            Assert.Equal("false", controller.GetProperty("act1Direct").ToString());
            Run(controller, "runAct1");
            Assert.Single(raised);
        }

        [Fact]
        public void ClearOpen_ProtectedNeedsTheCode_AndFiveWrongCodesLock()
        {
            var controller = Driver();
            Run(controller, "open1");
            // A wrong code leaves WrongCodeMessage(4), that is 4 of 5 tries left. With the right
            // code the protected message clears and its open1 command disappears.
            Run(controller, "clearCode", "0000");
            Run(controller, "clearOpen");
            Assert.Equal(ClearCodeGuard.WrongCodeMessage(4), controller.GetProperty("clearCodeError").ToString());
            Run(controller, "clearCode", "1234");
            Run(controller, "clearOpen");
            Assert.Equal("true", controller.GetProperty("openCleared").ToString());
            Assert.DoesNotContain("open1", controller.CommandNames);

            Run(controller, "open2");
            Run(controller, "clearCode", "9999");
            // MaxWrongCodes wrong attempts lock the guard, so even the right code is then refused
            // with LockedMessage and message 2 stays.
            for (var i = 0; i < ClearCodeGuard.MaxWrongCodes; i++) Run(controller, "clearOpen");
            Run(controller, "clearCode", "1234");
            Run(controller, "clearOpen");
            Assert.Equal(ClearCodeGuard.LockedMessage, controller.GetProperty("clearCodeError").ToString());
            Assert.Contains("open2", controller.CommandNames);

            // clearAll removes only the unprotected message 3; protected message 2 remains as the
            // only open command.
            Run(controller, "clearAll");
            Assert.Equal(new[] { "open2" }, controller.CommandNames.Where(c => c.StartsWith("open")));
        }

        [Fact]
        public void TemplateCommand_RefusedUnlicensed_AndBehindTheCheckSendsWithTheRoom()
        {
            var receiver = new Receiver();
            // A bare entity with empty configuration is unlicensed. Each template gets a command
            // named sendTemplate plus the template id.
            var entity = DriverTests.StartEntity(DriverTests.NewId());
            var settings = entity.GetConfig();
            settings.Endpoints.Add(new Endpoint { Id = "hook", Name = "Hook", Url = receiver.Url + "hook" });
            settings.Templates.Add(new Template { Id = "door", Name = "Door", Subject = "Door in {room}", EndpointIds = { "hook" } });
            Assert.Empty(entity.SaveConfig(settings));

            var result = DriverEntityCommandResult.Completed;
            entity.Commands["sendTemplatedoor"].Execute(entity, null, null, r => result = r);
            // The command reports Failure, logs a refusal naming the template, and puts nothing in
            // the inbox.
            Assert.Equal(DriverEntityCommandResult.Failure, result);
            Assert.Contains(entity.GetEventLog(), e => e.Event == "Crestron Home: template 'Door' refused: the driver is not licensed.");
            Assert.Empty(entity.GetInbox().Messages);

            var template = DeliveryPlanner.FindTemplate(entity.Settings, "door");
            // Planning and accepting directly bypasses the licence check and shows that {room} in
            // the subject is filled from the context.
            entity.Accept(DeliveryPlanner.ForTemplate(entity.Settings, template, new TemplateContext { Room = "Hall" }), "template");
            Assert.True(SpinWait.SpinUntil(() => receiver.Requests.Any(r => r.Contains("Door in Hall")), TimeSpan.FromSeconds(20)));
            entity.Dispose();
        }
    }
}
