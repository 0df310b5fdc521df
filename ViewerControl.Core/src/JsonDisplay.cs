/*
 * Turns an object into indented JSON for display by reformatting the serializer's compact output
 * one character at a time.
 */
using System.Text;
using System.Web.Script.Serialization;

namespace ViewerControl.Core {
    // Indents compact JSON for display without any third-party dependency.
    public static class JsonDisplay {
        /// <summary>
        /// Each level indents two spaces, so {} becomes an opening brace, a line of two spaces, and
        /// a closing brace.
        /// </summary>
        public static string Pretty(object value) {
            string compact = new JavaScriptSerializer().Serialize(value);
            var output = new StringBuilder(); int indent = 0; bool inText = false, escape = false;
            foreach (char c in compact) {
                // Inside a string literal characters are copied unchanged, and a backslash escapes
                // the next one, so \" does not end the literal and braces or commas in text stay
                // as they are.
                if (inText) { output.Append(c); if (escape) escape = false; else if (c == '\\') escape = true; else if (c == '"') inText = false; continue; }
                if (c == '"') { inText = true; output.Append(c); }
                else if (c == '{' || c == '[') { output.Append(c); indent++; output.AppendLine(); output.Append(' ', indent * 2); }
                else if (c == '}' || c == ']') { indent--; output.AppendLine(); output.Append(' ', indent * 2); output.Append(c); }
                else if (c == ',') { output.Append(c); output.AppendLine(); output.Append(' ', indent * 2); }
                else if (c == ':') output.Append(": "); else output.Append(c);
            }
            return output.ToString();
        }
    }
}
