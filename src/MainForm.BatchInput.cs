/*
 * Drives one data row through a recorded transaction in the SAP GUI scripting session, using
 * settings from the shared ExecContext. It starts the transaction program, then for each recorded
 * screen fills its fields and sends Enter. Each value comes from a mapped row column or from the
 * recorded default. When the row has a LOG column, errors are written into it, and at the end it
 * gets either the status bar text or a success label. The outer catch writes the error into the
 * row and rethrows, so the caller still sees the failure.
 */
using System;
using System.Data;
using System.Windows.Forms;

namespace SAPMassUploader
{
    public partial class MainForm : Form
    {
        private void ExecuteBatchInput(DataRow dataRow, int rowIndex, int startRowOfRun, ExecContext ctx)
        {
            bool hasLogCol = ctx.HasLogColumn;
            bool hasLogTypeCol = ctx.HasLogTypeColumn;
            try
            {
                bool stopExecution = false;
                var batchScreens = ctx.BatchScreensByNumber;
                string batchText = ctx.BatchTransactionProgram;
                if (string.IsNullOrEmpty(batchText))
                    throw new Exception(Localization.Get("ErrTransactionNotSpecified"));

                string programName = batchText;

                // The first row of a run passes true to StartTransaction and every later row
                // passes false; the effect of that flag lies inside StartTransaction.
                if (rowIndex == startRowOfRun)
                {
                    StartTransaction(programName, true);
                    System.Threading.Thread.Sleep(5);
                }
                else
                {
                    StartTransaction(programName, false);
                    System.Threading.Thread.Sleep(5);
                }

                foreach (var kvp in batchScreens)
                {
                    // UI messages are pumped between screens only when the transaction has more
                    // than one screen.
                    if (batchScreens.Count > 1) PumpUiMessages(false);
                    var actions = kvp.Value;

                    int actionCounter = 0;
                    foreach (var action in actions)
                    {
                        actionCounter++;
                        // Messages are also pumped on every 20th action of a screen (the 20th,
                        // 40th and so on), so long screens do not freeze the form.
                        if (actionCounter % 20 == 0)
                            PumpUiMessages(false);

                        string valueToProcess = action.Value;
                        // The recorded action.Value is replaced only when the action is not set to
                        // use its default and both lookups succeed, from action to index and from
                        // index to column name.
                        if (!action.UseDefault &&
                            ctx.ActionIndexByReference.TryGetValue(action, out int actionIndex) &&
                            ctx.MappedColumnsByActionIndex.TryGetValue(actionIndex, out string columnName))
                        {
                            valueToProcess = FormatValuePreservingLeadingZeros(dataRow[columnName]);
                        }

                        try
                        {
                            dynamic field = null;
                            Exception findError = null;
                            // A failed lookup by element id is stored rather than thrown, so the
                            // lookup by field name can still be tried.
                            if (!string.IsNullOrEmpty(action.ElementId))
                            {
                                try
                                {
                                    field = sapSession.FindById(action.ElementId);
                                }
                                catch (Exception exId)
                                {
                                    findError = exId;
                                }
                            }

                            if ((field == null) && (!string.IsNullOrEmpty(action.FieldName)))
                            {
                                // Prefixes are tried in order, and the first non-null match wins
                                // while failures are ignored; for field name MATNR the first path
                                // tried is wnd[0]/usr/ctxtMATNR.
                                var commonPrefixes = new[] { "wnd[0]/usr/ctxt", "wnd[0]/usr/txt", "wnd[0]/usr/cmb", "wnd[0]/usr/chk", "wnd[0]/usr/sub" };
                                foreach (var prefix in commonPrefixes)
                                {
                                    try
                                    {
                                        field = sapSession.FindById(prefix + action.FieldName);
                                        if (field != null) break;
                                    }
                                    catch { }
                                }
                            }

                            // Only the id lookup error is rethrown. If there is no ElementId and
                            // the name lookup finds nothing, the action is skipped without any log
                            // entry.
                            if (field == null && findError != null)
                                throw findError;

                            if (field != null)
                            {
                                try
                                {
                                    string typeName = field.Type ?? "";
                                    // Only text fields and combo boxes (Text) and checkboxes
                                    // (Selected) are set; elements of any other type are left
                                    // untouched.
                                    if (typeName.Contains("TextField") || typeName.Contains("ComboBox"))
                                    {
                                        SafeSetProperty(field, "Text", valueToProcess);
                                    }
                                    else if (typeName.Contains("CheckBox"))
                                    {
                                        // X or TRUE in any letter case selects the checkbox; any
                                        // other value, including an empty one, clears it.
                                        SafeSetProperty(field, "Selected", string.Equals(valueToProcess, "X", StringComparison.OrdinalIgnoreCase) || string.Equals(valueToProcess, "TRUE", StringComparison.OrdinalIgnoreCase));
                                    }
                                }
                                catch (Exception exSet)
                                {
                                    string errMsg = Localization.Get("LogErrorSetField", action.FieldName, exSet.Message);
                                    AddLog(errMsg);
                                    // Without a LOG column the error only goes to AddLog. With
                                    // one, stopExecution marks the row as failed and the status
                                    // bar is read. The error text is stored only if LOG is still
                                    // empty. The loops do not check the flag, so the remaining
                                    // actions and screens still run.
                                    if (hasLogCol)
                                    {
                                        stopExecution = true;
                                        WaitForSapReadyAndReadStatus(dataRow, hasLogCol, ref stopExecution, true);
                                        SetRowLogErrorIfEmpty(dataRow, hasLogCol, exSet.Message, "E");
                                    }
                                }
                            }
                        }
                        catch (Exception exFind)
                        {
                            string errMsg = Localization.Get("LogErrorFindField", action.FieldName, exFind.Message);
                            AddLog(errMsg);
                            if (hasLogCol)
                            {
                                stopExecution = true;
                                WaitForSapReadyAndReadStatus(dataRow, hasLogCol, ref stopExecution, true);
                                SetRowLogErrorIfEmpty(dataRow, hasLogCol, exFind.Message, "E");
                            }
                        }
                    }

                    // After each screen, SendVKey 0 (Enter) is sent to the main window; if that
                    // fails, the next screen is still processed.
                    System.Threading.Thread.Sleep(3);
                    try
                    {
                        dynamic dessn = sapSession.FindById("wnd[0]");
                        if (dessn != null)
                        {
                            if (SafeInvokeMethod(dessn, "SendVKey", 0))
                            {
                                System.Threading.Thread.Sleep(5);
                            }
                        }
                    }
                    catch { }
                }

                if (hasLogCol)
                {
                    string currentLog = dataRow["LOG"]?.ToString() ?? "";
                    // A LOG holding only the cached error label counts as empty. The status bar is
                    // read again only when the context records a status-bar action index of zero
                    // or more.
                    if (string.IsNullOrWhiteSpace(currentLog) || currentLog.Trim() == ctx.CachedErrLabel)
                    {
                        if (ctx.LastStatusBarActionIdx >= 0)
                            WaitForSapReadyAndReadStatus(dataRow, hasLogCol, ref stopExecution, true);
                    }

                    string finalLog = dataRow["LOG"]?.ToString()?.Trim() ?? "";
                    // A failed row that still has no text gets a generic error. A row without
                    // errors takes the fresh status bar text and its type; if none can be read, it
                    // gets the localized success label ("OK" if that is null) with type S.
                    if (stopExecution && string.IsNullOrWhiteSpace(finalLog))
                    {
                        SetRowLogGenericErrorIfEmpty(dataRow, hasLogCol);
                    }
                    else if (!stopExecution && string.IsNullOrWhiteSpace(finalLog))
                    {
                        if (TryReadFreshStatusBarWithRetry(out string freshText, out string freshType, 2, 4) && !string.IsNullOrWhiteSpace(freshText))
                        {
                            dataRow["LOG"] = freshText;
                            if (hasLogTypeCol) dataRow["LOG_TYPE"] = freshType ?? "";
                        }
                        else
                        {
                            dataRow["LOG"] = Localization.Get("LogSuccess") ?? "OK";
                            if (hasLogTypeCol) dataRow["LOG_TYPE"] = "S";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (hasLogCol)
                {
                    // localStop stands in for the try block's stopExecution, which is out of scope
                    // here, and forces the status read to treat the row as failed.
                    bool localStop = true;
                    WaitForSapReadyAndReadStatus(dataRow, hasLogCol, ref localStop, true);
                    SetRowLogErrorIfEmpty(dataRow, hasLogCol, ex.Message, "E");
                }
                // throw without an argument keeps the original stack trace for the caller.
                throw;
            }
        }

        private void WaitForSapReadyOnly()
        {
            // This method only pauses for about 2 ms; it does not query the session.
            System.Threading.Thread.Sleep(2);
        }
    }
}
