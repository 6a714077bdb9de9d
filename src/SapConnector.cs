/*
 * Finds a running SAP GUI scripting session through COM late binding. GetActiveSession first scans
 * the running-object table: GetAllSapObjectsFromROT collects every registered object whose moniker
 * display name contains "SAPGUI", and TryGetSessionFromApp walks each one's connections and
 * sessions for a usable session. If that finds nothing, the same walk runs on objects that
 * Marshal.GetActiveObject returns for two ProgIDs. All member access goes through reflection
 * helpers that turn failures into null, so an unreachable SAP GUI gives null rather than an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SAPMassUploader
{
    public class SapConnector
    {
        // Windows API
        [DllImport("ole32.dll")]
        private static extern int GetRunningObjectTable(int reserved, out System.Runtime.InteropServices.ComTypes.IRunningObjectTable prot);

        [DllImport("ole32.dll")]
        private static extern int CreateBindCtx(int reserved, out System.Runtime.InteropServices.ComTypes.IBindCtx ppbc);

        /// <summary>
        /// Returns null when neither lookup finds a session; log may be null, since the only use of
        /// it checks for null first.
        /// </summary>
        public static object GetActiveSession(Action<string> log)
        {
            // Method 1: ROT (强力搜索)
            var session = FindSessionViaROT(log);
            if (session != null) return session;

            // Method 2: GetActiveObject
            session = FindSessionViaGetActiveObject(log);
            if (session != null) return session;

            return null;
        }

        /// <summary>The SAPGUI object (the one with GetScriptingEngine): the running-object table first, then GetActiveObject.</summary>
        public static object GetSapGuiObject(Action<string> log)
        {
            // The loop returns its first element, so only the first SAPGUI entry in the table is
            // used, with no check that it has GetScriptingEngine.
            foreach (var app in GetAllSapObjectsFromROT(log))
                return app;
            // GetActiveObject throws when the ProgID is not registered or not running; the
            // exception is swallowed and the next ID is tried.
            foreach (string id in new[] { "SAPGUI", "SAPGUI.Application" })
            {
                try
                {
                    object app = Marshal.GetActiveObject(id);
                    if (app != null) return app;
                }
                catch { }
            }
            // Only for the in-memory SAP GUI stand-in (stubs/SapGuiStandIn) where SAP GUI can't be reached through COM.
            return AppDomain.CurrentDomain.GetData("SAPGUI");
        }

        private static object FindSessionViaROT(Action<string> log)
        {
            foreach (var app in GetAllSapObjectsFromROT(log))
            {
                var s = TryGetSessionFromApp(app, log);
                if (s != null) return s;
            }
            return null;
        }

        private static object FindSessionViaGetActiveObject(Action<string> log)
        {
            string[] progIds = { "SAPGUI", "SAPGUI.Application" };
            foreach (string id in progIds)
            {
                try
                {
                    object app = Marshal.GetActiveObject(id);
                    if (app != null)
                    {
                        var s = TryGetSessionFromApp(app, log);
                        if (s != null) return s;
                    }
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Collects every matching entry, not just the first; the inner catch skips a single bad
        /// moniker so the scan goes on, while a setup failure is logged and returns whatever was
        /// gathered so far.
        /// </summary>
        private static List<object> GetAllSapObjectsFromROT(Action<string> log)
        {
            List<object> results = new List<object>();
            System.Runtime.InteropServices.ComTypes.IRunningObjectTable rot = null;
            System.Runtime.InteropServices.ComTypes.IEnumMoniker monikers = null;
            System.Runtime.InteropServices.ComTypes.IBindCtx bindCtx = null;

            try
            {
                if (GetRunningObjectTable(0, out rot) != 0 || rot == null) return results;
                rot.EnumRunning(out monikers);
                monikers.Reset();

                if (CreateBindCtx(0, out bindCtx) != 0 || bindCtx == null) return results;

                System.Runtime.InteropServices.ComTypes.IMoniker[] monikerArray = new System.Runtime.InteropServices.ComTypes.IMoniker[1];
                
                // Next returns 0 only while it fetched the one requested moniker; any other result
                // ends the walk.
                while (monikers.Next(1, monikerArray, System.IntPtr.Zero) == 0)
                {
                    try
                    {
                        string displayName; 
                        monikerArray[0].GetDisplayName(bindCtx, null, out displayName);

                        // The match is a case-insensitive substring test, so "SAPGUI" and
                        // "sapgui.application" both qualify.
                        if (!string.IsNullOrEmpty(displayName) && displayName.IndexOf("SAPGUI", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            object app;
                            if (rot.GetObject(monikerArray[0], out app) == 0 && app != null)
                            {
                                results.Add(app);
                            }
                        }
                    }
                    catch { }
                }
            }
            catch (Exception ex) { if (log != null) log("ROT Error: " + ex.Message); }
            finally
            {
                // The table, enumerator and bind context are released in finally whether or not
                // the scan succeeded; the collected objects are not released because they are
                // returned to callers.
                if (rot != null) Marshal.ReleaseComObject(rot);
                if (monikers != null) Marshal.ReleaseComObject(monikers);
                if (bindCtx != null) Marshal.ReleaseComObject(bindCtx);
            }
            return results;
        }

        private static object TryGetSessionFromApp(object sapObj, Action<string> log)
        {
            if (sapObj == null) return null;
            try
            {
                object app = null;
                try
                {
                    // If GetScriptingEngine cannot be invoked, the object is taken to be the
                    // scripting engine already and is used directly.
                    app = sapObj.GetType().InvokeMember("GetScriptingEngine",
                        System.Reflection.BindingFlags.InvokeMethod, null, sapObj, null);
                }
                catch
                {
                    app = sapObj;
                }

                if (app == null) return null;

                object conns = GetProperty(app, "Connections");
                if (conns == null) return null;
                // The cast unboxes directly, so a null or non-int Count throws, and the outer
                // catch turns that into null for this whole object.
                int connCount = (int)GetProperty(conns, "Count");

                for (int i = 0; i < connCount; i++)
                {
                    object conn = GetItem(conns, i);
                    if (conn == null) continue;

                    object sessions = GetProperty(conn, "Sessions");
                    // Children serves as the collection for connection objects that have no
                    // Sessions property.
                    if (sessions == null) sessions = GetProperty(conn, "Children");
                    if (sessions == null) continue;

                    int sessCount = (int)GetProperty(sessions, "Count");

                    for (int j = 0; j < sessCount; j++)
                    {
                        object sess = GetItem(sessions, j);
                        if (sess == null) continue;

                        // A session is accepted only if its Info property reads as non-null, so
                        // the first session with readable Info across all connections is returned.
                        object info = GetProperty(sess, "Info");
                        if (info != null)
                        {
                            return sess;
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        // --- COM Helpers ---
        private static object GetProperty(object obj, string name)
        {
            // Null comes back both when the property's value is null and when access throws, so
            // callers cannot tell the two apart.
            try { return obj.GetType().InvokeMember(name, System.Reflection.BindingFlags.GetProperty, null, obj, null); }
            catch { return null; }
        }

        private static object GetItem(object collection, int index)
        {
            // Tries the zero-based index first; if that throws, retries with index + 1 for
            // one-based collections, so for i = 0 the second attempt asks for Item(1).
            try { return collection.GetType().InvokeMember("Item", System.Reflection.BindingFlags.InvokeMethod, null, collection, new object[] { index }); }
            catch 
            {
                try { return collection.GetType().InvokeMember("Item", System.Reflection.BindingFlags.InvokeMethod, null, collection, new object[] { index + 1 }); }
                catch { return null; }
            }
        }
    }
}
