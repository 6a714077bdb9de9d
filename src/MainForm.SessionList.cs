/*
 * Lists the sessions of the SAP GUI connection held in sapConnection and re-attaches the form to a
 * session chosen by connection and session index, using late-bound COM objects reached through
 * dynamic. GetSessionsFromCurrentConnection only reads: it builds SessionInfo entries that carry
 * both indices plus the live connection and session objects. AttachSelectedSessionByIndex walks
 * the scripting engine's children by those indices and replaces the three shared fields together
 * only when every step succeeds. Failures are swallowed and surface as an empty list or a false
 * result.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Windows.Forms;

namespace SAPMassUploader
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Shared attachment state that AttachSelectedSessionByIndex sets as a group; sapConnection
        /// is also the source that the session listing enumerates.
        /// </summary>
        private dynamic sapApplication;
        private dynamic sapConnection;
        private dynamic sapSession;
        /// <summary>
        /// Returns an empty list, never null, when no connection is held or its children can't be
        /// read; silent only controls whether an outer failure is logged.
        /// </summary>
        private List<SessionInfo> GetSessionsFromCurrentConnection(bool silent = true)
        {
            List<SessionInfo> list = new List<SessionInfo>();
            if (sapConnection == null)
            {
                return list;
            }
            try
            {
                // Stays 0 when the Id has no con[n] part, because the empty group makes int.Parse
                // throw into the empty catch; an Id containing "con[2]" yields 2.
                int connectionIndex = 0;
                try
                {
                    connectionIndex = int.Parse(System.Text.RegularExpressions.Regex.Match((string)sapConnection.Id, @"con\[(\d+)\]").Groups[1].Value);
                }
                catch
                {
                }
                int sessionCount = 0;
                try
                {
                    dynamic sessions = sapConnection.Children;
                    if (sessions != null)
                    {
                        sessionCount = sessions.Count;
                    }
                }
                catch
                {
                    // If the children collection can't be read, the empty list is returned rather
                    // than looping over a guessed count.
                    return list;
                }
                for (int i = 0; i < sessionCount; i++)
                {
                    // Each session is read inside its own try, so one unreadable session is
                    // skipped without losing the others.
                    try
                    {
                        dynamic session = sapConnection.Children(i);
                        dynamic info = session.Info;
                        // Sessions without Info are omitted, so a position in the list can differ
                        // from its SessionIndex; callers should use the stored index.
                        if (info == null)
                        {
                            continue;
                        }
                        string systemName = "";
                        string userName = "";
                        string clientName = "";
                        // Each property is read separately, so one failing read leaves only that
                        // value empty.
                        try
                        {
                            systemName = (info.SystemName ?? "");
                        }
                        catch
                        {
                        }
                        try
                        {
                            userName = (info.User ?? "");
                        }
                        catch
                        {
                        }
                        try
                        {
                            clientName = (info.Client ?? "");
                        }
                        catch
                        {
                        }
                        // System "PRD", client "100" and user "U1" give "PRD - 100/U1".
                        string displayTextCore = ((((systemName) != "") ? systemName : "") + " - " + clientName) + "/" + userName;
                        string displayText = displayTextCore;
                        // With no system name, a localized client/user text replaces the text
                        // built above.
                        if (String.IsNullOrEmpty(systemName))
                        {
                            displayText = Localization.Get("LogSessionClientUser", clientName, userName);
                        }
                        // The suffix makes entries unique per connection and session, e.g.
                        // "[Session 0/2]"; Transaction and ScreenTitle are left empty here.
                        list.Add(new SessionInfo
                        {
                            ConnectionIndex = connectionIndex,
                            SessionIndex = i,
                            DisplayText = $"{displayText} [Session {connectionIndex}/{i}]",
                            SystemName = (systemName ?? "").Trim(),
                            Client = (clientName ?? "").Trim(),
                            Transaction = "",
                            ScreenTitle = "",
                            Connection = sapConnection,
                            Session = session
                        });
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                if (!silent)
                {
                    AddLog(Localization.Get("LogGetSessionsError", ex.Message));
                }
            }
            return list;
        }
        private bool AttachSelectedSessionByIndex(int connectionIndex, int sessionIndex)
        {
            try
            {
                // Any null object or thrown exception along the chain ends in false.
                dynamic guiRoot = GetSapGuiObject(true);
                if (guiRoot == null)
                {
                    return false;
                }
                dynamic application = null;
                try
                {
                    application = guiRoot.GetScriptingEngine;
                }
                catch
                {
                    return false;
                }
                if (application == null)
                {
                    return false;
                }
                dynamic connection = null;
                dynamic session = null;
                try
                {
                    dynamic connections = application.Children;
                    // The COM collections are called with the index; a missing index or any
                    // failure is caught and yields false.
                    connection = connections(connectionIndex);
                    if (connection == null)
                    {
                        return false;
                    }
                    dynamic sessions = connection.Children;
                    session = sessions(sessionIndex);
                    if (session == null)
                    {
                        return false;
                    }
                }
                catch
                {
                    return false;
                }
                // The fields are assigned only after both lookups succeed, so a failed attach
                // leaves the previous attachment in place.
                sapApplication = application;
                sapConnection = connection;
                sapSession = session;
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
