/*
 * Converts text values into typed COM arguments, splits VBScript-style argument lists, and looks
 * up SAP GUI elements by id without letting a failed lookup throw. ParseVbsMethodArgs turns text
 * such as `1, "x"` into an object array, and ConvertValueForCom maps a single value to a bool,
 * int, long or string. TryFindById calls FindById on the session through reflection and reports
 * failure through a flag instead of an exception; SafeFindById does the same lookup but drops the
 * flag. ExitCurrentTransaction uses the sapSession field to leave the current transaction by
 * typing "/n" into the command field and pressing Enter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Net.Http;
using System.Threading;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Json;
using System.Management;
using System.Reflection;
using System.Text.Json;
using System.Web;
using System.Web.UI;
using System.Net.Mail;
using System.IO.Compression;

namespace SAPMassUploader {
    public partial class MainForm : Form {
        /// <summary>
        /// Returns null for null input and otherwise works on the trimmed text, trying bool, then
        /// int, then long, and falling back to the string.
        /// </summary>
        private static object ConvertValueForCom(string value) {
            if (value == null) return null;
            string t = value.Trim();
            if (t.Equals("True", StringComparison.OrdinalIgnoreCase) || t.Equals("vbTrue", StringComparison.OrdinalIgnoreCase)) return true;
            if (t.Equals("False", StringComparison.OrdinalIgnoreCase) || t.Equals("vbFalse", StringComparison.OrdinalIgnoreCase)) return false;
            // A value longer than one character that starts with '0' stays a string, so "007"
            // keeps its leading zeros instead of becoming 7.
            if (t.Length > 1 && t[0] == '0' && char.IsDigit(t[0])) return t;
            int i;
            // Int is tried before long, so "42" becomes an int, and only values beyond the int
            // range, such as "3000000000", become a long.
            if (int.TryParse(t, out i)) return i;
            long l;
            if (long.TryParse(t, out l)) return l;
            return t;
        }

        // Scripting runtime methods are case-sensitive; VBS often uses lowercase (e.g. getValue). SAP expects PascalCase (GetValue).
        private static string ToPascalCase(string name) {
            if (string.IsNullOrEmpty(name)) return name;
            if (name.Length == 1) return name.ToUpperInvariant();
            return char.ToUpperInvariant(name[0]) + name.Substring(1);
        }

        /// <summary>
        /// Returns null for blank input, so the caller gets no argument array at all rather than an
        /// empty one.
        /// </summary>
        private static object[] ParseVbsMethodArgs(string value) {
            if (string.IsNullOrWhiteSpace(value)) return null;
            value = value.Trim();
            // Without a comma the value is one argument: an int if it parses, otherwise the text,
            // with its outer quotes removed and doubled quotes collapsed.
            if (value.IndexOf(',') < 0) {
                int single;
                if (int.TryParse(value, out single)) return new object[] { single };
                if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"')
                    value = value.Substring(1, value.Length - 2).Replace("\"\"", "\"");
                return new object[] { value };
            }
            var list = new List<object>();
            int i = 0;
            // For example, `1, "a""b", x` yields the int 1, the string a"b and the string "x".
            while (i < value.Length) {
                while (i < value.Length && (value[i] == ',' || value[i] == ' ')) i++;
                if (i >= value.Length) break;
                if (value[i] == '"') {
                    // Inside quotes a doubled quote is stepped over two characters at a time, so
                    // only a single quote ends the string.
                    int start = ++i;
                    while (i < value.Length && (value[i] != '"' || (i + 1 < value.Length && value[i + 1] == '"'))) i += value[i] == '"' ? 2 : 1;
                    list.Add(value.Substring(start, i - start).Replace("\"\"", "\""));
                    // Steps past the closing quote, if there is one; an unclosed quote takes the
                    // rest of the input.
                    if (i < value.Length) i++;
                } else {
                    // An unquoted token ends at a comma or a quote, is trimmed, and becomes an int
                    // when it parses.
                    int start = i;
                    while (i < value.Length && value[i] != ',' && value[i] != '"') i++;
                    string token = value.Substring(start, i - start).Trim();
                    int n;
                    if (int.TryParse(token, out n)) list.Add(n);
                    else list.Add(token);
                }
            }
            return list.Count > 0 ? list.ToArray() : null;
        }

        // Helper: FindById works only when called on 'session' (GuiSession), not on 'application'. Similar to VBS On Error Resume Next.
        private static dynamic SafeFindById(dynamic session, string elementId) {
            dynamic result;
            bool hadException;
            TryFindById(session, elementId, out result, out hadException);
            return result;
        }

        /// <summary>
        /// Both outputs are reset first, so a null session or an empty id returns a null result
        /// with hadException left false.
        /// </summary>
        private static void TryFindById(dynamic session, string elementId, out dynamic result, out bool hadException) {
            result = null;
            hadException = false;
            if (session == null || string.IsNullOrEmpty(elementId)) return;
            try {
                object target = session;
                if (target == null) return;
                // Any exception from the call only sets hadException, and result stays null.
                result = target.GetType().InvokeMember("FindById", BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod, null, target, new object[] { elementId });
            } catch (System.NullReferenceException) {
                hadException = true; // Element does not exist
            } catch (System.Reflection.TargetInvocationException) {
                hadException = true; // COM exception from SAP
            } catch (System.Exception) {
                hadException = true; // Other MismatchedStateException, ElementNotFoundException, etc.
            }
        }

        private void ExitCurrentTransaction() {
            if (sapSession == null) return;
            try {
                dynamic scOkcd = null;
                // A failed lookup of the command field leaves it null, and the method then does
                // nothing.
                try { scOkcd = sapSession.FindById("wnd[0]/tbar[0]/okcd"); } catch { }
                if (scOkcd != null) {
                    scOkcd.Text = "/n"; // type /n
                    System.Threading.Thread.Sleep(30); //give SAP time to fully start exiting
                    dynamic wndMain = null;
                    try { wndMain = sapSession.FindById("wnd[0]"); } catch { }
                    //only send key to SAP if main window could be found
                    if (wndMain != null) {
                         // Virtual key 0 is Enter, which confirms the "/n" command.
                         SafeInvokeMethod(wndMain, "SendVKey", 0); // Enter to confirm navigation
                    }
                    System.Threading.Thread.Sleep(2);
                }
            } catch (Exception) {
                //do nothing on this error
            }
        }
    }
}
