/*
 * Drives the send route's decision step and the delivery planner directly, with no HTTP server,
 * and asserts on the decision or plan they return. SendRouteTests builds settings with one webhook
 * endpoint and one template. It turns each query string into a GET request and passes it to
 * SendRoute.Decide with a licence flag, a JSON codec and a fixed clock. DeliveryPlannerTests gives
 * DeliveryPlanner.ForMessage three recipients and one ntfy endpoint. It checks which destinations
 * a message reaches and which notes explain the ones that were skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sellevan.Chome.Notifications.Cws;
using Sellevan.Notifications.Engine.Api;
using Sellevan.Notifications.Engine.Delivery;
using Sellevan.Notifications.Engine.Settings;
using Xunit;

namespace Tests.Engine
{
    public class SendRouteTests
    {
        private const string Token = "abcdefghijklmnop1234";
        private static readonly DateTime Now = new DateTime(2026, 3, 1, 12, 0, 0);

        /// <summary>
        /// SettingsTests expects this object to pass the validator with no problems, so any change
        /// here must keep it valid.
        /// </summary>
        internal static NotificationSettings Settings()
        {
            return new NotificationSettings
            {
                SendToken = Token,
                Endpoints = { new Endpoint { Id = "hook", Name = "Hook", Url = "http://127.0.0.1:9/x" } },
                Templates = { new Template { Id = "t1", Name = "Door", Subject = "Door {var:which} at {room}", EndpointIds = { "hook" } } },
            };
        }

        /// <summary>
        /// Wraps the query in a GET to /send and decides it against fresh settings on each call, so
        /// no test can leak changes into another; licensed defaults to true so only the licence
        /// check has to opt out.
        /// </summary>
        private static SendDecision Get(string query, bool licensed = true)
        {
            var request = new ApiRequest { Method = "GET", Query = QueryString.Parse("/send?" + query) };
            return SendRoute.Decide(request, Settings(), licensed, new NewtonsoftCodec(), Now);
        }

        [Fact]
        public void ChecksRunInOrder_MethodTokenLicenceSize()
        {
            // Each request fails one check while passing the ones before it, which pins the order:
            // a PUT with no query gets 405 before any token is read, and a wrong token with no
            // licence gets 401 rather than 402.
            Assert.Equal(405, SendRoute.Decide(new ApiRequest { Method = "PUT" }, Settings(), true, new NewtonsoftCodec(), Now).StatusCode);
            Assert.Equal(401, Get("token=wrong&subject=a", licensed: false).StatusCode);
            // A right token with no licence gets 402.
            Assert.Equal(402, Get("token=" + Token + "&subject=a", licensed: false).StatusCode);
            // A POST flagged as oversized is refused with 400 even with a valid token and licence.
            var big = new ApiRequest { Method = "POST", Query = QueryString.Parse("?token=" + Token), BodyTooLarge = true };
            Assert.Equal(400, SendRoute.Decide(big, Settings(), true, new NewtonsoftCodec(), Now).StatusCode);
        }

        [Fact]
        public void PostBody_ParsesOrIsRefused()
        {
            Func<string, SendDecision> post = body => SendRoute.Decide(
                new ApiRequest { Method = "POST", Query = QueryString.Parse("?token=" + Token), Body = body },
                Settings(), true, new NewtonsoftCodec(), Now);
            // Malformed JSON and an empty body are both refused, and the text "warning" in a good
            // body maps onto MessageLevel.Warning.
            Assert.Equal(400, post("{not json").StatusCode);
            Assert.Equal(400, post("").StatusCode);
            var ok = post("{\"subject\":\"Hi\",\"body\":\"There\",\"level\":\"warning\"}");
            Assert.True(ok.Ok);
            Assert.Equal(Sellevan.Notifications.Engine.Messages.MessageLevel.Warning, ok.Plan.Message.Level);
        }

        [Fact]
        public void Template_FillsVariablesAndNotesMissingOnes()
        {
            // template=door finds the template named Door even though its id is t1, so the lookup
            // matches the name regardless of case; {var:which} becomes front and {room} becomes
            // empty because no room is given, leaving "Door front at ".
            var ok = Get("token=" + Token + "&template=door&var.which=front");
            Assert.True(ok.Ok);
            Assert.Equal("Door front at ", ok.Plan.Message.Subject);
            // A missing variable does not fail the request; instead the plan carries a note that
            // names the placeholder.
            var missing = Get("token=" + Token + "&template=door");
            Assert.Contains(missing.Plan.Notes, n => n.Contains("{var:which}"));
            // A template cannot be combined with a subject, an unknown template name is refused,
            // and a variable one character over SendRoute.MaxVariableLength is refused.
            Assert.Equal(400, Get("token=" + Token + "&template=door&subject=x").StatusCode);
            Assert.Equal(400, Get("token=" + Token + "&template=nope").StatusCode);
            var longValue = new string('x', SendRoute.MaxVariableLength + 1);
            Assert.Equal(400, Get("token=" + Token + "&template=door&var.which=" + longValue).StatusCode);
        }

        [Fact]
        public void Message_ChannelAndLinkChecks()
        {
            // An unknown channel id fails the whole request, and the decision's Data lists the
            // unknown id.
            var unknown = Get("token=" + Token + "&subject=a&channels=hook,ghost");
            Assert.Equal(400, unknown.StatusCode);
            Assert.Contains("ghost", string.Join(" ", (IEnumerable<string>)unknown.Data));
            // The link must be http or https, and level and inbox accept only known words.
            Assert.Equal(400, Get("token=" + Token + "&subject=a&link=ftp://x").StatusCode);
            Assert.Equal(400, Get("token=" + Token + "&subject=a&level=loud").StatusCode);
            Assert.Equal(400, Get("token=" + Token + "&subject=a&inbox=maybe").StatusCode);
            // Channel ids match regardless of case, so HOOK selects the hook endpoint and yields
            // exactly one delivery.
            var ok = Get("token=" + Token + "&subject=a&channels=HOOK&link=https://x.test");
            Assert.True(ok.Ok);
            Assert.Single(ok.Plan.Deliveries);
        }
    }

    public class DeliveryPlannerTests
    {
        private static NotificationSettings Settings()
        {
            return new NotificationSettings
            {
                Smtp = { Host = "mail.test" },
                Recipients =
                {
                    new Recipient { Id = "ann", Name = "Ann", Email = "ann@x.test", MinLevel = "warning" },
                    new Recipient { Id = "bob", Name = "Bob", Email = "bob@x.test", PushoverKey = "k" },
                    new Recipient { Id = "cy", Name = "Cy", Email = "cy@x.test", Enabled = false },
                },
                Endpoints = { new Endpoint { Id = "ntfy1", Kind = "ntfy", Url = "http://127.0.0.1:9/t" } },
            };
        }

        private static Sellevan.Notifications.Engine.Messages.Message Msg(Sellevan.Notifications.Engine.Messages.MessageLevel level, params string[] channels)
        {
            return new Sellevan.Notifications.Engine.Messages.Message { Subject = "s", Level = level, Channels = channels.ToList() };
        }

        [Fact]
        public void LevelRouting_DisabledAndUnconfiguredChannels()
        {
            // With an Info message and no channels named, every enabled destination that accepts
            // Info is planned, recipients first and then endpoints.
            var plan = DeliveryPlanner.ForMessage(Settings(), Msg(Sellevan.Notifications.Engine.Messages.MessageLevel.Info));
            // Ann wants warnings and up; Cy is off; Pushover has no app token.
            Assert.Equal(new[] { "bob", "ntfy1" }, plan.Deliveries.Select(d => d.DestinationId));
            Assert.Equal(ChannelKind.Ntfy, plan.Deliveries[1].Channel);
            // A skipped destination leaves a note in the plan rather than causing an error.
            Assert.Contains(plan.Notes, n => n.StartsWith("Cy is turned off"));
            Assert.Contains(plan.Notes, n => n.StartsWith("Pushover is not set up"));
            // Raising the level to Warning lets ann in, so MinLevel works as a lower bound.
            var warning = DeliveryPlanner.ForMessage(Settings(), Msg(Sellevan.Notifications.Engine.Messages.MessageLevel.Warning));
            Assert.Contains(warning.Deliveries, d => d.DestinationId == "ann");
        }

        [Fact]
        public void ExplicitChannels_OnlyThoseNamed_AndOffStopsAll()
        {
            // Naming ann explicitly delivers to ann alone, even though an Info message is below
            // ann's warning minimum, and it drops bob and ntfy1.
            var plan = DeliveryPlanner.ForMessage(Settings(), Msg(Sellevan.Notifications.Engine.Messages.MessageLevel.Info, "ann"));
            Assert.Equal(new[] { "ann" }, plan.Deliveries.Select(d => d.DestinationId));
            var off = Settings();
            // Turning the whole settings object off refuses even a Critical message: the plan is
            // not allowed and lists no deliveries.
            off.Enabled = false;
            var stopped = DeliveryPlanner.ForMessage(off, Msg(Sellevan.Notifications.Engine.Messages.MessageLevel.Critical));
            Assert.False(stopped.Allowed);
            Assert.Empty(stopped.Deliveries);
        }
    }
}
