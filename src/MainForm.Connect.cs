using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;
using System.Resources;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Web;
using System.Windows.Forms;

namespace SAPMassUploader
{
    public partial class MainForm : Form
    {
        // Helper methods for SAP COM
        private bool EnsureScriptingSession()
        {
            // Returns true only after a session with a non-null Info is found. It then sets
            // sapApplication, sapConnection and sapSession.
            try
            {
                AddLog(Localization.Get("LogGetSessionScripting"));

                // Get SAP GUI Application
                dynamic guiApp = null;
                try
                {
                    // Throws when no running object is registered under "SAPGUI", which is treated
                    // as SAP GUI not running.
                    guiApp = Marshal.GetActiveObject("SAPGUI");
                }
                catch
                {
                    AddLog(Localization.Get("LogSapGuiNotFound"));
                    return false;
                }

                // Get Scripting Engine
                dynamic? engine = null;
                try
                {
                    engine = guiApp.GetScriptingEngine;
                    if (engine == null)
                    {
                        AddLog(Localization.Get("LogGuiScriptingNotEnabled"));
                        ShowOwnedMessageBox(
                            Localization.Get("MsgGuiScriptingNotEnabledHardcoded"),
                            Localization.Get("MsgError"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return false;
                    }
                    AddLog(Localization.Get("LogScriptingReceived"));
                }
                catch (System.Exception ex)
                {
                    AddLog(Localization.Get("LogScriptingEngineFailed", ex.Message));
                    ShowOwnedMessageBox(
                        Localization.Get("MsgGuiScriptingDisabled", ex.Message),
                        Localization.Get("MsgError"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                // Assigned before the session search, so it stays set even when no session is
                // found.
                sapApplication = engine;

                // Find connections and sessions with Info properties
                try
                {
                    var connections = engine.Connections;

                    foreach (dynamic conn in connections)
                    {
                        var sessions = conn.Sessions;

                        foreach (dynamic sess in sessions)
                        {
                            try
                            {
                                // Get Info object from session
                                var info = sess.Info;

                                // The first session with a readable Info wins. Exceptions from any
                                // single session only skip that session.
                                if (info != null)
                                {
                                    sapConnection = conn;
                                    sapSession = sess;

                                    // Get Info properties
                                    string sys = "";
                                    string user = "";
                                    string client = "";

                                    // Each property is read separately, so one failing read blanks
                                    // only that value.
                                    try { sys = info.SystemName ?? ""; } catch { }
                                    try { user = info.User ?? ""; } catch { }
                                    try { client = info.Client ?? ""; } catch { }

                                    AddLog(Localization.Get("LogSessionObtained", sys, client, user));
                                    return true;
                                }
                            }
                            catch {}
                        }
                    }
                }
                catch (System.Exception ex2)
                {
                    AddLog(Localization.Get("LogErrorSessionSearch", ex2.Message));
                }

                AddLog(Localization.Get("LogNoSessions"));
                return false;
            }
            catch (System.Exception ex)
            {
                AddLog(Localization.Get("LogErrorGetSession", ex.Message));
                return false;
            }
        }

        // ==================== Connection Helpers ====================
        private bool EnsureConnectionWithLogonForm()
        {
            // When already connected, the logon form is not shown at all.
            if (IsSapLogicallyConnected)
                return true;

            try
            {
                using (var loginForm = new SAPLogonForm())
                {
                    var dr = ShowModalInLeftPanel(loginForm);
                    if (dr != DialogResult.OK)
                    {
                        return false;
                    }

                    // User clicked OK - handle real SAP login
                    // CASE A: Existing SAP session
                    if (TryConnectToExistingSession(loginForm))
                    {
                        // Scripting is released right after attaching. Only the cached system,
                        // client and user text survive for the status label.
                        AddLog(Localization.Get("LogConnectedSuccess"));
                        UpdateConnectButtonState();
                        ReleaseScriptingQuietly();
                        return true;
                    }


                    // CASE B: New SAP logon needed - open SAP Logon
                    LoginWithSapShortcut(loginForm);

                    // Clear leftover status BEFORE starting the probe timer.
                    _savedSapStatusText = null;
                    _savedSapSystemName = null;
                    _savedSapClient = null;
                    _savedSapUser = null;

                    // Remember the target so the probe can match the new session.
                    _pendingConnectSystem = NormalizeSystemNameForMatch(loginForm.SelectedSystem ?? "");
                    // Trimmed here so the probe can compare it against the new session's values.
                    _pendingConnectClient = (loginForm.Client ?? "").Trim();
                    _pendingConnectUser = (loginForm.UserName ?? "").Trim();
                    SetStatusText(Localization.Get("LblSAPSearching"), Color.Orange);
                    UpdateConnectButtonState();
                    AddLog("SAP Logon started. Waiting for target SAP session...");
                    // The probe attaches the session later, on the UI thread, without blocking
                    // this handler.
                    StartConnectProbeTimer();

                    // True means logon was started, not that a session is attached yet. The result
                    // arrives through the probe timer or its 90-second timeout.
                    return true;
                }
            }
            catch (System.Exception ex)
            {
                AddLog(Localization.Get("LogError", ex.Message));
                ShowOwnedMessageBox(
                    Localization.Get("MsgErrorConnect", ex.Message),
                    Localization.Get("MsgError"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                SetStatusText(Localization.Get("LblSAPNotConnected"), Color.Red);
                return false;
            }
        }


        // Checks for a running saplogon / sapgui process.
        private static bool IsSapGuiRunning()
        {
            try
            {
                // A process under either name counts as running. A failed process query reports
                // false.
                if (Process.GetProcessesByName("saplogon").Length > 0) return true;
                if (Process.GetProcessesByName("sapgui").Length > 0) return true;
                return false;
            }
            catch
            {
                return false;
            }
        }

        private void btnConnect_Click(object sender, EventArgs e)
        {
            // When the logical state is "connected", the toggle acts as
            // Disconnect. Otherwise it goes through the normal logon path.
            if (IsSapLogicallyConnected)
            {
                DisconnectFromSap();
                return;
            }

            EnsureConnectionWithLogonForm();
        }

        // ==================== Disconnect ====================
        // Drops the current SAP COM references and resets the UI to the
        // "no SAP connected" state.
        private void DisconnectFromSap()
        {
            try
            {
                // Stopped first so no later tick can reattach a session after the references are
                // dropped.
                StopConnectProbeTimer(); // stop any pending Connect probe
                AddLog(Localization.Get("LogDisconnecting"));

                ReleaseSapComReferences();

                _savedSapStatusText = null;
                _savedSapSystemName = null;
                _savedSapClient = null;
                _savedSapUser = null;

                SetStatusText(Localization.Get("LblSAPNotConnected"), Color.Red);
                UpdateConnectButtonState();
                AddLog(Localization.Get("LogDisconnected"));
            }
            catch (System.Exception ex)
            {
                AddLog(Localization.Get("LogError", ex.Message));
            }
        }

        // Release the COM references this form holds.
        private void ReleaseSapComReferences()
        {
            // The flag stays set for the whole release and is cleared in finally even if a release
            // throws.
            _sapComTransition = true;
            try
            {
                _cachedSbar = null;

                // Capture originals before nulling the fields so Marshal.FinalReleaseComObject
                // always receives the real RCW rather than an already-null field.
                object originalSession = null;
                object originalConnection = null;
                object originalApp = null;
                // Copied to locals first, because the fields are nulled before the release calls
                // below.
                try { originalSession = sapSession; } catch { }
                try { originalConnection = sapConnection; } catch { }
                try { originalApp = sapApplication; } catch { }

                sapSession = null;
                sapConnection = null;
                sapApplication = null;

                // The recorder may hold the same RCWs as the fields. Reference comparison ensures
                // each object is final-released only once.
                if (_currentRecorderSession != null)
                {
                    object recSession = null;
                    object recConnection = null;

                    try { recSession = _currentRecorderSession.Session; } catch { }
                    try { recConnection = _currentRecorderSession.Connection; } catch { }

                    _currentRecorderSession.Session = null;
                    _currentRecorderSession.Connection = null;
                    _currentRecorderSession = null;

                    // Only release objects not already handled below — avoids double-release.
                    if (recSession != null && recSession != originalSession)
                    {
                        try { Marshal.FinalReleaseComObject(recSession); } catch { }
                    }
                    if (recConnection != null && recConnection != originalConnection)
                    {
                        try { Marshal.FinalReleaseComObject(recConnection); } catch { }
                    }
                }

                try { if (originalSession != null) Marshal.FinalReleaseComObject(originalSession); } catch { }
                try { if (originalConnection != null) Marshal.FinalReleaseComObject(originalConnection); } catch { }
                try { if (originalApp != null) Marshal.FinalReleaseComObject(originalApp); } catch { }

                // Collecting and waiting for finalizers lets the released RCWs let go of their SAP
                // objects promptly instead of at some later GC.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            finally
            {
                _sapComTransition = false;
            }
        }

        // After successful SAP read, cache information quietly
        // then drop the scripting connection.
        private void ReleaseScriptingQuietly()
        {
            // Capture SAP info BEFORE COM release; fallback to recorder session.
            try
            {
                // Info is read through reflection on a plain object, and each property read fails
                // on its own.
                object? session = null;
                try { session = sapSession; } catch { session = null; }

                if (session != null)
                {
                    try
                    {
                        var info = session.GetType().InvokeMember(
                            "Info",
                            System.Reflection.BindingFlags.GetProperty,
                            null, session, null);
                        if (info != null)
                        {
                            try { _savedSapSystemName = info.GetType().InvokeMember("SystemName", System.Reflection.BindingFlags.GetProperty, null, info, null)?.ToString() ?? ""; } catch { }
                            try { _savedSapClient = info.GetType().InvokeMember("Client", System.Reflection.BindingFlags.GetProperty, null, info, null)?.ToString() ?? ""; } catch { }
                            try { _savedSapUser = info.GetType().InvokeMember("User", System.Reflection.BindingFlags.GetProperty, null, info, null)?.ToString() ?? ""; } catch { }
                        }
                    }
                    catch { }
                }
                // Fallback: take SAP info from the recorder session
                if (string.IsNullOrEmpty(_savedSapSystemName) && _currentRecorderSession != null)
                {
                    // The recorder fallback runs only when no system name was read. An already-set
                    // client is kept, even an empty one.
                    try { _savedSapSystemName = _currentRecorderSession.SystemName ?? ""; } catch { }
                    try { _savedSapClient = _savedSapClient ?? (_currentRecorderSession.Client ?? ""); } catch { }
                }

                if (!string.IsNullOrEmpty(_savedSapSystemName))
                {
                    _savedSapStatusText = Localization.Get(
                        "LblSAPConnectedSystem",
                        _savedSapSystemName,
                        _savedSapClient,
                        _savedSapUser);
                }
                else
                {
                    _savedSapStatusText = Localization.Get("LblSAPConnected");
                }
            }
            catch { /* keep defaults */ }

            // Release comes after the capture, since reading Info needs the live COM objects. The
            // status text set below comes from cached strings only.
            ReleaseSapComReferences();

            // Show SAP system info after release.
            if (!string.IsNullOrEmpty(_savedSapStatusText))
                SetStatusText(_savedSapStatusText, Color.Green);

            UpdateConnectButtonState();
        }

        // ==================== Async Connect logon path ==================
        // Polls for the target SAP session after SAP Logon was started.
        private void StartConnectProbeTimer()
        {
            // Stopping first means a restart never leaves two timers ticking the same handler.
            StopConnectProbeTimer();
            _connectProbeStartedUtc = DateTime.UtcNow;
            _connectProbeTimer = new System.Windows.Forms.Timer();
            // 250 ms between ticks and a 90-second limit allow about 360 probes.
            _connectProbeTimer.Interval = 250; // 250 ms between probes
            _connectProbeTimer.Tick += ConnectProbeTimer_Tick;
            _connectProbeTimer.Start();
        }

        private void StopConnectProbeTimer()
        {
            if (_connectProbeTimer == null) return;
            try
            {
                _connectProbeTimer.Stop();
                _connectProbeTimer.Tick -= ConnectProbeTimer_Tick;
                _connectProbeTimer.Dispose();
            }
            catch { }
            _connectProbeTimer = null;
        }

        /// <summary>
        /// Runs on the UI thread. Any exception is swallowed, so the probe simply retries on the
        /// next tick until the timeout.
        /// </summary>
        private void ConnectProbeTimer_Tick(object? sender, EventArgs e)
        {
            try
            {
                // Timeout: 90 s of polling without a hit. Stop retrying.
                if ((DateTime.UtcNow - _connectProbeStartedUtc).TotalSeconds > 90.0)
                {
                    StopConnectProbeTimer();
                    // The label turns red only if nothing was attached and no status was cached
                    // meanwhile.
                    if (sapSession == null && string.IsNullOrEmpty(_savedSapStatusText))
                        SetStatusText(Localization.Get("LblSAPNotConnected"), Color.Red);
                    AddLog("SAP auto-connect timeout. Press Connect after login completes.");
                    return;
                }

                if (TryAttachPendingSession())
                {
                    // Stopped before the status update so a slow update cannot overlap another
                    // attach attempt. Scripting is then released as in the direct-connect path.
                    StopConnectProbeTimer();
                    UpdateStatusFromSession();
                    AddLog(Localization.Get("LogConnectedSuccess"));
                    UpdateConnectButtonState();
                    ReleaseScriptingQuietly();
                }
            }
            catch { /* swallow everything; retry next tick */ }
        }
    }
}
