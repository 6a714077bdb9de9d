/*
 * Converts between SAP GUI Scripting text, as the SAP GUI Recorder writes it, and a list of
 * VBSAction. ParseVBS keeps only session.findById("id").member lines with an assignment or
 * arguments, and maps each member to an action type. ExportToVBS writes the fixed Header and then
 * one such line for each action type it knows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace SAPMassUploader
{
    /// <summary>
    /// Читает и пишет скрипты SAP GUI Scripting (формат записи SAP GUI Recorder).
    /// </summary>
    public static class VBSParser
    {
        // session.findById("id").member [= value | args]
        private static readonly Regex StatementRegex = new Regex(
            "^\\s*session\\.findById\\(\"(?<id>(?:[^\"]|\"\")*)\"\\)\\.(?<member>[A-Za-z_][^\\s=]*)\\s*(?<rest>.*)$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// The recorder's preamble, which binds application, connection and session to the first
        /// connection and its first session. ParseVBS passes over these lines because they do not
        /// match StatementRegex.
        /// </summary>
        private const string Header =
            "If Not IsObject(application) Then\r\n" +
            "   Set SapGuiAuto  = GetObject(\"SAPGUI\")\r\n" +
            "   Set application = SapGuiAuto.GetScriptingEngine\r\n" +
            "End If\r\n" +
            "If Not IsObject(connection) Then\r\n" +
            "   Set connection = application.Children(0)\r\n" +
            "End If\r\n" +
            "If Not IsObject(session) Then\r\n" +
            "   Set session    = connection.Children(0)\r\n" +
            "End If\r\n" +
            "If IsObject(WScript) Then\r\n" +
            "   WScript.ConnectObject session,     \"on\"\r\n" +
            "   WScript.ConnectObject application, \"on\"\r\n" +
            "End If\r\n";

        public static List<VBSAction> ParseVBS(string path)
        {
            var result = new List<VBSAction>();
            foreach (string rawLine in File.ReadAllLines(path, Encoding.Default))
            {
                string line = rawLine.Trim();
                // Blank lines and VBScript comments (' or REM) are dropped before matching.
                if (line.Length == 0 || line.StartsWith("'") || line.StartsWith("REM ", StringComparison.OrdinalIgnoreCase))
                    continue;
                Match m = StatementRegex.Match(line);
                if (!m.Success)
                    continue; // заголовок записи и прочие строки VBS
                // A doubled quote is the VBScript escape inside the ID and is turned back into one
                // quote.
                string id = m.Groups["id"].Value.Replace("\"\"", "\"");
                string member = m.Groups["member"].Value;
                string rest = m.Groups["rest"].Value.Trim();
                var action = new VBSAction { ElementId = id, Value = "", Enabled = true, UseDefault = false, ScriptType = "GUI", Timestamp = DateTime.Now };

                // An assignment, whose value after = is unquoted. Example: .text = "M-01" gives
                // set_value with Value M-01, and .caretPosition = 4 gives set_caret with Value 4.
                if (rest.StartsWith("="))
                {
                    string value = Unquote(rest.Substring(1).Trim());
                    switch (member.ToLowerInvariant())
                    {
                        case "text": action.Type = "set_value"; action.Value = value; break;
                        case "caretposition": action.Type = "set_caret"; action.Value = value; break;
                        case "selected":
                            action.Type = "set_checkbox";
                            // VBScript True is -1, so both true and -1 become "X", the marker that
                            // ExportToVBS writes back as true; anything else becomes "".
                            action.Value = value.Equals("true", StringComparison.OrdinalIgnoreCase) || value == "-1" ? "X" : "";
                            break;
                        default: action.Type = "set_property"; action.PropertyName = member; action.Value = value; break;
                    }
                }
                else
                {
                    // Not an assignment, so rest holds any arguments. Example: .sendVKey 0 gives
                    // send_key with Value 0 once parentheses and spaces are trimmed. An unknown
                    // member such as .select becomes invoke_method, with the member name kept in
                    // PropertyName.
                    switch (member.ToLowerInvariant())
                    {
                        case "press": action.Type = "press_button"; break;
                        case "setfocus": action.Type = "focus"; break;
                        case "maximize": action.Type = "maximize"; break;
                        case "sendvkey": action.Type = "send_key"; action.Value = rest.Trim('(', ')', ' '); break;
                        default: action.Type = "invoke_method"; action.PropertyName = member; action.Value = StripParentheses(rest); break;
                    }
                }
                result.Add(action);
            }
            return result;
        }

        public static string ExportToVBS(List<VBSAction> actions)
        {
            var sb = new StringBuilder(Header);
            foreach (var a in actions)
            {
                // Null entries, entries without an element ID and batch input fields (bdc_field)
                // produce no line.
                if (a == null || string.IsNullOrEmpty(a.ElementId) || a.Type == "bdc_field")
                    continue;
                string target = "session.findById(" + Quote(a.ElementId) + ").";
                string value = a.Value ?? "";
                switch (a.Type)
                {
                    case "set_value": sb.Append(target).Append("text = ").Append(Quote(value)); break;
                    case "set_caret": sb.Append(target).Append("caretPosition = ").Append(value); break;
                    case "set_checkbox": sb.Append(target).Append("selected = ").Append(value.Equals("X", StringComparison.OrdinalIgnoreCase) ? "true" : "false"); break;
                    // The value is written bare when IsLiteral accepts it and is quoted otherwise.
                    case "set_property": sb.Append(target).Append(a.PropertyName).Append(" = ").Append(IsLiteral(value) ? value : Quote(value)); break;
                    case "press_button":
                    // click and setFocus are accepted as aliases of press_button and focus.
                    case "click": sb.Append(target).Append("press"); break;
                    case "focus":
                    case "setFocus": sb.Append(target).Append("setFocus"); break;
                    case "maximize": sb.Append(target).Append("maximize"); break;
                    case "send_key": sb.Append(target).Append("sendVKey ").Append(value); break;
                    case "invoke_method": sb.Append(target).Append(a.PropertyName).Append(value.Length > 0 ? " " + value : ""); break;
                    // An unknown type writes nothing, and continue also skips the line break, so
                    // no empty line appears.
                    default: continue;
                }
                sb.Append("\r\n");
            }
            return sb.ToString();
        }

        private static bool IsLiteral(string value)
        {
            // Example: "10" and "-5" are written bare. "+5" and " 5" parse but print back as "5",
            // so they are quoted.
            return value.Equals("true", StringComparison.OrdinalIgnoreCase) || value.Equals("false", StringComparison.OrdinalIgnoreCase)
                || (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long number)
                    && number.ToString(CultureInfo.InvariantCulture) == value); // "0010" is a string, not the number 10
        }

        /// <summary>
        /// Null becomes an empty string literal and embedded quotes are doubled: a"b becomes
        /// "a""b".
        /// </summary>
        private static string Quote(string value) => "\"" + (value ?? "").Replace("\"", "\"\"") + "\"";

        private static string Unquote(string value)
        {
            // Only a value with a quote at both ends is unescaped; anything else, such as a
            // number, comes back as it is.
            if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"')
                return value.Substring(1, value.Length - 2).Replace("\"\"", "\"");
            return value;
        }

        private static string StripParentheses(string args)
        {
            args = args.Trim();
            // Only one outer pair is removed: "(1, 2)" becomes "1, 2".
            if (args.StartsWith("(") && args.EndsWith(")"))
                args = args.Substring(1, args.Length - 2).Trim();
            return args;
        }
    }
}
