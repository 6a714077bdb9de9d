/*
 * Replays the recorded SAP GUI actions against one row of dataTable and writes the outcome into
 * that row's LOG and LOG_TYPE cells when the ExecContext says those columns exist. Each call may
 * first back-fill the previous row's status, then clears the log cells. It then either hands the
 * row to ExecuteBatchInput for TRANSACTION templates or walks the actions in order. For every
 * enabled action it picks the value (recorded default or mapped column), resolves the GUI element
 * through a chain of fallback paths, and dispatches on action.Type, with waits and status-bar
 * reads keyed to ctx.LastStatusBarActionIdx. ExecContext is shared across rows, so the back-fill
 * only fires when callers pass consecutive row indexes.
 */
using System;
using Microsoft.CSharp.RuntimeBinder;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Text.Json;
using System.Security.Cryptography;
using System.Threading;

namespace SAPMassUploader
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// rowIndex indexes dataTable.Rows, and startRowOfRun is only forwarded to
        /// ExecuteBatchInput here. Throws when sapSession is null, and rethrows any failure raised
        /// inside the action loop after recording it on the row.
        /// </summary>
        private void ExecuteTemplate(int rowIndex, int startRowOfRun, ExecContext ctx)
        {
            // A back-fill happens only when this row directly follows the last executed one, the
            // LOG column exists, a session is open and some action is marked as the status-bar
            // action. Example: LastExecutedRowIndex 4 and rowIndex 5 give backfillRowIndex 4,
            // while a jump from row 2 to row 5 gives -1 and nothing is re-read.
            int backfillRowIndex = (ctx.LastExecutedRowIndex == rowIndex - 1 && ctx.HasLogColumn && sapSession != null && ctx.LastStatusBarActionIdx >= 0) ? rowIndex - 1 : -1;
            // Recorded before any throw below, so even a row that fails at once counts as executed
            // for the next call's back-fill test.
            ctx.LastExecutedRowIndex = rowIndex;
            if (backfillRowIndex >= 0)
            {
                // Failures are swallowed so that refreshing the previous row's status can never
                // stop the current row from running.
                try
                {
                    TryBackfillRowStatusFromSap(backfillRowIndex, ctx.HasLogTypeColumn, 1, 0);
                }
                catch { }
            }

            // Cleared after the back-fill, so that read could still use whatever cached status bar
            // the previous row left behind.
            _cachedSbar = null;    // invalidate status bar COM cache for this SAP session

            // This check sits outside the try below, so a missing session throws without clearing
            // LOG and without the catch block writing an error into the row.
            if (sapSession == null) throw new Exception(Localization.Get("ErrSAPNotConnected"));

            var dataRow = dataTable.Rows[rowIndex];
            bool hasLogCol = ctx.HasLogColumn;
            bool hasLogTypeCol = ctx.HasLogTypeColumn;

            // Clear log columns before execution
            if (hasLogCol)
            {
                // Emptying the cells here lets the IfEmpty helpers and the post-execution checks
                // tell messages from this run apart from those left by an earlier run.
                dataRow["LOG"] = "";
                if (hasLogTypeCol) dataRow["LOG_TYPE"] = "";
            }

            // TRANSACTION mode (for .bdc files) — uses SAP BDC file loading macro
            if (actions.Count > 0 && actions[0].ScriptType == "TRANSACTION")
            {
                // The mode is decided only by the first action's ScriptType, and the whole row is
                // then handled by ExecuteBatchInput. Its exceptions are not caught by the handler
                // at the end of this method.
                ExecuteBatchInput(dataRow, rowIndex, startRowOfRun, ctx);
                return;
            }

            // Everything from here on is wrapped so that any exception first gets an error written
            // to the row and is then rethrown to the caller.
            try
            {
            // Flag to defer a short wait until the next action (after a navigation action)
            bool pendingLeaveWait = false;
            // Flag to track whether a validation error was detected in the status bar
            bool hasError = false;
            // Cache popup check result — no need to scan all windows for every element
            bool popupScanned = false;
                // Copied once so every branch compares the loop index against the same status-bar
                // action. An index of -1 means no action triggers a final status read, which also
                // disables the post-execution rescan below.
                int lastStatusBarActionIdx = ctx.LastStatusBarActionIdx;
                // cached wnd[0] object for send_key
                object cachedMainWindow = null;

            // Actions run strictly in template order. A failing action is logged and the loop
            // moves on, so later actions still run against whatever screen SAP shows.
            for (int i = 0; i < actions.Count; i++)
            {
                // The pump runs before the Enabled check, so it fires at i = 0, 20, 40 and so on,
                // whether or not those actions are disabled.
                if (i % 20 == 0) PumpUiMessages(false); // keep UI responsive / allow hotkeys

                    var action = actions[i];
                    // Disabled actions are skipped before any value mapping, wait or lookup, so a
                    // pending leave wait carries over to the next enabled action.
                    if (!action.Enabled) continue;

                    // Determine value to send using fast mapping cache
                    string valToSend = action.Value;
                    // Only actions not marked UseDefault can take data from the row. The mapping
                    // is keyed by action index i, so it must match the current order of actions.
                    bool isDynamicAction = !action.UseDefault;
                    // When no column is mapped for this index, the action quietly keeps its
                    // recorded Value.
                    if (isDynamicAction && ctx.MappedColumnsByActionIndex.TryGetValue(i, out var mappedColName))
                    {
                            // Preserve leading zeros such as purchase account group "000000000000999980".
                            valToSend = FormatValuePreservingLeadingZeros(dataRow[mappedColName]);
                    }

                    // Deferred wait: previous action was a navigation (Enter/F-key/press)
                    if (pendingLeaveWait)
                    {
                        // The flag is set by the press, send_key and navigation invoke_method
                        // branches. It costs one 2 ms pause and is cleared, so it applies to the
                        // next action only.
                        Thread.Sleep(2);
                        pendingLeaveWait = false;
                    }

                    // Find element (cross-window search: wnd[0], wnd[1], or any UI element)
                    object element = null;
                    string rawElementId = action.ElementId;
                    // A null NormalizedElementId falls back to the raw ID, so every later step
                    // works on the same path string.
                    string resolvedElementId = action.NormalizedElementId ?? rawElementId;
                    // Any ID that mentions wnd[1], in any letter case, is treated as a popup
                    // action and gets the extra focus and wait handling below.
                    bool isPopupAction = resolvedElementId.IndexOf("wnd[1]", StringComparison.OrdinalIgnoreCase) >= 0;

                    // IDs containing %_ are skipped outright: no lookup, no error and no LOG entry
                    // for them.
                    if (resolvedElementId.Contains("%_"))
                    {
                        continue;
                    }

                    // Checked on every action, so a session dropped mid-row ends the row. The
                    // throw goes to the catch at the end, which writes to LOG and rethrows.
                    if (sapSession == null)
                    {
                        AddLog(Localization.Get("LogSapSessionLost"));
                        throw new Exception(Localization.Get("ErrSAPSessionLost"));
                    }
                    // The popup preparation runs for each popup action until wnd[1] has been found
                    // once. Later popup actions in this row then skip it.
                    if (isPopupAction && !popupScanned)
                    {
                        try
                        {
                            object w1 = SafeFindById(sapSession, "wnd[1]");
                            // popupScanned is set only when wnd[1] is found, so a missing popup is
                            // probed again on the next popup action. A failed focus does not stop
                            // the lookup.
                            if (w1 != null)
                            {
                                SafeInvokeMethod(w1, "SetFocus");
                                popupScanned = true; // popup exists — no need to rescan
                            }
                        }
                        catch { }
                        // Polls Busy at most 5 times with 5 ms between polls and leaves early once
                        // SAP reports idle. A read that throws just counts as one more poll, so
                        // the worst case is about 25 ms plus the fixed 8 ms pause after the loop.
                        int wait = 0;
                        while (wait < 5 && sapSession != null)
                        {
                            try
                            {
                                if (!(bool)sapSession.Busy) break;
                            }
                            catch { }
                            Thread.Sleep(5); wait++;
                        }
                        Thread.Sleep(8);
                    }

                    // Smart element lookup - targeted resolution only
                    // 1. Try using the resolved path first
                    object foundElement = null;
                    bool isFound = false;
                    bool lookupFatal = false;

                    // TryFindById reports both the element and whether the failure is fatal.
                    // lookupFatal only stops the popup retries below, and the other fallbacks
                    // still run.
                    TryFindById(sapSession, resolvedElementId, out foundElement, out lookupFatal);

                    // SAP can report transient busy state while popup/field is already attached.
                    // Wait a little longer for dynamic targets before fallback paths.
                    if (foundElement == null && isPopupAction)
                    {
                        // Up to 5 more attempts 10 ms apart, so a popup field that is still being
                        // built gets roughly 50 ms extra. Only IDs flagged as popup actions get
                        // this retry.
                        for (int retry = 0; retry < 5 && !lookupFatal && foundElement == null; retry++)
                        {
                            Thread.Sleep(10);
                            TryFindById(sapSession, resolvedElementId, out foundElement, out lookupFatal);
                        }
                    }

                    if (foundElement != null)
                    {
                        element = foundElement;
                        isFound = true;
                    }

                    // 2. If not found, try the original (raw) element ID
                    if (!isFound && resolvedElementId != rawElementId) 
                    {
                        // Only tried when normalization changed the ID. A hit is logged so the
                        // user can see the normalized path did not match.
                        object rawObj = SafeFindById(sapSession, rawElementId);
                        if (rawObj != null)
                        {
                            element = rawObj;
                            isFound = true;
                            AddLog(Localization.Get("LogUsedOriginalPath"));
                        }
                    }

                    // 3. If the path is long, try only the last part
                    if (!isFound && resolvedElementId.Contains("/usr/"))
                    {
                        // The last segment must be non-empty: a trailing slash makes lastSlash
                        // equal Length - 1 and skips this step. Example: wnd[0]/usr/subA/ctxtFIELD
                        // yields lastPart ctxtFIELD and tryPath wnd[0]/usr/ctxtFIELD.
                        int lastSlash = resolvedElementId.LastIndexOf('/');
                        if (lastSlash > 0 && lastSlash < resolvedElementId.Length - 1)
                        {
                            string lastPart = resolvedElementId.Substring(lastSlash + 1);
                            // The short path is rooted in wnd[0] even when the original ID pointed
                            // into a popup window.
                            string tryPath = "wnd[0]/usr/" + lastPart;
                            object shortObj = SafeFindById(sapSession, tryPath);
                            if (shortObj != null)
                            {
                                element = shortObj;
                                isFound = true;
                                AddLog(Localization.Get("LogFoundByShortPath", new object[]{tryPath}));
                            }
                            
                            // DEEP SEARCH: Handle "KTOPL with Cyrillic К" (Straight K vs Cyrillic К)
                            // If not found, try replacing common Cyrillic look-alikes with Latin equivalents
                            if (!isFound)
                            {
                                // Only attempted when the short path failed and the last segment
                                // contains at least one of the listed Cyrillic capitals. Each of
                                // them is swapped for its look-alike Latin capital, and the
                                // rebuilt path is again rooted in wnd[0]/usr/.
                                if (lastPart.IndexOfAny("КТЕХРСОАВНМУ".ToCharArray()) >= 0)
                                {
                                    // Lowercase Cyrillic letters are not in the table and stay
                                    // unchanged.
                                    string latinPart = lastPart
                                        .Replace('К', 'K') // Cyrillic К -> Latin K
                                        .Replace('Т', 'T') // Cyrillic Т -> Latin T
                                        .Replace('Е', 'E') // Cyrillic Е -> Latin E
                                        .Replace('Х', 'X') // Cyrillic Х -> Latin X
                                        .Replace('Р', 'P') // Cyrillic Р -> Latin P
                                        .Replace('С', 'C') // Cyrillic С -> Latin C
                                        .Replace('О', 'O') // Cyrillic О -> Latin O
                                        .Replace('А', 'A') // Cyrillic А -> Latin A
                                        .Replace('В', 'B') // Cyrillic В -> Latin B
                                        .Replace('Н', 'H') // Cyrillic H -> Latin H
                                        .Replace('М', 'M') // Cyrillic M -> Latin M
                                        .Replace('У', 'Y'); // Cyrillic У -> Latin Y
                                    
                                    if (latinPart != lastPart)
                                    {
                                        string latinPath = "wnd[0]/usr/" + latinPart;
                                        object latinObj = SafeFindById(sapSession, latinPath);
                                        if (latinObj != null)
                                        {
                                            element = latinObj;
                                            isFound = true;
                                            AddLog(Localization.Get("LogFoundByLatinPath", new object[]{latinPart}));
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // 4. Dynamic SAP window handling:
                    // In popup/multi-window flows wnd[* ] can shift when another popup appears first.
                    // If original ID points to wnd[0], try wnd[1]; if it points to wnd[1], try wnd[0].
                    if (!isFound &&
                        (resolvedElementId.IndexOf("wnd[0]", StringComparison.OrdinalIgnoreCase) >= 0 ||
                         resolvedElementId.IndexOf("wnd[1]", StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        // Both window numbers are replaced by a placeholder, which is then filled
                        // with 0 or 1. Example: wnd[0]/usr/ctxtFIELD becomes
                        // wnd[{0}]/usr/ctxtFIELD, giving wnd[1]/usr/ctxtFIELD to try.
                        string windowTemplate = resolvedElementId
                            .Replace("wnd[0]", "wnd[{0}]")
                            .Replace("wnd[1]", "wnd[{0}]");

                        string pathInWnd0 = windowTemplate.Replace("{0}", "0");
                        string pathInWnd1 = windowTemplate.Replace("{0}", "1");

                        // An ID with wnd[0] tries only the wnd[1] variant. Otherwise the ID
                        // mentioned wnd[1], and only the wnd[0] variant is tried, so the window
                        // step 1 already searched is not searched again.
                        if (resolvedElementId.IndexOf("wnd[0]", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            object w1Obj = SafeFindById(sapSession, pathInWnd1);
                            if (w1Obj != null)
                            {
                                element = w1Obj;
                                isFound = true;
                                // The ?? text is used only when Localization.Get returns null for
                                // the key.
                                AddLog(Localization.Get("LogFoundByWindowIndex") ?? "Element found in wnd[1].");
                            }
                        }
                        else
                        {
                            object w0Obj = SafeFindById(sapSession, pathInWnd0);
                            if (w0Obj != null)
                            {
                                element = w0Obj;
                                isFound = true;
                                AddLog(Localization.Get("LogFoundByWindowIndex") ?? "Element found in wnd[0].");
                            }
                        }
                    }

                    // A missing element does not abort the row. The error is logged and the status
                    // bar is scanned for a real SAP message first. The not-found text goes into
                    // LOG only if that scan left it empty, and the loop then continues with the
                    // next action.
                    if (!isFound)
                    {
                        string err = Localization.Get("LogElementNotFound", new object[]{resolvedElementId});
                        AddLog(err);

                        if (hasLogCol)
                        {
                            // hasError is set before the scan and passed by reference, so the scan
                            // sees the row as failed and may still change the flag.
                            hasError = true;
                            // Scan SAP for any real error message before deciding
                            WaitForSapReadyAndReadStatus(dataRow, hasLogCol, ref hasError, forceScanInvalidAction: true);
                            SetRowLogErrorIfEmpty(dataRow, hasLogCol, err, "E");
                        }
                        continue;
                    }

                    if (element == null)
                    {
                        string err = Localization.Get("LogElementNotFound", new object[]{resolvedElementId});
                        // Still update row status if we have logging columns.
                        if (hasLogCol)
                        {
                            hasError = true;
                            // Scan SAP for any real error message before deciding
                            WaitForSapReadyAndReadStatus(dataRow, hasLogCol, ref hasError, forceScanInvalidAction: true);
                            SetRowLogErrorIfEmpty(dataRow, hasLogCol, err, "E");
                        }
                        continue;
                    }

                    switch (action.Type)
                    {
                        case "set_value":
                            // Transaction code fields get their value passed through
                            // EnsureTransactionCodeForExecution before the Text property is set.
                            if (IsTransactionCodeField(action))
                                valToSend = EnsureTransactionCodeForExecution(valToSend);
                            if (!SafeSetProperty(element, "Text", valToSend))
                            {
                                // The message names the raw ElementId. The status bar is scanned
                                // before the generic error is written, so a real SAP message takes
                                // precedence over it.
                                string err = Localization.Get("LogErrorSetValue", new object[]{action.ElementId});
                                AddLog(err);
                                if (hasLogCol)
                                {
                                    hasError = true;
                                    // Scan SAP for any real error message before deciding
                                    WaitForSapReadyAndReadStatus(dataRow, hasLogCol, ref hasError, forceScanInvalidAction: true);
                                    SetRowLogGenericErrorIfEmpty(dataRow, hasLogCol);
                                }
                            }
                            break;

                        case "set_checkbox":
                            // The checkbox is ticked only for the value X in any case. Any other
                            // value, including 1, true or an empty cell, clears it.
                            if (!SafeSetProperty(element, "Selected", string.Equals(valToSend, "X", StringComparison.OrdinalIgnoreCase)))
                            {
                                string err = Localization.Get("LogErrorSetCheckbox", new object[]{action.ElementId});
                                AddLog(err);
                                if (hasLogCol)
                                {
                                    hasError = true;
                                    // Scan SAP for any real error message before deciding
                                    WaitForSapReadyAndReadStatus(dataRow, hasLogCol, ref hasError, forceScanInvalidAction: true);
                                    SetRowLogGenericErrorIfEmpty(dataRow, hasLogCol);
                                }
                            }
                            break;
                        
                        case "press_button":
                        case "click":
                            // Only a successful Press leads to the ready wait or status capture. A
                            // failed one takes the error path instead.
                            if (SafeInvokeMethod(element, "Press"))
                            {
                                // Non-final press: wait until SAP is ready, read status later
                                bool isFinalAction = (i == lastStatusBarActionIdx);
                                if (isFinalAction)
                                {
                                    Thread.Sleep(2);
                                    if (!TryCaptureStatusToRow(dataRow, hasLogTypeCol, ref hasError, tryCount: 4, delayMs: 10))
                                        WaitForSapReadyAndReadStatus(dataRow, hasLogCol, ref hasError, forceScanInvalidAction: true);
                                }
                                else
                                {
                                    pendingLeaveWait = true;
                                    WaitForSapReadyOnly();
                                }
                            }
                            else
                            {
                                string err = Localization.Get("LogErrorPressButton", new object[]{action.ElementId});
                                AddLog(err);
                                if (hasLogCol)
                                {
                                    hasError = true;
                                    // Scan SAP for any real error message before deciding
                                    WaitForSapReadyAndReadStatus(dataRow, hasLogCol, ref hasError, forceScanInvalidAction: true);
                                    SetRowLogGenericErrorIfEmpty(dataRow, hasLogCol);
                                }
                            }
                            break;
                        
                        case "send_key":
                            try
                            {
                                // int.Parse throws on a non-numeric or empty value. That lands in
                                // the catch below, which records the parse message in LOG.
                                int vk = int.Parse(valToSend);
                                // cachedMainWindow lives only for this row, so the first send_key
                                // of each row looks wnd[0] up again.
                                object targetElement = cachedMainWindow;

                                if (targetElement == null)
                                {
                                    try
                                    {
                                        targetElement = sapSession.FindById("wnd[0]");
                                        cachedMainWindow = targetElement;
                                    }
                                    catch { }
                                }

                                // Three attempts in order: the cached wnd[0], then a fresh wnd[0]
                                // after 8 ms, then wnd[1] for an open popup.
                                bool ok = targetElement != null && SafeInvokeMethod(targetElement, "SendVKey", vk);

                                // Retry on settle (SAP's processing may move wnd[0])
                                if (!ok)
                                {
                                    Thread.Sleep(8);
                                    try
                                    {
                                        targetElement = sapSession.FindById("wnd[0]");
                                        cachedMainWindow = targetElement;
                                    }
                                    catch { }
                                    if (targetElement != null)
                                        ok = SafeInvokeMethod(targetElement, "SendVKey", vk);
                                }

                                // If primary focus failed, maybe a popup is active
                                if (!ok)
                                {
                                    // If this lookup throws, targetElement keeps its previous
                                    // value, which may be the wnd[0] reference, and the key is
                                    // sent there once more.
                                    try { targetElement = sapSession.FindById("wnd[1]"); } catch { }
                                    if (targetElement != null)
                                        ok = SafeInvokeMethod(targetElement, "SendVKey", vk);
                                }

                                if (!ok)
                                {
                                    AddLog(Localization.Get("LogErrorSendKeyInvalid"));
                                    if (hasLogCol)
                                    {
                                        hasError = true;
                                        WaitForSapReadyAndReadStatus(dataRow, hasLogCol, ref hasError, forceScanInvalidAction: true);
                                        SetRowLogGenericErrorIfEmpty(dataRow, hasLogCol);
                                    }
                                }
                                else
                                {
                                    bool isFinalSendKey = (i == lastStatusBarActionIdx);
                                    // The string is compared literally, so only the exact text 0
                                    // takes this branch. Example: 00 parses to the same key but
                                    // follows the other branches. Key 0 always waits and reads
                                    // status, but forces the invalid-action scan only when it is
                                    // the status-bar action.
                                    if (valToSend == "0")
                                    {
                                        Thread.Sleep(2);
                                        WaitForSapReadyAndReadStatus(dataRow, hasLogCol, ref hasError, forceScanInvalidAction: isFinalSendKey);
                                    }
                                    else if (isFinalSendKey)
                                    {
                                        // Any other key at the status-bar index also waits and
                                        // scans. Keys before it only defer a short wait to the
                                        // next action.
                                        Thread.Sleep(2);
                                        WaitForSapReadyAndReadStatus(dataRow, hasLogCol, ref hasError, forceScanInvalidAction: true);
                                    }
                                    else
                                        pendingLeaveWait = true;
                                }
                            }
                            catch (Exception ex)
                            {
                                // Catches parse failures and anything thrown while sending.
                                // ex.Message goes into LOG only if no SAP message was found first.
                                string err = Localization.Get("LogErrorSendKey", new object[]{valToSend, ex.Message});
                                AddLog(err);
                                if (hasLogCol)
                                {
                                    hasError = true;
                                    WaitForSapReadyAndReadStatus(dataRow, hasLogCol, ref hasError, forceScanInvalidAction: true);
                                    SetRowLogErrorIfEmpty(dataRow, hasLogCol, ex.Message, "E");
                                }
                            }
                            break;

                        case "maximize":
                            try
                            {
                                object targetWindow = null;
                                // Uses the raw ElementId rather than the element resolved above,
                                // and lookup errors are swallowed. A missing window or a false
                                // return from Maximize therefore leaves no log entry.
                                try { targetWindow = sapSession.FindById(action.ElementId); } catch { }
                                if (targetWindow != null)
                                {
                                    SafeInvokeMethod(targetWindow, "Maximize");
                                }
                            }
                            catch (Exception ex)
                            {
                                string err = Localization.Get("LogErrorMaximize", new object[]{action.ElementId, ex.Message});
                                AddLog(err);
                                if (hasLogCol)
                                {
                                    hasError = true;
                                    WaitForSapReadyAndReadStatus(dataRow, hasLogCol, ref hasError, forceScanInvalidAction: true);
                                    SetRowLogErrorIfEmpty(dataRow, hasLogCol, ex.Message, "E");
                                }
                            }
                            break;

                        case "focus":
                        case "setFocus":
                            try
                            {
                                // The call is late-bound through dynamic, so a missing SetFocus
                                // member and a COM failure both arrive in the catch below.
                                dynamic dFocus = element;
                                dFocus.SetFocus();
                            }
                            catch (Exception ex)
                            {
                                string err = Localization.Get("LogErrorSetFocus", new object[]{action.ElementId, ex.Message});
                                AddLog(err);
                                if (hasLogCol)
                                {
                                    hasError = true;
                                    WaitForSapReadyAndReadStatus(dataRow, hasLogCol, ref hasError, forceScanInvalidAction: true);
                                    SetRowLogErrorIfEmpty(dataRow, hasLogCol, ex.Message, "E");
                                }
                            }
                            break;

                        case "set_caret":
                            try
                            {
                                // A non-integer value and a rejected CaretPosition take the same
                                // error path. TryParse keeps bad input from throwing.
                                if (!(int.TryParse(valToSend, out int pos) && SafeSetProperty(element, "CaretPosition", pos)))
                                {
                                    AddLog(Localization.Get("LogErrorSetCaretPosition", new object[]{action.ElementId}));
                                    if (hasLogCol)
                                    {
                                        hasError = true;
                                        WaitForSapReadyAndReadStatus(dataRow, hasLogCol, ref hasError, forceScanInvalidAction: true);
                                        SetRowLogGenericErrorIfEmpty(dataRow, hasLogCol);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                AddLog(Localization.Get("LogErrorCaretPosition", new object[]{action.ElementId, ex.Message}));
                                if (hasLogCol)
                                {
                                    hasError = true;
                                    WaitForSapReadyAndReadStatus(dataRow, hasLogCol, ref hasError, forceScanInvalidAction: true);
                                    SetRowLogErrorIfEmpty(dataRow, hasLogCol, ex.Message, "E");
                                }
                            }
                            break;

                        case "set_property":
                            try
                            {
                                // Transaction code normalization applies only when the property
                                // being set is Text, ignoring case and surrounding spaces.
                                if (IsTransactionCodeField(action) &&
                                    string.Equals((action.PropertyName ?? "").Trim(), "text", StringComparison.OrdinalIgnoreCase))
                                    valToSend = EnsureTransactionCodeForExecution(valToSend);

                                // The value is converted before the property name is checked.
                                // ConvertValueForCom decides the type that is sent over COM.
                                object propertyValue = ConvertValueForCom(valToSend);
                                string propertyName = action.PropertyName ?? "";

                                if (string.IsNullOrEmpty(propertyName))
                                {
                                    AddLog(Localization.Get("LogSetPropertyNoName", new object[]{action.ElementId}));
                                    if (hasLogCol)
                                    {
                                        hasError = true;
                                        WaitForSapReadyAndReadStatus(dataRow, hasLogCol, ref hasError, forceScanInvalidAction: true);
                                        SetRowLogGenericErrorIfEmpty(dataRow, hasLogCol);
                                    }
                                }
                                else
                                {
                                    bool propSet = false;
                                    // Computed up front so that any failure to set this property
                                    // can later be reduced to a plain log line, without marking
                                    // the row as failed.
                                    bool nonCriticalPropMiss = IsNonCriticalSetProperty(propertyName, action.ElementId);
                                    // GuiTableControl: "getAbsoluteRow(n).selected" — select via the row COM object
                                    var rowSelM = System.Text.RegularExpressions.Regex.Match(
                                        propertyName,
                                        @"getAbsoluteRow\s*\(\s*(\d+)\s*\)\s*\.\s*selected",
                                        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                                    // Handles names like getAbsoluteRow(3).selected on IDs
                                    // containing /tbl: row number 3 is parsed and the row object
                                    // returned by GetAbsoluteRow is selected. A matching name on
                                    // any other element goes to the generic setter.
                                    if (rowSelM.Success &&
                                        resolvedElementId.IndexOf("/tbl", StringComparison.OrdinalIgnoreCase) >= 0)
                                    {
                                        // This parse sits outside the inner try, so a row number
                                        // too large for int throws OverflowException into the
                                        // outer set_property catch.
                                        int absRow = int.Parse(rowSelM.Groups[1].Value);
                                        try
                                        {
                                            // Reflection InvokeMember calls GetAbsoluteRow by name
                                            // on the COM object with the parsed index.
                                            object tbl = element.GetType().InvokeMember(
                                                "GetAbsoluteRow",
                                                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.InvokeMethod,
                                                null,
                                                element,
                                                new object[] { absRow });
                                            if (tbl != null && SafeSetProperty(tbl, "Selected", true))
                                            {
                                                propSet = true;
                                                AddLog(Localization.Get("LogTableRowSelected") ?? "Table row selected (GetAbsoluteRow).");
                                                Thread.Sleep(6);
                                            }
                                        }
                                        catch (Exception exRow)
                                        {
                                            AddLog(Localization.Get("LogErrorSetProperty", new object[]{propertyName, action.ElementId}) + " — " + exRow.Message);
                                        }
                                    }
                                    // The generic path converts the name with ToPascalCase and
                                    // sets it directly. It also runs when the row-selection
                                    // attempt above failed.
                                    if (!propSet)
                                        propSet = SafeSetProperty(element, ToPascalCase(propertyName), propertyValue);
                                    // Extra row selection fallback for GuiTableControl (/usr/tbl* elements).
                                    if (!propSet &&
                                        string.Equals(propertyName, "Selected", StringComparison.OrdinalIgnoreCase) &&
                                        resolvedElementId.IndexOf("/tbl", StringComparison.OrdinalIgnoreCase) >= 0)
                                    {
                                        // The value is read as a row number only when it is a
                                        // non-negative integer other than 1. true, 1, x, blank,
                                        // negative or non-numeric values all leave 0. Example: 5
                                        // targets row 5, while 1 leaves 0, so rows 0 and 1 are
                                        // tried.
                                        int intendedRowIdx = 0;
                                        if (!string.IsNullOrWhiteSpace(valToSend))
                                        {
                                            string valTrim = valToSend.Trim();
                                            if (!valTrim.Equals("true", StringComparison.OrdinalIgnoreCase) &&
                                                valTrim != "1" &&
                                                !valTrim.Equals("x", StringComparison.OrdinalIgnoreCase) &&
                                                int.TryParse(valTrim, out int valInt) && valInt >= 0)
                                            {
                                                intendedRowIdx = valInt;
                                            }
                                        }

                                        // Some GuiTableControl implementations expose
                                        // GetAbsoluteRow(n) rather than exact row properties.
                                        // Set Selected on the returned row when it exists.
                                        object rowCom = null;
                                        // Row 0 is tried with row 1 as backup, while an explicit
                                        // index is tried alone. An exception on one row is ignored
                                        // and the next index is tried.
                                        foreach (int currentTryIdx in intendedRowIdx == 0 ? new int[] { 0, 1 } : new int[] { intendedRowIdx })
                                        {
                                            try
                                            {
                                                rowCom = element.GetType().InvokeMember(
                                                    "GetAbsoluteRow",
                                                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.InvokeMethod,
                                                    null,
                                                    element,
                                                    new object[] { currentTryIdx });
                                                if (rowCom != null && SafeSetProperty(rowCom, "Selected", true))
                                                {
                                                    propSet = true;
                                                    AddLog(Localization.Get("LogTableRowSelected") ?? "Table row selected (GetAbsoluteRow).");
                                                    break;
                                                }
                                            }
                                            catch { }
                                            rowCom = null;
                                        }

                                        // Otherwise move the current cell to the intended row.
                                        if (!propSet && SafeSetProperty(element, "CurrentCellRowIndex", intendedRowIdx))
                                        {
                                            propSet = true;
                                            AddLog(Localization.Get("LogTableRowSelected") ?? "Table row selected (CurrentCellRowIndex).");
                                        }

                                        // Activate the selected row: Press, or DoubleClick when Press fails.
                                        if (propSet)
                                        {
                                            // Activation runs only after a selection succeeded
                                            // here. DoubleClick is tried only when Press fails,
                                            // and neither result is checked further.
                                            if (!SafeInvokeMethod(element, "Press"))
                                                SafeInvokeMethod(element, "DoubleClick");
                                            Thread.Sleep(8);
                                            // As in the other branches, the invalid-action scan is
                                            // forced only when this is the status-bar action.
                                            bool lastSelAction = (i == lastStatusBarActionIdx);
                                            WaitForSapReadyAndReadStatus(dataRow, hasLogCol, ref hasError, forceScanInvalidAction: lastSelAction);
                                        }
                                    }
                                    if (!propSet)
                                    {
                                        // Non-critical misses are logged in plain text and leave
                                        // hasError and LOG untouched.
                                        if (nonCriticalPropMiss)
                                            AddLog("Skip non-critical set_property: " + propertyName + " for " + action.ElementId);
                                        else
                                        {
                                            AddLog(Localization.Get("LogErrorSetProperty", new object[]{propertyName, action.ElementId}));
                                            if (hasLogCol)
                                            {
                                                hasError = true;
                                                WaitForSapReadyAndReadStatus(dataRow, hasLogCol, ref hasError, forceScanInvalidAction: true);
                                                SetRowLogGenericErrorIfEmpty(dataRow, hasLogCol);
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                string pn = action.PropertyName ?? "";
                                // Exceptions get the same non-critical check as a failed set,
                                // using the raw property name.
                                if (IsNonCriticalSetProperty(pn, action.ElementId))
                                    AddLog("Skip non-critical set_property error: " + pn + " for " + action.ElementId + " — " + ex.Message);
                                else
                                {
                                    AddLog(Localization.Get("LogErrorSetPropertyEx", new object[]{action.ElementId, ex.Message}));
                                    if (hasLogCol)
                                    {
                                        hasError = true;
                                        WaitForSapReadyAndReadStatus(dataRow, hasLogCol, ref hasError, forceScanInvalidAction: true);
                                        SetRowLogErrorIfEmpty(dataRow, hasLogCol, ex.Message, "E");
                                    }
                                }
                            }
                            break;

                        case "invoke_method":
                            try
                            {
                                string methodName = action.PropertyName ?? "";

                                if (string.IsNullOrEmpty(methodName))
                                {
                                    AddLog(Localization.Get("LogInvokeMethodNoName", new object[]{action.ElementId}));
                                    if (hasLogCol)
                                    {
                                        hasError = true;
                                        WaitForSapReadyAndReadStatus(dataRow, hasLogCol, ref hasError, forceScanInvalidAction: true);
                                        SetRowLogGenericErrorIfEmpty(dataRow, hasLogCol);
                                    }
                                }
                                else
                                {
                                    // A null result from ParseVbsMethodArgs is treated as no
                                    // arguments.
                                    object[] arguments = ParseVbsMethodArgs(valToSend);

                                    if (!SafeInvokeMethodWithArgs(element, methodName, arguments ?? new object[0]))
                                    {
                                        AddLog(Localization.Get("LogErrorInvokeMethod", new object[]{methodName, action.ElementId}));
                                        if (hasLogCol)
                                        {
                                            hasError = true;
                                            WaitForSapReadyAndReadStatus(dataRow, hasLogCol, ref hasError, forceScanInvalidAction: true);
                                            SetRowLogGenericErrorIfEmpty(dataRow, hasLogCol);
                                        }
                                    }
                                    else
                                    {
                                        // Navigation methods: defer a short wait to the next action
                                        if (methodName.Equals("pressContextButton", StringComparison.OrdinalIgnoreCase))
                                        {
                                            // pressContextButton only sleeps 10 ms and defers the
                                            // rest. It never reads the status bar, even when it is
                                            // the status-bar action.
                                            pendingLeaveWait = true;
                                            Thread.Sleep(10);
                                        }
                                        else if (methodName.Equals("press", StringComparison.OrdinalIgnoreCase) ||
                                            methodName.Equals("select", StringComparison.OrdinalIgnoreCase))
                                        {
                                            pendingLeaveWait = true;
                                            // press and select read status after every call. At
                                            // the status-bar index, a save trigger gets an 18 ms
                                            // pause and up to 5 captures 12 ms apart before
                                            // falling back to the full scan.
                                            bool isFinalAction = (i == lastStatusBarActionIdx);
                                            if (isFinalAction && IsSaveTriggerAction(action))
                                            {
                                                Thread.Sleep(18);
                                                if (!TryCaptureStatusToRow(dataRow, hasLogTypeCol, ref hasError, tryCount: 5, delayMs: 12))
                                                    WaitForSapReadyAndReadStatus(dataRow, hasLogCol, ref hasError, forceScanInvalidAction: true);
                                            }
                                            else
                                            {
                                                WaitForSapReadyAndReadStatus(dataRow, hasLogCol, ref hasError, forceScanInvalidAction: isFinalAction);
                                            }
                                        }
                                        else if (methodName.Equals("sendVKey", StringComparison.OrdinalIgnoreCase) ||
                                                 methodName.Equals("pressEnter", StringComparison.OrdinalIgnoreCase))
                                        {
                                            // sendVKey and pressEnter wait and read status,
                                            // forcing the invalid-action scan only at the
                                            // status-bar index. Any other method name gets no wait
                                            // at all.
                                            pendingLeaveWait = true;
                                            bool isFinalAction = (i == lastStatusBarActionIdx);
                                            WaitForSapReadyAndReadStatus(dataRow, hasLogCol, ref hasError, forceScanInvalidAction: isFinalAction);
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                AddLog(Localization.Get("LogErrorInvokeMethodEx", new object[]{action.ElementId, ex.Message}));
                                if (hasLogCol)
                                {
                                    hasError = true;
                                    WaitForSapReadyAndReadStatus(dataRow, hasLogCol, ref hasError, forceScanInvalidAction: true);
                                    SetRowLogGenericErrorIfEmpty(dataRow, hasLogCol);
                                }
                            }
                            break;
                    }
                }

                // ====================================================================================
                // POST-EXECUTION: Final logging to DataGridView
                // ====================================================================================
                if (hasLogCol)
                {
                    // A LOG that is blank or holds only the cached error label counts as having no
                    // real SAP message. The status bar is then read once more, but only when a
                    // status-bar action exists.
                    string currentLog = dataRow["LOG"]?.ToString() ?? "";
                    if (string.IsNullOrWhiteSpace(currentLog) || currentLog.Trim() == ctx.CachedErrLabel)
                    {
                        if (lastStatusBarActionIdx >= 0)
                            WaitForSapReadyAndReadStatus(dataRow, hasLogCol, ref hasError, forceScanInvalidAction: true);
                    }

                    string currentLogNow = dataRow["LOG"]?.ToString()?.Trim() ?? "";

                    // A row flagged as failed but still without text gets the generic error text
                    // here.
                    if (hasError && string.IsNullOrWhiteSpace(currentLogNow))
                    {
                        SetRowLogGenericErrorIfEmpty(dataRow, hasLogCol);
                    }
                    else if (!hasError && string.IsNullOrWhiteSpace(currentLogNow))
                    {
                        // For a clean run with no message yet, a fresh status-bar read (2 tries, 4
                        // ms apart) wins. Only when that returns nothing is the row given the
                        // success text and type S.
                        if (TryReadFreshStatusBarWithRetry(out string fresh, out string freshType, tryCount: 2, delayMs: 4) && !string.IsNullOrWhiteSpace(fresh))
                        {
                            dataRow["LOG"] = fresh;
                            if (hasLogTypeCol) dataRow["LOG_TYPE"] = freshType ?? "";
                        }
                        else
                        {
                            // OK is used only when the localized success text is null.
                            dataRow["LOG"] = Localization.Get("LogSuccess") ?? "OK";
                            if (hasLogTypeCol) dataRow["LOG_TYPE"] = "S";
                        }
                    }
                    if (!hasError)
                    {
                        // A last chance for save-trigger templates. If LOG is still blank, the
                        // status-bar index is valid and points to a save trigger, and 6 captures
                        // 12 ms apart all fail, then the success text is written. The && chain
                        // means the capture runs only when the earlier conditions hold.
                        if (string.IsNullOrWhiteSpace(dataRow["LOG"]?.ToString())
                            && lastStatusBarActionIdx >= 0
                            && lastStatusBarActionIdx < actions.Count
                            && IsSaveTriggerAction(actions[lastStatusBarActionIdx])
                            && !TryCaptureStatusToRow(dataRow, hasLogTypeCol, ref hasError, tryCount: 6, delayMs: 12))
                        {
                            if (string.IsNullOrWhiteSpace(dataRow["LOG"]?.ToString()))
                            {
                                dataRow["LOG"] = Localization.Get("LogSuccess") ?? "OK";
                                if (hasLogTypeCol) dataRow["LOG_TYPE"] = "S";
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (hasLogCol)
                {
                    try
                    {
                        // hasError is declared inside the try and is out of scope here, so a local
                        // flag set to true stands in for it during the scan.
                        bool errorFlag = true;
                        WaitForSapReadyAndReadStatus(dataRow, hasLogCol, ref errorFlag, forceScanInvalidAction: true);
                        // The exception message goes into LOG only if the SAP scan wrote nothing.
                        // The inner catch does the same when the scan itself throws.
                        SetRowLogErrorIfEmpty(dataRow, hasLogCol, ex.Message, "E");
                    }
                    catch
                    {
                        // Best-effort only.
                        SetRowLogErrorIfEmpty(dataRow, hasLogCol, ex.Message, "E");
                    }
                }
                // Rethrown with a bare throw, so the caller gets the original exception and stack
                // trace after the row has been marked.
                throw;
            }
        }
    }
}
