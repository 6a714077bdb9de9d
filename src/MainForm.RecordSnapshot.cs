/*
 * Captures the current SAP GUI screen into recordSnapshot. CollectScreenElements gathers element
 * values from wnd[0] and popups wnd[1] to wnd[3]. TakeRecordSnapshot copies them in and, on a
 * fresh snapshot, also stores the transaction, screen number and main window title. Errors are
 * swallowed.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.Net.Http;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Security;
using System.Text.Json;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SAPMassUploader
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// With clearFirst false, new values are merged over the existing snapshot, and the stored
        /// transaction, screen and title stay unchanged.
        /// </summary>
        private void TakeRecordSnapshot(bool clearFirst = true)
        {
            if (clearFirst) recordSnapshot.Clear();
            try
            {
                var elements = CollectScreenElements(sapSession);
                foreach (var kv in elements)
                    recordSnapshot[kv.Key] = kv.Value ?? "";
                if (clearFirst)
                {
                    // Store transaction, screen number and window title of the recorded screen
                    var info = sapSession.Info;
                    _lastRecordTransaction = (info?.Transaction ?? "").ToString();
                    // -1 marks an unknown screen when Info or its ScreenNumber is null.
                    _lastRecordScreen      = info != null && info.ScreenNumber != null ? (int)info.ScreenNumber : -1;
                    try
                    {
                        var win0 = sapSession.FindById("wnd[0]");
                        _lastRecordTitle = (win0?.Text ?? "").ToString();
                    }
                    catch { _lastRecordTitle = ""; }
                }
            }
            catch { }
        }

        private List<KeyValuePair<string, string>> CollectScreenElements(dynamic session)
        {
            // Keys compare ignoring case, so IDs differing only in case share one entry.
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                CollectElementsFromContainer(session, "wnd[0]", values);
                // The first FindById that throws ends the popup scan, while a null window is just
                // skipped.
                for (int w = 1; w <= 3; w++)
                {
                    try
                    {
                        var wnd = session.FindById($"wnd[{w}]");
                        if (wnd != null) CollectElementsFromContainer(session, $"wnd[{w}]", values);
                    }
                    catch { break; }
                }
            }
            catch { }
            return values.Select(kv => new KeyValuePair<string, string>(kv.Key, kv.Value ?? "")).ToList();
        }
    }
}
