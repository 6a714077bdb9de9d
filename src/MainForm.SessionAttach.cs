using System;
using System.Windows.Forms;

namespace SAPMassUploader
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// After SAP Logon, session may not be ready immediately. Tries matching by System/Client/User during connect flow.
        /// </summary>
        private bool TryAttachPendingSession()
        {
            var sessions = GetActiveSessions(true, false, true);
            if (sessions == null || sessions.Count == 0)
                return false;

            SessionInfo pick = null;
            SessionInfo fallbackClientMatch = null;
            SessionInfo fallbackSystemMatch = null;

            foreach (var s in sessions)
            {
                if (s?.Session == null)
                    continue;
                // An empty pending system matches any system. Only the session's name is
                // normalized, so the pending value must already be in normalized form to match.
                bool systemOk = string.IsNullOrEmpty(_pendingConnectSystem) ||
                    string.Equals(NormalizeSystemNameForMatch(s.SystemName ?? ""), _pendingConnectSystem, StringComparison.OrdinalIgnoreCase);
                if (!systemOk)
                    continue;

                bool clientOk = string.IsNullOrEmpty(_pendingConnectClient) ||
                    string.Equals((s.Client ?? "").Trim(), _pendingConnectClient, StringComparison.OrdinalIgnoreCase);

                bool userOk = true;
                if (!string.IsNullOrEmpty(_pendingConnectUser))
                {
                    try
                    {
                        // Reading the session user can throw; that counts as a user mismatch, so
                        // the session can still serve as a fallback.
                        string sessionUser = (s.Session?.Info?.User ?? "").ToString().Trim();
                        userOk = string.Equals(sessionUser, _pendingConnectUser, StringComparison.OrdinalIgnoreCase);
                    }
                    catch
                    {
                        userOk = false;
                    }
                }

                // Priority: the first session matching client and user wins outright. Otherwise
                // the first client-only match is used, then the first system match. For sessions
                // [A: client ok, user wrong; B: both ok], B is chosen.
                if (clientOk && userOk)
                {
                    pick = s;
                    break;
                }

                if (clientOk)
                    fallbackClientMatch = fallbackClientMatch ?? s;
                // Kept regardless of client, so a system match alone is enough to attach.
                fallbackSystemMatch = fallbackSystemMatch ?? s;
            }

            SessionInfo chosen = pick ?? fallbackClientMatch ?? fallbackSystemMatch;
            if (chosen == null)
                return false;

            sapSession = chosen.Session;
            sapConnection = chosen.Connection;
            _currentRecorderSession = chosen;
            return true;
        }

        /// <summary>
        /// Makes sure a scripting session is available: reacquires the saved one if possible,
        /// otherwise resets the saved state and falls back to the logon form.
        /// </summary>
        private bool EnsureScriptingForExecution()
        {
            if (sapSession != null)
                return true;
            // Session was lost but system name still saved — try to reacquire it first.
            if (!string.IsNullOrEmpty(_savedSapSystemName))
            {
                if (ReacquireScriptingSession())
                {
                    AddLog(Localization.Get("LogConnectingTo", _savedSapStatusText ?? _savedSapSystemName));
                    return true;
                }
                AddLog(Localization.Get("LogSessionNoLongerActive"));
            }
            // Saved connection is gone — reset state, ask for logon, then retry attach.
            _savedSapStatusText = null;
            // Once the name is cleared, IsSapLogicallyConnected turns false and
            // ReacquireScriptingSession refuses until sapSession or a saved name is set again.
            _savedSapSystemName = null;
            SetStatusText(Localization.Get("LblSAPNotConnected"), System.Drawing.Color.Red);
            UpdateConnectButtonState();
            // The retry succeeds only if the logon step leaves sapSession set or a saved system
            // name present.
            return EnsureConnectionWithLogonForm() && ReacquireScriptingSession();
        }

        /// <summary>True when the scripting session pointer still exists, or a system had already been connected once.</summary>
        private bool IsSapLogicallyConnected
        {
            get
            {
                return (sapSession != null) || !string.IsNullOrEmpty(_savedSapSystemName);
            }
        }

        /// <summary>Restores scripting session / connection for the saved system and client after a lost reference.</summary>
        private bool ReacquireScriptingSession()
        {
            if (sapSession != null)
                return true;
            if (string.IsNullOrEmpty(_savedSapSystemName))
                return false;
            try
            {
                var all = GetActiveSessions(true, false, true);
                if (all == null || all.Count == 0)
                    return false;
                foreach (var s in all)
                {
                    if (s?.Session == null)
                        continue;
                    string sn = NormalizeSystemNameForMatch(s.SystemName ?? "");
                    string want = NormalizeSystemNameForMatch(_savedSapSystemName ?? "");
                    if (string.Equals(sn, want, StringComparison.OrdinalIgnoreCase))
                    {
                        string sc = (s.Client ?? "").Trim();
                        // An empty saved client accepts any client, and the first matching session
                        // in list order is taken.
                        if (string.IsNullOrEmpty(_savedSapClient) ||
                            string.Equals(sc, (_savedSapClient ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                        {
                            sapSession = s.Session;
                            sapConnection = s.Connection;
                            _currentRecorderSession = s;
                            return true;
                        }
                    }
                }
            }
            catch
            {
            }
            // Reached both when nothing matches and when enumeration throws.
            return false;
        }
    }
}
