using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Sellevan.Notifications.Engine.Json
{
    /// <summary>
    /// Writes JSON by hand, since the engine references no JSON library.
    ///
    /// Escaping is done here so a value cannot break out of its string - a quote or a
    /// line break inside a subject would otherwise change the shape of the whole
    /// document it landed in.
    /// </summary>
    public sealed class JsonText
    {
        private readonly StringBuilder _text = new StringBuilder();
        /// <summary>
        /// One entry per open object or array, true until its first member is written. Because of
        /// this, a comma comes before every member except the first.
        /// </summary>
        private readonly Stack<bool> _first = new Stack<bool>();
        /// <summary>
        /// Set by Name, so the value that follows is not preceded by a comma.
        /// </summary>
        private bool _afterName;

        public JsonText BeginObject() { Separator(); _text.Append('{'); _first.Push(true); return this; }
        /// <summary>
        /// The calls must be balanced. Popping an empty stack throws.
        /// </summary>
        public JsonText EndObject() { _first.Pop(); _text.Append('}'); return this; }
        public JsonText BeginArray() { Separator(); _text.Append('['); _first.Push(true); return this; }
        public JsonText EndArray() { _first.Pop(); _text.Append(']'); return this; }

        public JsonText Name(string name)
        {
            Separator();
            _text.Append(Quote(name)).Append(':');
            _afterName = true;
            return this;
        }

        public JsonText Value(string value)
        {
            Separator();
            // Null is written as the JSON literal null, not as an empty string.
            _text.Append(value == null ? "null" : Quote(value));
            return this;
        }

        public JsonText Value(bool value) { Separator(); _text.Append(value ? "true" : "false"); return this; }
        public JsonText Value(long value) { Separator(); _text.Append(value.ToString(CultureInfo.InvariantCulture)); return this; }

        /// <summary>
        /// Text that is already JSON, spliced in as-is rather than being quoted as one
        /// enormous string.
        /// </summary>
        public JsonText Raw(string json) { Separator(); _text.Append(json); return this; }

        public JsonText Property(string name, string value) { return Name(name).Value(value); }
        public JsonText Property(string name, bool value) { return Name(name).Value(value); }
        public JsonText Property(string name, long value) { return Name(name).Value(value); }

        public override string ToString() { return _text.ToString(); }

        private void Separator()
        {
            if (_afterName)
            {
                _afterName = false;
                return;
            }
            if (_first.Count == 0)
            {
                return;
            }
            if (_first.Peek())
            {
                _first.Pop();
                _first.Push(false);
            }
            else
            {
                _text.Append(',');
            }
        }

        public static string Quote(string value)
        {
            return "\"" + Escape(value) + "\"";
        }

        public static string Escape(string value)
        {
            // Null escapes to the empty string, so Quote(null) produces "" rather than null.
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            var output = new StringBuilder(value.Length + 8);
            foreach (var c in value)
            {
                switch (c)
                {
                    case '"': output.Append("\\\""); break;
                    case '\\': output.Append("\\\\"); break;
                    case '\n': output.Append("\\n"); break;
                    case '\r': output.Append("\\r"); break;
                    case '\t': output.Append("\\t"); break;
                    case '\b': output.Append("\\b"); break;
                    case '\f': output.Append("\\f"); break;
                    default:
                        // Control characters must be escaped, and so are the two line
                        // separators that ECMAScript-family readers treat as line breaks:
                        // an unescaped U+2028 inside a JavaScript string is a syntax error.
                        if (c < 0x20 || c == '\u2028' || c == '\u2029')
                        {
                            output.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            output.Append(c);
                        }
                        break;
                }
            }
            return output.ToString();
        }
    }
}
