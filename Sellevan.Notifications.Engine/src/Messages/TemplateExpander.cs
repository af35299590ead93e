using System;
using System.Globalization;
using System.Text;

namespace Sellevan.Notifications.Engine.Messages
{
    /// <summary>
    /// Fills {placeholders} into a URL template.
    ///
    /// The rule that makes this safe, as well as useful: values are encoded BEFORE they
    /// are placed, never after. A subject such as "R&D server" becomes "R%26D%20server",
    /// so the ampersand arrives as data instead of starting a new query parameter.
    /// Expansion is a single pass, so a value that looks like "{room}" stays data too
    /// and cannot be substituted into.
    /// </summary>
    public static class TemplateExpander
    {
        /// <summary>
        /// Expands every <c>{name}</c> in the template without encoding the values.
        /// </summary>
        public static string Expand(string template, TemplateContext context)
        {
            return Expand(template, context, null);
        }

        /// <summary>
        /// When encode is given, it runs on each value before it is placed, never on the
        /// surrounding template. Text with no opening brace is returned unchanged, including null.
        /// </summary>
        public static string Expand(string template, TemplateContext context,
                                    Func<string, string> encode)
        {
            if (string.IsNullOrEmpty(template) || template.IndexOf('{') < 0)
            {
                return template;
            }
            context = context ?? new TemplateContext();
            var output = new StringBuilder(template.Length);
            var index = 0;
            while (index < template.Length)
            {
                var c = template[index];
                // A brace that does not start a valid placeholder is copied as a single character,
                // and scanning resumes just after it.
                if (c != '{' || !IsPlaceholderAt(template, index, out var close))
                {
                    output.Append(c);
                    index++;
                    continue;
                }
                var name = template.Substring(index + 1, close - index - 1);
                if (TryResolve(name, context, out var value))
                {
                    // Unknown names are written back as typed, without encoding.
                    output.Append(encode == null ? value : encode(value));
                }
                else
                {
                    // Leave the braces in place rather than silently emptying the URL,
                    // so a typo shows up as a visibly wrong request instead of a request
                    // that is simply missing its message.
                    output.Append('{').Append(name).Append('}');
                }
                index = close + 1;
            }
            return output.ToString();
        }

        // A placeholder is a {name} whose name is letters, digits, colon, underscore,
        // dot and hyphen. Requiring at least one character keeps "{}" - and a lone brace,
        // as JSON text has plenty of - ordinary text rather than a placeholder that fails
        // to resolve.
        private static bool IsPlaceholderAt(string template, int open, out int close)
        {
            close = -1;
            // Stops at the first closing brace, so "{a}}" reads as the placeholder {a} followed by
            // a literal "}".
            for (var i = open + 1; i < template.Length; i++)
            {
                var c = template[i];
                if (c == '}')
                {
                    close = i;
                    return i > open + 1;
                }
                // Dots, underscores and hyphens let {var:board.subject} read a variable
                // with such characters in its name. A JSON body's opening brace is
                // followed by a quote or whitespace, so giving up here keeps it text.
                if (!char.IsLetterOrDigit(c) && c != ':' && c != '_' && c != '.' && c != '-')
                {
                    return false;
                }
            }
            // An opening brace that is never closed is plain text.
            return false;
        }

        private static bool TryResolve(string name, TemplateContext context, out string value)
        {
            value = null;
            // The var: prefix is checked first, so a variable named "room" or "time"
            // cannot shadow the built-in placeholders.
            if (name.StartsWith("var:", StringComparison.OrdinalIgnoreCase))
            {
                if (context.Variables == null
                    || !context.Variables.TryGetValue(name.Substring(4), out value)
                    || value == null)
                {
                    // A key the caller did not supply expands to nothing rather than
                    // being written back as "{var:...}" - that text would travel on the
                    // wire and look like a broken notification.
                    value = string.Empty;
                }
                return true;
            }
            switch (name.ToLowerInvariant())
            {
                case "room":
                    value = context.Room ?? string.Empty;
                    return true;
                case "time":
                    // The invariant culture keeps the output stable whatever the server's locale,
                    // for example "14:05" and "3 Mar 2024".
                    value = context.Now.ToString("HH:mm", CultureInfo.InvariantCulture);
                    return true;
                case "date":
                    value = context.Now.ToString("d MMM yyyy", CultureInfo.InvariantCulture);
                    return true;
                case "timestamp":
                    // Converted to UTC first, so the trailing Z is accurate.
                    value = context.Now.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ",
                        CultureInfo.InvariantCulture);
                    return true;
                default:
                    // A key that is present with a null value counts as unresolved, so its braces
                    // stay in the output.
                    return context.Values != null
                        && context.Values.TryGetValue(name, out value) && value != null;
            }
        }
    }
}
