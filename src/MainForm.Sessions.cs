/*
 * Lists the open SAP GUI scripting sessions and returns one SessionInfo per session, each with a
 * display label built from its system, client, user and screen. It gets the GUI object from
 * GetSapGuiObject and reaches the scripting engine by reflection or late binding. It then walks
 * the engine's connections and each connection's sessions through their COM Children collections.
 * The silent flag hides AddLog output, includeUiDetails adds the transaction and window title, and
 * includeComRefs keeps live COM objects in the results. Without includeComRefs, the objects it
 * uses are released and a garbage collection is forced at the end.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SAPMassUploader
{
    public partial class MainForm
    {
        /// <summary>
        /// Returns an empty list when the GUI object or scripting engine cannot be obtained. A
        /// failure while enumerating ends only that level, so the caller gets whatever was
        /// collected up to that point.
        /// </summary>
        private List<SessionInfo> GetActiveSessions(bool silent = false, bool includeUiDetails = false, bool includeComRefs = true)
        {
            var sessions = new List<SessionInfo>();

            try
            {
                dynamic gui = GetSapGuiObject(silent);
                if (gui == null)
                {
                    if (!silent)
                    {
                        AddLog(Localization.Get("LogSAPGuiObjectFailed"));
                        AddLog(Localization.Get("LogTipSapGui"));
                    }
                    return sessions;
                }
                
                if (!silent)
                {
                    AddLog(Localization.Get("LogSapGuiObjectReceived"));
                }
                dynamic engine = null;
                // Reads GetScriptingEngine as a property through reflection first, then falls back
                // to invoking QueryInterface. Any exception from either call leaves engine null
                // for the late-bound attempt below.
                try { engine = gui.GetType().InvokeMember("GetScriptingEngine", System.Reflection.BindingFlags.GetProperty, null, gui, null); } 
                catch { try { engine = gui.GetType().InvokeMember("QueryInterface", System.Reflection.BindingFlags.InvokeMethod, null, gui, null); } catch { } }

                if (engine == null)
                {
                    // This late-bound read is the last attempt, and its failure is the case
                    // reported to the user as scripting not being available.
                    try { engine = gui.GetScriptingEngine; }
                    catch (Exception exEng)
                    {
                        if (!silent)
                        {
                            AddLog(Localization.Get("LogScriptingNotAvailable", exEng.Message));
                            AddLog(Localization.Get("LogTipEnableScripting"));
                        }
                        return sessions;
                    }
                }

                if (engine == null)
                {
                    if (!silent) AddLog(Localization.Get("LogScriptingNull"));
                    return sessions;
                }

                if (!silent)
                {
                    AddLog(Localization.Get("LogScriptingSaved"));
                }

                try
                {
                    // The count is read once up front, so a connection that cannot be fetched by
                    // index later fails inside its own try and is skipped.
                    int connCount = engine.Children.Count;
                    if (!silent)
                    {
                        AddLog(Localization.Get("LogConnectionsFound", connCount));
                    }

                    for (int ci = 0; ci < connCount; ci++)
                    {
                        try
                        {
                            dynamic conn = null;
                            try
                            {
                                dynamic connections = engine.Children;
                                // COM collections here are indexed by calling the collection like
                                // a method with the zero-based position.
                                conn = connections(ci);
                            }
                            catch { continue; }
                            if (conn == null) continue;

                            int sesCount = 0;
                            // If the session collection cannot be read, the whole connection is
                            // skipped rather than listed with zero sessions.
                            try
                            {
                                dynamic connSessions = conn.Children;
                                if (connSessions != null) sesCount = connSessions.Count;
                            }
                            catch { continue; }

                            string connDescription = "";
                            try { connDescription = ((conn.Description ?? "").ToString().Trim()); } catch { }
                            // Label fallback order is Description, then Name, then a generated
                            // text such as "Connection 0" for index 0.
                            if (string.IsNullOrWhiteSpace(connDescription))
                            {
                                try { connDescription = ((conn.Name ?? "").ToString().Trim()); } catch { }
                            }

                            if (string.IsNullOrWhiteSpace(connDescription)) connDescription = string.Format("Connection {0}", ci);
                            for (int si = 0; si < sesCount; si++)
                            {
                                try
                                {
                                    dynamic session = null;
                                    dynamic info = null;
                                    string systemName = "";
                                    string user = "";
                                    string client = "";
                                    string transaction = "";
                                    string screenTitle = "";
                                    
                                    // The session object is only needed for COM references or UI details
                                    if (includeComRefs || includeUiDetails)
                                    {
                                        // Without either flag the session object is never fetched.
                                        // systemName then stays empty, so the label uses the
                                        // connection description plus a " [Session ci/si]" suffix.
                                        session = conn.Children(si);
                                        try { info = session.Info; } catch { info = null; }

                                        if (info != null)
                                        {
                                            try { systemName = (string)(info.SystemName ?? ""); } catch { }
                                            try { user = (string)(info.User ?? ""); } catch { }
                                            try { client = (string)(info.Client ?? ""); } catch { }

                                            // Try to grab transaction and title only if UI details requested
                                            if (includeUiDetails)
                                            {
                                                try { transaction = (string)(info.Transaction ?? ""); } catch { }
                                                try
                                                {
                                                    // Uses the main window "wnd[0]" and prefers its
                                                    // Text, falling back to Title when Text is empty.
                                                    dynamic titleItem = session.FindById("wnd[0]");
                                                    screenTitle = (string)(titleItem.Text ?? "");
                                                    if (string.IsNullOrEmpty(screenTitle))
                                                    {
                                                        screenTitle = (string)(titleItem.Title ?? "");
                                                    }
                                                }
                                                catch { }
                                            }
                                        }
                                    }

                                    // Build description
                                    string systemPrefix = !string.IsNullOrEmpty(systemName) ? systemName + " - " + client + "/" + user : connDescription;
                                    // Example: system "PRD", client "100" and user "USER1" give
                                    // the prefix "PRD - 100/USER1". A transaction "VA01" then adds
                                    // " [VA01]". Without a transaction, a 40-character title is
                                    // cut to 27 characters plus "..." (30 in total). With no UI
                                    // details the suffix becomes " [Session 0/2]".
                                    string suffix = "";
                                    if (includeUiDetails && !string.IsNullOrEmpty(transaction)) suffix = " [" + transaction + "]";
                                    else if (includeUiDetails && !string.IsNullOrEmpty(screenTitle)) { var displayTitle = screenTitle.Length > 30 ? screenTitle.Substring(0, 27) + "..." : screenTitle; suffix = " [" + displayTitle + "]"; }
                                    else suffix = string.Format(" [Session {0}/{1}]", ci, si);
                                    string description = systemPrefix + suffix;
                                    // Only SystemName and Client are trimmed. Connection and
                                    // Session are stored only when includeComRefs is set, so the
                                    // caller then holds those live COM objects.
                                    sessions.Add(new SessionInfo { ConnectionIndex = ci, SessionIndex = si, DisplayText = description, SystemName = (systemName ?? "").Trim(), Client = (client ?? "").Trim(), Transaction = transaction, ScreenTitle = screenTitle, Connection = includeComRefs ? conn : null, Session = includeComRefs ? session : null });
                                    
                                    if (!silent)
                                    {
                                        AddLog(Localization.Get("LogSessionFound", description));
                                    }

                                    // Loosely release per-session COM objects only if NOT keeping them
                                    if (!includeComRefs && session != null) { try { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(session); } catch { } session = null; }
                                }
                                catch (Exception exSession)
                                {
                                    // An error here skips only this session, and the loop
                                    // continues with the next index of the same connection.
                                    if (!silent) AddLog(Localization.Get("LogSessionIterateError", exSession.Message));
                                }
                            }

                            // The connection object is released after all of its sessions have
                            // been processed, and only when references are not kept.
                            if (!includeComRefs && conn != null) { try { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(conn); } catch { } conn = null; }
                        }
                        catch { }
                    }
                }
                catch (Exception eSess)
                {
                    if (!silent)
                    {
                        // This catches failures outside the per-connection handlers, such as
                        // reading the connection count. Sessions gathered before the failure are
                        // still returned.
                        AddLog(Localization.Get("LogSessionIterateError", eSess.Message));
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
            finally
            {
                // The cleanup runs even after an early return. The sapApplication field is cleared
                // only when both sapSession and sapConnection are null.
                if (!includeComRefs)
                {
                    // drop the application reference when no connection or session is held
                    try { if (sapApplication != null && sapSession == null && sapConnection == null) sapApplication = null; } catch { }
                    // Forcing a collection and waiting for finalizers lets the runtime release COM
                    // wrappers not freed explicitly, such as the GUI, engine and info objects.
                    GC.Collect(); GC.WaitForPendingFinalizers();
                }
            }

            return sessions;
        }
    }
}
