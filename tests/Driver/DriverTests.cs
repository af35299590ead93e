/*
 * End-to-end tests of the notifications driver running inside its host. Each test takes a fresh id
 * and prepares the driver's folder with settings, inbox and auth files. It then starts the driver
 * either as a full DriverController through the entry point or as a bare NotificationsEntity. HTTP
 * tests sign in through auth/login and replay the session cookie on the versioned setup routes.
 * Delivery tests point endpoints at a loopback Receiver and poll with SpinWait until the
 * background sends arrive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sellevan.Chome.Notifications;
using Sellevan.Chome.Notifications.Cws;
using Sellevan.Crestron.Cws;
using Sellevan.Cws.Auth;
using Sellevan.Notifications.Engine.Api;
using Sellevan.Notifications.Engine.Delivery;
using Sellevan.Notifications.Engine.Inbox;
using Sellevan.Notifications.Engine.Messages;
using Sellevan.Notifications.Engine.Settings;
using Xunit;

namespace Tests.Driver
{
    public class DriverTests
    {
        /// <summary>
        /// Ids are Host.Run plus six hex characters of a new GUID, so tests in one run get distinct
        /// folders and route names.
        /// </summary>
        internal static string NewId()
        {
            return Host.Run + Guid.NewGuid().ToString("N").Substring(0, 6);
        }

        /// <summary>The driver's own folder, with files written there before it starts.</summary>
        internal static string Folder(string id, NotificationSettings settings = null, InboxState inbox = null)
        {
            // Must run before Start or StartEntity, because the driver reads these files when it
            // starts. With no settings or inbox passed, existing files are left as they are, which
            // is how the restart check reuses it just to get the path.
            var folder = Path.Combine(Host.Root, "user/Data/ThirdParty/SELLEVAN/notifications-" + id);
            Directory.CreateDirectory(folder);
            if (settings != null) File.WriteAllText(Path.Combine(folder, "settings.json"), JsonConvert.SerializeObject(settings));
            if (inbox != null) File.WriteAllText(Path.Combine(folder, "inbox.json"), JsonConvert.SerializeObject(inbox));
            // Security settings that allow plain HTTP are saved under the same notifications-id
            // name, so the tests can reach the driver over http.
            new SecuritySettings { AllowHttp = true }.Save(SecuritySettings.PathFor(CwsController.AuthFolder, "notifications-" + id));
            return folder;
        }

        internal static DriverController Start(string id, string key = "")
        {
            // The key goes in through Configure; the default empty key leaves the driver
            // unlicensed, which the setup-route test relies on.
            var controller = new NotificationsEntryPoint().CreateDriverControllerInstance(new DriverControllerCreationArgs(id, "Hall"));
            controller.Configure(new Dictionary<string, string> { [NotificationsEntity.LicenceKeySetting] = key });
            return controller;
        }

        internal static NotificationsEntity StartEntity(string id)
        {
            var args = new DriverControllerCreationArgs(id, "Hall");
            // Builds the entity directly, with resources from the entry point type and an empty
            // configuration, so tests can call Accept, GetConfig and SaveConfig without going
            // through HTTP.
            var entity = new NotificationsEntity(args, DriverImplementationResources.FromCreationArgs(args, typeof(NotificationsEntryPoint)));
            entity.ApplyConfiguration(new Dictionary<string, string>());
            return entity;
        }

        private static string SignIn(string id)
        {
            // Takes the first Set-Cookie header and keeps only the name=value part before the
            // first semicolon, dropping its attributes, so it can be sent back as the session
            // cookie.
            var login = Host.Send("POST", Host.Url("notifications-" + id, "auth/login"), "{\"user\":\"" + Host.Admin + "\",\"password\":\"right\"}");
            return login.Headers.GetValues("Set-Cookie").First().Split(';')[0];
        }

        private static NotificationSettings WithHook(Receiver receiver)
        {
            // There are two endpoints on the receiver: a default-kind one at /hook and an ntfy one
            // at /topic. The door template targets only hook, and the inbox clear code is set for
            // clear tests.
            return new NotificationSettings
            {
                Endpoints =
                {
                    new Endpoint { Id = "hook", Name = "Hook", Url = receiver.Url + "hook" },
                    new Endpoint { Id = "topic", Name = "Topic", Kind = "ntfy", Url = receiver.Url + "topic" }
                },
                Templates = { new Template { Id = "door", Name = "Door", Subject = "Door in {room}", EndpointIds = { "hook" } } },
                Inbox = { ClearCode = "1234" }
            };
        }

        [Fact]
        public void Job_StartsUnlicensed_ServesSetupRoutes_AndKeepsSettingsOverARestart()
        {
            var id = NewId();
            Folder(id);
            Start(id);
            var path = "notifications-" + id;
            var setup = "SELLEVAN.Notifications/2/";
            var cookie = SignIn(id);
            // call sends with the session cookie and parses the JSON reply, whose status and data
            // fields are read below.
            Func<string, string, string, JObject> call = (method, route, body) =>
                JObject.Parse(Host.Send(method, Host.Url(path, setup + route), body, cookie).Text());

            Assert.False((bool)call("GET", "status", null)["data"]["Licensed"]);
            // Without the cookie the same route answers 401.
            Assert.Equal(401, (int)Host.Send("GET", Host.Url(path, setup + "config")).StatusCode);
            // An invalid email makes the whole save fail. The valid save echoes the SMTP password
            // back as eight asterisks, not in clear.
            var bad = call("PUT", "config", "{\"Recipients\":[{\"Id\":\"ann\",\"Name\":\"Ann\",\"Email\":\"nope\"}]}");
            Assert.Equal("fail", (string)bad["status"]);
            var good = call("PUT", "config", "{\"Smtp\":{\"Host\":\"127.0.0.1\",\"FromAddress\":\"h@x.test\",\"Password\":\"pw\"},\"Recipients\":[{\"Id\":\"ann\",\"Name\":\"Ann\",\"Email\":\"ann@x.test\"}]}");
            Assert.Equal("********", (string)good["data"]["Smtp"]["Password"]);
            call("PUT", "tile", "{\"SortByLevel\":true}");
            // Two tokens are issued in turn. The first is refused with 401, so a new token
            // replaces the old one. The second passes authentication but gets 402 because the
            // driver is unlicensed.
            var first = (string)call("POST", "token", "")["data"]["SendToken"];
            var second = (string)call("POST", "token", "")["data"]["SendToken"];
            Assert.Equal(401, (int)Host.Send("GET", Host.Url(path, "send?token=" + first + "&subject=hi")).StatusCode);
            Assert.Equal(402, (int)Host.Send("GET", Host.Url(path, "send?token=" + second + "&subject=hi")).StatusCode);
            Assert.Equal("unlicensed", (string)JObject.Parse(Host.Send("GET", Host.Url(path, "health")).Text())["data"]["State"]);

            // A second controller for the same id reads the saved files back, showing that the
            // tile setting and the recipient survive a restart.
            var restarted = new NotificationsEntryPoint().CreateDriverControllerInstance(new DriverControllerCreationArgs(id, "Hall"));
            Assert.Equal("true", restarted.GetProperty("sortByLevel").ToString());
            Assert.Contains("\"ann\"", File.ReadAllText(Path.Combine(Folder(id), "settings.json")));
        }

        [Fact]
        public void Accept_DeliversToWebhookAndNtfy_KeepsInInbox_AndRetriesAFailingDestination()
        {
            var receiver = new Receiver();
            var id = NewId();
            Folder(id, WithHook(receiver));
            var entity = StartEntity(id);
            var message = new Message { Subject = "Water leak", Body = "Under the sink", Level = MessageLevel.Warning };
            // A message with no channels is planned onto both endpoints, so two deliveries are
            // queued, and it is also kept in the inbox.
            var answer = entity.Accept(DeliveryPlanner.ForMessage(entity.Settings, message), "test");
            Assert.Equal(2, answer.Queued);
            Assert.True(answer.KeptInInbox);
            Assert.True(SpinWait.SpinUntil(() => receiver.Requests.Count == 2, TimeSpan.FromSeconds(20)));
            // The webhook body is JSON with the subject and the room from the creation args. The
            // ntfy request carries the subject in the Title header and the body as plain text,
            // matching Receiver's recorded format.
            Assert.Contains(receiver.Requests, r => r.StartsWith("/hook") && r.Contains("\"subject\":\"Water leak\"") && r.Contains("\"room\":\"Hall\""));
            Assert.Contains(receiver.Requests, r => r == "/topic Water leak Under the sink");
            Assert.Equal("Water leak", entity.GetInbox().Messages.Single().Subject);
            Assert.True(SpinWait.SpinUntil(() => entity.GetSendLog().Log.Count(e => e.Outcome == "sent") == 2, TimeSpan.FromSeconds(5)));

            // From here the receiver answers 503. The hook-only message fails, is logged as
            // retrying and stays pending at attempt 2.
            receiver.Status = 503;
            entity.Accept(DeliveryPlanner.ForMessage(entity.Settings, new Message { Subject = "Again", Channels = { "hook" } }), "retry");
            Assert.True(SpinWait.SpinUntil(() => entity.GetSendLog().Log.Any(e => e.Outcome == "retrying"), TimeSpan.FromSeconds(20)));
            var pending = entity.GetSendLog().Pending.Single();
            Assert.Equal(2, pending.Attempt);
            entity.Dispose();
        }

        [Fact]
        public void SaveConfig_KeepsAMaskedSecret_AndRefusesAnInvalidOne()
        {
            var id = NewId();
            var settings = WithHook(new Receiver());
            settings.Endpoints[0].Token = "secret-token";
            Folder(id, settings);
            var entity = StartEntity(id);
            // GetConfig hides the token behind SecretMasking.Placeholder. Saving that masked copy
            // back must keep the stored token rather than write the placeholder.
            var masked = entity.GetConfig();
            Assert.Equal(SecretMasking.Placeholder, masked.Endpoints[0].Token);
            var api = new NotificationsApi(entity, new NewtonsoftCodec(), "");
            // A request with a null method is expected to be answered with 200 on both routes.
            Assert.Equal(200, api.Handle("tile", new ApiRequest { Method = null }).StatusCode);
            Assert.Equal(200, api.Handle("config", new ApiRequest { Method = null }).StatusCode);
            masked.RepeatWindowMinutes = 5;
            // SaveConfig returns a list of errors, and an empty list means saved. The later
            // negative window is rejected and the earlier value of 5 stays.
            Assert.Empty(entity.SaveConfig(masked));
            Assert.Equal("secret-token", entity.Settings.Endpoints[0].Token);
            var invalid = entity.GetConfig();
            invalid.RepeatWindowMinutes = -1;
            Assert.NotEmpty(entity.SaveConfig(invalid));
            Assert.Equal(5, entity.Settings.RepeatWindowMinutes);
            entity.Dispose();
        }

        [Fact]
        public void Standby_RefusesConfigWhileVersionAnswers()
        {
            var id = NewId();
            Folder(id);
            // A key that cannot be checked puts the driver in standby. Config is refused with 409
            // and a could-not-be-reached message, while the version route still answers 200.
            Start(id, "PRO-NOT-CHECKABLE-1234");
            var cookie = SignIn(id);
            var path = "notifications-" + id;
            var config = Host.Send("GET", Host.Url(path, "SELLEVAN.Notifications/2/config"), null, cookie);
            Assert.Equal(409, (int)config.StatusCode);
            Assert.Contains("could not be reached", config.Text());
            Assert.Equal(200, (int)Host.Send("GET", Host.Url(path, "SELLEVAN.Notifications/2/version"), null, cookie).StatusCode);
        }
    }
}
