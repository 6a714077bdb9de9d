/*
 * Exports the form's action list to a VBS file and supplies helpers for bringing windows to the
 * front, cleaning element ids, calling members by name, and formatting cell values. The save
 * handler checks that there are actions and asks for a path through ShowFileDialogInLeftPanel. It
 * then writes the VBSParser.ExportToVBS output and stores the path in vbsFilePath, so the next
 * save opens in the same folder with the same file name. The foreground helpers mix SAP scripting
 * calls, activation by window title and Win32 calls, and swallow every failure so that a running
 * caller is never interrupted.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Microsoft.Win32;
using System.Text.Json;
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Text;
using System.Reflection;

namespace SAPMassUploader
{
    public partial class MainForm : Form
    {
        private void btnSaveVBS_Click(object sender, EventArgs e)
        {
            // A null or empty action list stops here, before any dialog is shown.
            if (actions == null || actions.Count == 0)
            {
                ShowOwnedMessageBox(Localization.Get("MsgNoActionsToSaveVBS") ?? "No script actions to save.", Localization.Get("MsgWarning") ?? "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                return;
            }
            SaveFileDialog sfd = new SaveFileDialog
            {
                Filter = Localization.Get("DlgFilterVBS"),
                DefaultExt = "vbs",
                Title = Localization.Get("DlgSaveVBSTitle") ?? "Save as VBS",
                FileName = string.IsNullOrEmpty(vbsFilePath) ? "script.vbs" : Path.GetFileName(vbsFilePath)
            };
            if (!string.IsNullOrEmpty(vbsFilePath))
            {
                sfd.InitialDirectory = Path.GetDirectoryName(vbsFilePath);
            }
            if (ShowFileDialogInLeftPanel(sfd) == DialogResult.OK)
            {
                try
                {
                    string script = VBSParser.ExportToVBS(actions);
                    // Encoding.UTF8 makes WriteAllText emit a byte order mark ahead of the script
                    // text, and an existing file is overwritten.
                    File.WriteAllText(sfd.FileName, script, Encoding.UTF8);
                    // The path is remembered only after the export and write both succeed, so a
                    // failed save keeps the previous path.
                    vbsFilePath = sfd.FileName;
                    AddLog(Localization.Get("LogVbsSaved", Path.GetFileName(sfd.FileName)));
                    ShowOwnedMessageBox(Localization.Get("MsgVbsSaved", Path.GetFileName(sfd.FileName)) ?? "Saved.", Localization.Get("MsgSuccess") ?? "Success", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
                }
                catch (Exception ex)
                {
                    // Failures from both the export and the write land here and reuse the
                    // project-save error text, falling back to the bare exception message.
                    ShowOwnedMessageBox(Localization.Get("MsgSaveProjectError", ex.Message) ?? ex.Message, Localization.Get("MsgError") ?? "Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                }
            }
        }

        /// <summary>
        /// Does nothing without a session or a findable wnd[0]. Each stage runs in turn (scripting
        /// focus, title activation, Win32 activation), and any stage may fail silently.
        /// </summary>
        private void BringSapWindowToForeground()
        {
            if (sapSession == null) return;
            try
            {
                dynamic wnd0 = sapSession.FindById("wnd[0]");
                if (wnd0 == null) return;

                try { SafeInvokeMethod(wnd0, "SetFocus"); } catch { /* best-effort */ }

                // Ask the session's active window to come to the front
                try
                {
                    // ActiveWindow is read by reflection on the session object, and a failure
                    // falls through to the Win32 path below.
                    dynamic gui = sapSession.GetType().InvokeMember("ActiveWindow",
                        System.Reflection.BindingFlags.GetProperty, null, sapSession, null);
                    if (gui != null)
                    {
                        SafeInvokeMethod(gui, "BringToFront");
                    }
                }
                catch { /* continue with Win32 fallback */ }

                // The pause separates the scripting calls from the title-based activation that
                // follows.
                Thread.Sleep(200);

                // --- Activate the SAP GUI window by its title, then locate its top-level window ---
                String windowTitle = null;
                // The main window's Text serves as the window title. A blank or unreadable title
                // skips AppActivate.
                try { windowTitle = (wnd0.Text ?? "").ToString().Trim(); } catch { }
                if (!string.IsNullOrEmpty(windowTitle))
                {
                    try { Microsoft.VisualBasic.Interaction.AppActivate(windowTitle); } catch { /* best-effort */ }
                    Thread.Sleep(80);
                }

                Object hwndObj = null;
                // The handle is read by dynamic binding first and by reflection second. If neither
                // works, the method ends before any Win32 call.
                try { hwndObj = wnd0.Handle; } catch {
                    try { hwndObj = wnd0.GetType().InvokeMember("Handle",
                        System.Reflection.BindingFlags.GetProperty, null, wnd0, null); } catch { }
                }
                if (hwndObj == null) return;

                // Convert.ToInt64 accepts the handle whether it arrives as a 32-bit or 64-bit
                // number.
                IntPtr hwnd = new IntPtr(Convert.ToInt64(hwndObj));
                if (hwnd == IntPtr.Zero) return;

                const int GA_ROOT = 2;
                const int GA_ROOTOWNER = 3;
                // The root owner is preferred, then the root ancestor, then the handle itself, so
                // topLevel is never zero past this point.
                IntPtr topLevel = GetAncestor(hwnd, GA_ROOTOWNER);
                if (topLevel == IntPtr.Zero) topLevel = GetAncestor(hwnd, GA_ROOT);
                if (topLevel == IntPtr.Zero) topLevel = hwnd;

                // --- Win32 activation: ALT key release + AttachThreadInput (legacy-safe) ---
                const int SW_RESTORE = 9;
                ShowWindow(topLevel, SW_RESTORE);

                const byte VK_MENU      = 0x12; // VK_ALT
                const uint KEYEVENTF_KEYUP = 0x0002;
                // A synthetic ALT press and release counts as recent keyboard input, which
                // Windows' foreground rules look for before letting SetForegroundWindow change the
                // active window.
                keybd_event(VK_MENU, 0, 0, UIntPtr.Zero);
                Thread.Sleep(40);
                keybd_event(VK_MENU, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
                Thread.Sleep(30);

                uint currentThreadId    = GetCurrentThreadId();
                uint foregroundThreadId = GetWindowThreadProcessId(GetForegroundWindow(), IntPtr.Zero);

                // There are at most four attempts of about 100 ms each, and the loop stops once
                // topLevel is the foreground window. The foreground thread is re-read because it
                // can change between attempts.
                for (int attempt = 0; attempt < 4; attempt++)
                {
                    if (foregroundThreadId != currentThreadId)
                    {
                        // Attaching this thread's input to the foreground thread lets the
                        // activation take effect. The threads are detached right after, whatever
                        // the result.
                        AttachThreadInput(currentThreadId, foregroundThreadId, true);
                        SetForegroundWindow(topLevel);
                        AttachThreadInput(currentThreadId, foregroundThreadId, false);
                    }
                    else
                    {
                        SetForegroundWindow(topLevel);
                    }

                    Thread.Sleep(100);

                    if (GetForegroundWindow() == topLevel)
                        break;

                    foregroundThreadId = GetWindowThreadProcessId(GetForegroundWindow(), IntPtr.Zero);
                }
            }
            catch { /* SAP GUI operations are best-effort; do not abort script on UI activation failure */ }
        }

        /// <summary>
        /// Makes one attempt, restoring the form from minimized first. It returns early when
        /// disposed or when no handle exists yet, because reading Handle would otherwise create
        /// one.
        /// </summary>
        private void BringAppToForeground()
        {
            try
            {
                if (this.IsDisposed || !this.IsHandleCreated) return;

                if (this.WindowState == FormWindowState.Minimized)
                    this.WindowState = FormWindowState.Normal;

                this.BringToFront();
                this.Activate();

                IntPtr hwnd = this.Handle;
                uint currentThreadId = GetCurrentThreadId();
                uint foregroundThreadId = GetWindowThreadProcessId(GetForegroundWindow(), IntPtr.Zero);
                if (foregroundThreadId != currentThreadId)
                {
                    AttachThreadInput(currentThreadId, foregroundThreadId, true);
                    SetForegroundWindow(hwnd);
                    AttachThreadInput(currentThreadId, foregroundThreadId, false);
                }
                else
                {
                    SetForegroundWindow(hwnd);
                }
            }
            catch { /* best-effort: must not interrupt worker thread */ }
        }

        /// <summary>
        /// Strips the application and session prefix from full ids. For example,
        /// "/app/con[0]/ses[0]/wnd[0]/usr/txtA" finds "/ses[", then the next slash, and returns
        /// "wnd[0]/usr/txtA". Ids without "/app/", without "/ses[", or with nothing after that
        /// slash come back only trimmed. Null and empty input is returned unchanged.
        /// </summary>
        private static string NormalizeElementId(string elementId)
        {
            if (string.IsNullOrEmpty(elementId)) return elementId;
            string normalized = elementId.Trim();

            if (normalized.StartsWith("/app/", StringComparison.OrdinalIgnoreCase))
            {
                int sesIndex = normalized.IndexOf("/ses[", StringComparison.OrdinalIgnoreCase);
                if (sesIndex > 0)
                {
                    int slashAfterSes = normalized.IndexOf('/', sesIndex + 1);
                    if (slashAfterSes > 0 && slashAfterSes < normalized.Length - 1)
                        normalized = normalized.Substring(slashAfterSes + 1);
                }
            }

            return normalized;
        }

        /// <summary>
        /// Sets a property by name through reflection. Any exception, including a missing member or
        /// a wrong value type, becomes false.
        /// </summary>
        private static bool SafeSetProperty(object obj, string propertyName, object value)
        {
            if (obj == null) return false;
            try
            {
                obj.GetType().InvokeMember(
                    propertyName,
                    System.Reflection.BindingFlags.SetProperty,
                    null,
                    obj,
                    new object[] { value });
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool SafeInvokeMethod(object obj, string methodName, params object[] args)
        {
            if (obj == null) return false;
            try
            {
                // Passes no argument array when there are no arguments, and returns true whenever
                // the call does not throw.
                if (args == null || args.Length == 0)
                    obj.GetType().InvokeMember(methodName, System.Reflection.BindingFlags.InvokeMethod, null, obj, null);
                else
                    obj.GetType().InvokeMember(methodName, System.Reflection.BindingFlags.InvokeMethod, null, obj, args);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tries the name as given and then its ToPascalCase form, matching case-insensitively
        /// among public instance members. If both forms are equal, only one attempt is made.
        /// </summary>
        private static bool SafeInvokeMethodWithArgs(object obj, string methodName, object[] methodArgs)
        {
            if (obj == null) return false;

            string pascal = ToPascalCase(methodName);
            string[] candidates = string.Equals(methodName, pascal, StringComparison.Ordinal)
                ? new[] { methodName }
                : new[] { methodName, pascal };

            foreach (string candidate in candidates)
            {
                try
                {
                    // Null and empty methodArgs are both sent as no arguments.
                    if (methodArgs == null || methodArgs.Length == 0)
                    {
                        obj.GetType().InvokeMember(
                            candidate,
                            System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
                            null,
                            obj,
                            null);
                        return true;
                    }

                    obj.GetType().InvokeMember(
                        candidate,
                        System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
                        null,
                        obj,
                        methodArgs);
                    return true;
                }
                catch
                {
                    // Try next candidate.
                }
            }

            // Reached only when every candidate name threw.
            return false;
        }

        /// <summary>
        /// Null and DBNull become an empty string. Anything else uses ToString, so leading zeros
        /// survive only if the value already holds them, as a string like "007" does; the number 7
        /// gives "7".
        /// </summary>
        private static string FormatValuePreservingLeadingZeros(object cellValue)
        {
            if (cellValue == null || cellValue == DBNull.Value)
                return "";
            return cellValue.ToString();
        }
    }
}
