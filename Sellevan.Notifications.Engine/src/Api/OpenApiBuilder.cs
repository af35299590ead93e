/*
 * Produces an OpenAPI 3.0.3 JSON document for the single send path, filled in from the current
 * settings so that template names, destination ids, levels and template variables appear as enums,
 * parameters and examples. Build normalises the settings and gathers those lists once, then writes
 * the whole document through one JsonText chain. Get and Post fill the /send path item, Components
 * adds the shared schemas, and both operations reuse Responses and Response. Every helper writes
 * into the same writer and relies on its caller having opened the right object or array, so the
 * order of calls decides the nesting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Sellevan.Notifications.Engine.Json;
using Sellevan.Notifications.Engine.Messages;
using Sellevan.Notifications.Engine.Settings;

namespace Sellevan.Notifications.Engine.Api
{
    /// <summary>
    /// Builds the OpenAPI description of this system's SELLEVAN Notifications API from the
    /// driver's setup -- the recipients, destinations and templates actually configured
    /// here. An automated caller reads it once and knows what it may send.
    /// </summary>
    public static class OpenApiBuilder
    {
        /// <summary>Where messages are sent.</summary>
        public const string SendPath = "/send";

        /// <summary>
        /// Returns the finished document as a string. The closing order matters: after Get and
        /// Post, two EndObject calls close the /send path item and then paths, Components is
        /// written as a sibling of paths, and the last EndObject closes the root.
        /// </summary>
        public static string Build(NotificationSettings settings, string serverUrl, string driverVersion)
        {
            // Normalised first, so the lists below come from the same shape of settings that
            // SendRoute.Decide checks requests against.
            settings = SettingsNormaliser.Normalise(settings);
            // Templates with blank names are dropped here, so they get no enum entry and no
            // example, and their variables are never collected.
            var templates = settings.Templates.Where(t => !string.IsNullOrWhiteSpace(t.Name)).ToList();
            var templateNames = templates.Select(t => t.Name.Trim()).ToList();
            // Recipient ids come before endpoint ids. Repeats are left in here, because Enum
            // removes exact repeats when it writes the list.
            var destinationIds = settings.Recipients.Select(r => r.Id)
                .Concat(settings.Endpoints.Select(e => e.Id))
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .ToList();
            // Gathers the variables of all templates, drops repeats without regard to case while
            // keeping the first spelling seen, then sorts them. Each one becomes its own
            // var.<name> query parameter on GET.
            var variables = templates.SelectMany(VariablesOf).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(v => v).ToList();

            // The version falls back to "1.0.0" when driverVersion is blank. A null serverUrl
            // becomes an empty string, and trailing slashes are removed from the url.
            var json = new JsonText().BeginObject()
                .Property("openapi", "3.0.3")
                .Name("info").BeginObject()
                    .Property("title", "SELLEVAN Notifications")
                    .Property("version", string.IsNullOrWhiteSpace(driverVersion) ? "1.0.0" : driverVersion)
                    .Property("description",
                        "Send a message through this Crestron Home system's SELLEVAN Notifications driver: to its " +
                        "inbox tile, and to the email, Pushover, webhook and ntfy destinations set up in it. " +
                        "Send a saved template by name, or a message of your own. Built from the driver's " +
                        "current setup.")
                .EndObject()
                .Name("servers").BeginArray()
                    .BeginObject().Property("url", (serverUrl ?? string.Empty).TrimEnd('/')).EndObject()
                .EndArray()
                .Name("paths").BeginObject()
                    .Name(SendPath).BeginObject();
            Get(json, settings, templateNames, destinationIds, variables);
            Post(json, settings, templates);
            json.EndObject().EndObject();
            // Components is called only after /send and paths are closed, so its object lands at
            // the root beside paths.
            Components(json, templateNames, destinationIds);
            json.EndObject();
            return json.ToString();
        }

        /// <summary>The variables a template's text uses: {var:name}.</summary>
        public static IEnumerable<string> VariablesOf(Template template)
        {
            // Non-empty fields are joined with newlines. The pattern cannot match a newline, so a
            // placeholder is never matched across two fields.
            var text = string.Join("\n", new[] { template.Subject, template.Body, template.Link, template.LinkTitle, template.Tag }
                .Where(s => !string.IsNullOrEmpty(s)));
            // Yields names in order of appearance, repeats included: "{var:door} is open,
            // {var:door}" gives "door" twice, so every caller removes repeats itself.
            return VariablePattern.Matches(text).Cast<Match>().Select(m => m.Groups["name"].Value);
        }

        /// <summary>
        /// Writes the GET operation, in which every input is a query parameter, with token first.
        /// </summary>
        private static void Get(JsonText json, NotificationSettings settings, List<string> templates, List<string> destinations, List<string> variables)
        {
            json.Name("get").BeginObject()
                .Property("operationId", "sendByGet")
                .Property("summary", "Send a message (query string)")
                .Property("description", "For devices that can only call a URL. Give a template, or a subject and/or body.")
                .Name("parameters").BeginArray();
            TokenParameter(json, settings);
            // The template enum is written only when at least one template exists, because null
            // suppresses it. The example is the first template's trimmed name, and it is left out
            // when there are none.
            QueryParameter(json, "template", "A saved template's name.", templates.Count > 0 ? templates : null, templates.FirstOrDefault());
            QueryParameter(json, "subject", "The heading.", null, null);
            QueryParameter(json, "body", "The text.", null, null);
            QueryParameter(json, "level", "How important it is. Defaults to info.", MessageLevels.Names.ToList(), null);
            QueryParameter(json, "channels", "Comma-separated recipient or destination ids. Leave out to let the routing rules decide.", null, null);
            QueryParameter(json, "tag", "A message with the same tag replaces the previous one.", null, null);
            QueryParameter(json, "link", "A link to send with it (http or https).", null, null);
            // A template using {var:door} yields a "var.door" parameter; SendRoute.FromQuery
            // strips that prefix back off into Vars.
            foreach (var variable in variables)
                QueryParameter(json, "var." + variable, "Fills {var:" + variable + "} in the template.", null, null);
            // Closes the parameters array so that responses becomes a sibling inside the
            // operation.
            json.EndArray();
            Responses(json);
            json.EndObject();
        }

        /// <summary>
        /// Writes the POST operation. The token still travels in the query string, while the
        /// message goes in a JSON body described by the SendRequest schema.
        /// </summary>
        private static void Post(JsonText json, NotificationSettings settings, List<Template> templates)
        {
            json.Name("post").BeginObject()
                .Property("operationId", "sendByPost")
                .Property("summary", "Send a message (JSON body)")
                .Name("parameters").BeginArray();
            TokenParameter(json, settings);
            // Closes the parameters array, then opens requestBody, content, application/json and
            // examples in turn; they are closed together once the examples are written.
            json.EndArray()
                .Name("requestBody").BeginObject()
                    .Property("required", true)
                    .Name("content").BeginObject()
                        .Name("application/json").BeginObject()
                            .Name("schema").BeginObject().Property("$ref", "#/components/schemas/SendRequest").EndObject()
                            .Name("examples").BeginObject();
            // Example keys must be unique within examples. The set ignores case and is shared with
            // the built-in example written after the loop.
            var usedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var template in templates)
            {
                var key = ExampleKey(template.Name, usedKeys);
                json.Name(key).BeginObject()
                    .Property("summary", "Template: " + template.Name.Trim())
                    .Name("value").BeginObject()
                        .Property("template", template.Name.Trim());
                // Each distinct variable is shown with an empty string value, which shows the
                // caller which vars the template expects.
                var vars = VariablesOf(template).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // The vars object is left out entirely when the template has no placeholders.
                if (vars.Count > 0)
                {
                    json.Name("vars").BeginObject();
                    foreach (var variable in vars) json.Property(variable, "");
                    json.EndObject();
                }
                json.EndObject().EndObject();
            }
            // The free-message example is keyed after all templates. A template whose name reduces
            // to "message" therefore keeps that key, and this example becomes "message-2".
            json.Name(ExampleKey("message", usedKeys)).BeginObject()
                .Property("summary", "A message of your own")
                .Name("value").BeginObject()
                    .Property("subject", "Garage door open")
                    .Property("body", "The garage door has been open for 10 minutes.")
                    .Property("level", "warning")
                    .Property("tag", "garage")
                .EndObject().EndObject();
            // Closes examples, application/json, content and requestBody, in that order.
            json.EndObject().EndObject().EndObject().EndObject();
            Responses(json);
            json.EndObject();
        }

        /// <summary>
        /// Writes components/schemas with the SendRequest, MessageAction and Answer schemas that
        /// the $ref values in both operations point at.
        /// </summary>
        private static void Components(JsonText json, List<string> templates, List<string> destinations)
        {
            json.Name("components").BeginObject().Name("schemas").BeginObject();

            json.Name("SendRequest").BeginObject().Property("type", "object")
                .Property("description", "Give a template, or a subject and/or body.")
                .Name("properties").BeginObject();
            // Like the GET parameter, the enum of template names appears only when templates
            // exist.
            StringProperty(json, "template", "A saved template's name.", templates.Count > 0 ? templates : null);
            json.Name("vars").BeginObject().Property("type", "object")
                .Property("description", "Values for the template's {var:name} placeholders.")
                .Name("additionalProperties").BeginObject().Property("type", "string").EndObject()
                .EndObject();
            StringProperty(json, "subject", "The heading. At most 250 characters.", null);
            StringProperty(json, "body", "The text. At most 4000 characters.", null);
            StringProperty(json, "level", "How important it is. Defaults to info.", MessageLevels.Names.ToList());
            json.Name("channels").BeginObject().Property("type", "array")
                .Property("description", "Recipient or destination ids. Leave out to let the routing rules decide.")
                .Name("items").BeginObject().Property("type", "string");
            // Channel items are limited to the configured ids only when there is at least one;
            // with none, any string is allowed.
            if (destinations.Count > 0) Enum(json, destinations);
            // Closes items and then the channels property.
            json.EndObject().EndObject();
            json.Name("inbox").BeginObject().Property("type", "boolean").Property("default", true)
                .Property("description", "Keep it in the inbox tile.").EndObject();
            json.Name("keepFor").BeginObject().Property("type", "integer").Property("minimum", 0L).Property("default", 0L)
                .Property("description", "Minutes before the inbox drops it. 0 keeps it until someone clears it.")
                .EndObject();
            json.Name("protected").BeginObject().Property("type", "boolean").Property("default", false)
                .Property("description", "Clearing it from the inbox needs the installer's code.").EndObject();
            // The schema caps actions at three items per message.
            json.Name("actions").BeginObject().Property("type", "array").Property("maxItems", 3L)
                .Property("description", "Buttons on the message in the inbox. Each raises a Crestron Home event when pressed.")
                .Name("items").BeginObject().Property("$ref", "#/components/schemas/MessageAction").EndObject()
                .EndObject();
            StringProperty(json, "link", "A link to send with it (http or https).", null);
            StringProperty(json, "linkTitle", "The text shown for the link.", null);
            StringProperty(json, "tag", "A message with the same tag replaces the previous one, and a repeat is not sent again.", null);
            json.EndObject().EndObject();

            // A MessageAction must have label and event; confirm is optional.
            json.Name("MessageAction").BeginObject().Property("type", "object")
                .Name("required").BeginArray().Value("label").Value("event").EndArray()
                .Name("properties").BeginObject();
            StringProperty(json, "label", "The button's text.", null);
            StringProperty(json, "confirm", "A question to confirm first. Leave out to run straight away.", null);
            StringProperty(json, "event", "The Crestron Home event to raise.", null);
            json.EndObject().EndObject();

            json.Name("Answer").BeginObject().Property("type", "object")
                .Name("properties").BeginObject();
            // These three values match what SendDecision.Status can hold.
            StringProperty(json, "status", "success, fail or error.", new List<string> { "success", "fail", "error" });
            json.Name("data").BeginObject().Property("description", "What happened, or the list of problems.").EndObject();
            json.EndObject().EndObject();

            // Closes schemas and then components.
            json.EndObject().EndObject();
        }

        /// <summary>
        /// Writes the same four responses for GET and POST, each with a JSON body in the Answer
        /// schema.
        /// </summary>
        private static void Responses(JsonText json)
        {
            json.Name("responses").BeginObject();
            Response(json, "200", "Accepted: queued for sending and added to the inbox.");
            Response(json, "400", "The message is not valid; the answer lists the problems.");
            Response(json, "401", "The token is missing or wrong.");
            Response(json, "402", "The driver is not licensed, so nothing was sent.");
            json.EndObject();
        }

        private static void Response(JsonText json, string code, string description)
        {
            json.Name(code).BeginObject().Property("description", description)
                .Name("content").BeginObject().Name("application/json").BeginObject()
                    .Name("schema").BeginObject().Property("$ref", "#/components/schemas/Answer").EndObject()
                .EndObject().EndObject().EndObject();
        }

        /// <summary>
        /// Writes the required token query parameter that both operations share. It is an element
        /// of the parameters array, so it begins an unnamed object.
        /// </summary>
        private static void TokenParameter(JsonText json, NotificationSettings settings)
        {
            json.BeginObject().Property("name", "token").Property("in", "query").Property("required", true)
                .Property("description", "This driver's send token, from the setup app.")
                .Name("schema").BeginObject().Property("type", "string");
            json.EndObject().EndObject();
        }

        /// <summary>
        /// Writes one optional query parameter. A non-null values list becomes the schema's enum,
        /// and a non-null example is written on the parameter itself, after the schema is closed.
        /// </summary>
        private static void QueryParameter(JsonText json, string name, string description, List<string> values, string example)
        {
            json.BeginObject().Property("name", name).Property("in", "query").Property("required", false)
                .Property("description", description)
                .Name("schema").BeginObject().Property("type", "string");
            if (values != null) Enum(json, values);
            json.EndObject();
            if (example != null) json.Property("example", example);
            json.EndObject();
        }

        /// <summary>
        /// Writes a named string property into the properties object currently open, with an
        /// optional enum.
        /// </summary>
        private static void StringProperty(JsonText json, string name, string description, List<string> values)
        {
            json.Name(name).BeginObject().Property("type", "string").Property("description", description);
            if (values != null) Enum(json, values);
            json.EndObject();
        }

        /// <summary>
        /// Writes values as an enum array and drops exact repeats only. "Hall" given twice becomes
        /// one entry, but "Hall" and "hall" both stay; a recipient and an endpoint sharing an id
        /// appear once.
        /// </summary>
        private static void Enum(JsonText json, IEnumerable<string> values)
        {
            json.Name("enum").BeginArray();
            foreach (var value in values.Distinct(StringComparer.Ordinal)) json.Value(value);
            json.EndArray();
        }

        /// <summary>A key that can be written into JSON, unique within this document.</summary>
        private static string ExampleKey(string name, HashSet<string> used)
        {
            // Each run of characters other than letters, digits, dot, underscore and hyphen
            // becomes one hyphen, then hyphens are trimmed from both ends. For example, "Door
            // open!" becomes "Door-open".
            var key = Regex.Replace(name.Trim(), "[^A-Za-z0-9._-]+", "-").Trim('-');
            // A name with no usable characters, such as "!!!", falls back to "template".
            if (key.Length == 0) key = "template";
            var candidate = key;
            var number = 2;
            // Add returns false on a repeat, so numbering starts at 2. A second "Door open?"
            // becomes "Door-open-2" and a third "Door-open-3"; because the set ignores case,
            // "door-open" collides as well.
            while (!used.Add(candidate))
            {
                candidate = key + "-" + number.ToString(CultureInfo.InvariantCulture);
                number++;
            }
            return candidate;
        }

        /// <summary>
        /// Matches {var:name} where name has one or more letters, digits, underscores, dots or
        /// hyphens. "{var:door.front}" matches, but "{var:}" and "{var:front door}" do not.
        /// </summary>
        private static readonly Regex VariablePattern = new Regex(@"\{var:(?<name>[A-Za-z0-9_.-]+)\}");
    }
}
