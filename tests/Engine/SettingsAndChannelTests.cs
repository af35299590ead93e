/*
 * Tests the settings helpers and the per-channel builders one function at a time, feeding in known
 * inputs and asserting on the strings, JSON, headers or parsed answers that come back. The
 * settings cases start from SendRouteTests.Settings, a known valid object. The channel cases build
 * webhook, ntfy, Pushover, SendGrid and email requests from a Message and a TemplateContext. They
 * then parse the response side and check which failures count as retryable. The last cases cover
 * JSON quoting and the inbox panel markup built from an InboxStore.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Sellevan.Notifications.Engine.Api;
using Sellevan.Notifications.Engine.Channels;
using Sellevan.Notifications.Engine.Inbox;
using Sellevan.Notifications.Engine.Json;
using Sellevan.Notifications.Engine.Messages;
using Sellevan.Notifications.Engine.Settings;
using Xunit;

namespace Tests.Engine
{
    public class SettingsTests
    {
        [Fact]
        public void Validator_ReportsEachProblem()
        {
            Assert.Empty(SettingsValidator.Validate(SendRouteTests.Settings()));
            var bad = SendRouteTests.Settings();
            // Four separate faults go in at once, and the validator is expected to report each of
            // them rather than stop at the first; the new recipient's id contains a space and its
            // name is empty.
            bad.SendToken = "short";
            bad.RepeatWindowMinutes = 2000;
            bad.Recipients.Add(new Recipient { Id = "a b", Name = "", Email = "nope" });
            var problems = SettingsValidator.Validate(bad);
            Assert.Contains(problems, p => p.Contains("send token"));
            Assert.Contains(problems, p => p.Contains("repeat window"));
            Assert.Contains(problems, p => p.Contains("needs a name"));
            Assert.Contains(problems, p => p.Contains("unusable id"));
        }

        [Fact]
        public void Mask_ThenMerge_KeepsStoredSecrets()
        {
            var stored = SendRouteTests.Settings();
            stored.Smtp.Password = "pw";
            stored.Endpoints[0].Token = "tok";
            stored.Endpoints[0].Headers.Add(new Header { Name = "X-Api-Key", Value = "secret" });
            stored.Endpoints[0].Headers.Add(new Header { Name = "Accept", Value = "text/plain" });
            // Mask returns a copy that holds SecretMasking.Placeholder for the SMTP password, the
            // send token and the API key header. An ordinary header such as Accept keeps its
            // value, and the stored object keeps "pw".
            var masked = SecretMasking.Mask(stored);
            Assert.Equal(SecretMasking.Placeholder, masked.Smtp.Password);
            Assert.Equal(SecretMasking.Placeholder, masked.SendToken);
            Assert.Equal(SecretMasking.Placeholder, masked.Endpoints[0].Headers[0].Value);
            Assert.Equal("text/plain", masked.Endpoints[0].Headers[1].Value);
            Assert.Equal("pw", stored.Smtp.Password);
            // MergeSecrets copies the stored password, send token, endpoint token and header value
            // back into the masked copy, so settings that went out masked and come back unchanged
            // keep their secrets.
            SecretMasking.MergeSecrets(masked, stored);
            Assert.Equal("pw", masked.Smtp.Password);
            Assert.Equal(stored.SendToken, masked.SendToken);
            Assert.Equal("tok", masked.Endpoints[0].Token);
            Assert.Equal("secret", masked.Endpoints[0].Headers[0].Value);
        }
    }

    public class TemplateAndChannelTests
    {
        [Fact]
        public void Expander_EncodesValuesBeforePlacing_InOnePass()
        {
            // The room value looks like a placeholder, and q holds a character that needs URL
            // encoding.
            var context = new TemplateContext { Room = "{time}", Variables = { ["q"] = "a&b" } };
            // The encoder runs on each substituted value and the result is not scanned again, so
            // the room's "{time}" stays literal and "a&b" becomes "a%26b"; a variable with no
            // value becomes an empty string.
            Assert.Equal("{time}-a%26b-", TemplateExpander.Expand("{room}-{var:q}-{var:none}", context, v => v == "{time}" ? v : Uri.EscapeDataString(v)));
            // Unknown names and braces with a space inside are left exactly as written.
            Assert.Equal("{unknown} { x}", TemplateExpander.Expand("{unknown} { x}", context));
        }

        [Fact]
        public void OpenApi_IsJson_ListingTemplatesAndDestinations()
        {
            // Build takes the settings, a base URL and a version string and returns JSON text; the
            // version lands in info.version, and the template name, the endpoint id and the
            // template's variable name all appear in it.
            var doc = JObject.Parse(OpenApiBuilder.Build(SendRouteTests.Settings(), "http://127.0.0.1/cws/x/", "2.0"));
            var text = doc.ToString();
            Assert.Equal("2.0", (string)doc["info"]["version"]);
            Assert.Contains("\"Door\"", text);
            Assert.Contains("\"hook\"", text);
            Assert.Contains("which", text);
        }

        [Fact]
        public void Webhook_JsonEscapesValues_AndNtfySetsHeaders()
        {
            var message = new Message { Subject = "Say \"hi\"", Body = "", Level = MessageLevel.Warning, Link = "https://x.test" };
            // ForMessage fills the context from the message, with Hall as the room.
            var context = TemplateContext.ForMessage(message, "Hall", DateTime.Now);
            // The {room} placeholder in the endpoint URL is expanded, and the quoted subject comes
            // through as valid JSON in the body.
            var hook = Webhook.Build(new Endpoint { Url = "http://127.0.0.1/h?r={room}" }, message, context);
            Assert.Equal("Say \"hi\"", (string)JObject.Parse(hook.Body)["subject"]);
            Assert.Equal("http://127.0.0.1/h?r=Hall", hook.Url);
            // Even with a text/plain content type, the body is still JSON that parses back to the
            // same subject.
            var plain = Webhook.Build(new Endpoint { Url = "http://127.0.0.1/h", ContentType = "text/plain" }, message, context);
            Assert.Equal("Say \"hi\"", (string)JObject.Parse(plain.Body)["subject"]);
            // With an empty body, ntfy sends the subject as the message text and leaves Title
            // unset; Warning maps to priority 4, the link goes in Click, and the token becomes a
            // bearer Authorization header.
            var ntfy = Ntfy.Build(new Endpoint { Url = "http://127.0.0.1/t", Token = "t" }, message);
            Assert.Equal("Say \"hi\"", ntfy.Body);
            Assert.Null(ntfy.Header("Title"));
            Assert.Equal("4", ntfy.Header("Priority"));
            Assert.Equal("https://x.test", ntfy.Header("Click"));
            Assert.Equal("Bearer t", ntfy.Header("Authorization"));
            // Header text outside ASCII is written as a UTF-8 base64 encoded word, which keeps the
            // header value ASCII.
            Assert.Equal("=?UTF-8?B?Q2Fmw6k=?=", Ntfy.HeaderText("Café"));
        }

        [Fact]
        public void Pushover_FormAndAnswers()
        {
            var settings = new PushoverSettings { AppToken = "app" };
            // An empty user key is rejected with an ArgumentException.
            Assert.Throws<ArgumentException>(() => Pushover.BuildForm(settings, "", new Message()));
            // A requested priority of 9 comes out as 2 in the form.
            var form = Pushover.BuildForm(settings, "user", new Message { Subject = "s", Body = "b", PushoverPriority = 9 });
            Assert.Equal("2", form.First(f => f.Key == "priority").Value);
            // The third argument is the remaining-count text, parsed to 42; a status of 1 with a
            // receipt counts as success.
            var ok = Pushover.ParseResponse(200, "{\"status\":1,\"receipt\":\"r1\"}", "42");
            Assert.True(ok.Ok);
            Assert.Equal("r1", ok.Receipt);
            Assert.Equal(42, ok.Remaining);
            // A 400 with status 0 is not retryable and keeps the service's error text in Detail,
            // while a 503 with an empty body is retryable.
            var refused = Pushover.ParseResponse(400, "{\"status\":0,\"errors\":[\"user key is invalid\"]}", null);
            Assert.False(refused.Retryable);
            Assert.Contains("user key is invalid", refused.Detail);
            Assert.True(Pushover.ParseResponse(503, "", null).Retryable);
        }

        [Fact]
        public void SendGridAndEmail_BuildAndRead()
        {
            // The line break in the subject becomes one space, so the subject stays on a single
            // line, and the text body opens with a greeting that uses the recipient name.
            var content = EmailContent.Build(new Message { Subject = "a\r\nb", Body = "text", Link = "https://x.test" }, "Ann");
            Assert.Equal("a b", content.Subject);
            Assert.StartsWith("Hello Ann,", content.TextBody);
            // The recipient address goes in the first personalization's first to entry, and the
            // API key goes in a bearer Authorization header.
            var spec = SendGrid.Build(new SendGridSettings { ApiKey = "k", FromAddress = "f@x.test" }, "ann@x.test", "Ann", content);
            Assert.Equal("ann@x.test", (string)JObject.Parse(spec.Body)["personalizations"][0]["to"][0]["email"]);
            Assert.Equal("Bearer k", spec.Header("Authorization"));
            // Read reports through out parameters: a 401 is neither success nor retryable and its
            // detail carries the error message, while a 502 with an empty body is retryable.
            SendGrid.Read(401, "{\"errors\":[{\"message\":\"bad key\"}]}", out var ok, out var detail, out var retry);
            Assert.False(ok || retry);
            Assert.Contains("bad key", detail);
            SendGrid.Read(502, "", out ok, out detail, out retry);
            Assert.True(retry);
        }

        [Fact]
        public void JsonText_EscapesControlsAndSeparators()
        {
            Assert.Equal("\"a\\\"b\\\\c\\n\\u0001\\u2028\"", JsonText.Quote("a\"b\\c\n\u0001\u2028"));
            // Escape treats null as an empty string.
            Assert.Equal("", JsonText.Escape(null));
        }

        [Fact]
        public void InboxPanel_HasNoDuplicateIds()
        {
            var store = new InboxStore();
            // The five messages share one action label and event, so the panel must keep its ids
            // distinct even though the action text repeats.
            for (var i = 0; i < 5; i++) store.Add(new Message { Subject = "m" + i, Actions = { new MessageAction { Label = "Go", Event = "Go" } } }, DateTime.Now, 50);
            var xml = InboxPanel.Build(new InboxPanelModel { Licensed = false, Messages = store.Messages });
            // DuplicateIds finds nothing, and the markup contains the command that opens the first
            // message; XDocument.Parse throws if the markup is not well-formed XML.
            Assert.Empty(InboxPanel.DuplicateIds(xml));
            Assert.Contains(InboxPanel.Commands.Open(store.Messages[0].Id), xml);
            System.Xml.Linq.XDocument.Parse(xml);
        }
    }
}
