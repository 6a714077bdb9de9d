/*
 * Runs the loaded script against rows of the grid table, either as a full run, a fixed test run or
 * a retry of failed rows, and exports the grid to a new Excel workbook. The three run handlers
 * apply the same guards in order: the Processing tab must be selected, actions must be loaded, any
 * recorder process is stopped, and the session must be ready. They then hand a row range to
 * ProcessRows, or a list of row indices to ProcessErrorRows. They share form state: actions,
 * mapping, dataTable (re-read from the live Excel host where the code does so) and
 * _preserveLogOnNextRunAfterStop, which is set when a retry is stopped and read once by the next
 * Run or Test. SaveToExcel stands apart and drives its own hidden Excel instance from start to
 * quit.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using ExcelInterop = Microsoft.Office.Interop.Excel;
using SAPMassUploader.ExcelHost;

namespace SAPMassUploader
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Writes dataTable to a new workbook at filePath as a bold, light-blue header row plus
        /// every row up to the last one holding data, with all cells stored as text.
        /// </summary>
        private void SaveToExcel(string filePath)
        {
            // Excel stays hidden, with alerts and screen updating off, so the write and SaveAs run
            // without modal prompts or redraw cost.
            var excel = OleExcelHost.StartExcel() ?? throw new InvalidOperationException("Microsoft Excel could not be started.");
            excel.Visible = false;
            excel.DisplayAlerts = false;
            excel.ScreenUpdating = false;

            int rowCount = dataTable.Rows.Count;
            int colCount = dataTable.Columns.Count;

            // Find last row with actual data (skip trailing empty rows).
            // After "Generate in Excel", data table may have 1000 rows but only a few filled.
            int lastDataRow = -1;
            // Scans from the bottom up, skipping LOG and LOG_TYPE, so a row that holds only log
            // output counts as empty. For example, with 1000 rows where only rows 0–2 have input,
            // lastDataRow is 2 and writeRowCount is 3. Empty rows above the last filled row are
            // still written.
            for (int r = rowCount - 1; r >= 0; r--)
            {
                bool rowHasData = false;
                for (int c = 0; c < colCount; c++)
                {
                    string colName = dataTable.Columns[c].ColumnName;
                    if (colName == "LOG" || colName == "LOG_TYPE") continue;
                    var val = dataTable.Rows[r][c];
                    // Null and DBNull become "", and whitespace-only text does not count as data.
                    string str = (val != null && val != DBNull.Value) ? val.ToString() : "";
                    if (!string.IsNullOrWhiteSpace(str))
                    {
                        rowHasData = true;
                        break;
                    }
                }
                if (rowHasData) { lastDataRow = r; break; }
            }
            int writeRowCount = lastDataRow + 1; // 0 for a fully empty table: only the header row will be written

            // The finally block quits and releases Excel even when building the sheet or SaveAs
            // throws.
            try
            {
                var workbook = excel.Workbooks.Add();
                var sheet = (ExcelInterop.Worksheet)workbook.Worksheets[1];

                // BULK WRITE: Build 2D array with header + data (only rows that have content)
                var cols = new List<DataColumn>();
                foreach (DataColumn col in dataTable.Columns) cols.Add(col);
                int totalCols = cols.Count;

                // Array: (writeRowCount + 1 header) x totalCols
                var arrayData = new object[writeRowCount + 1, totalCols];

                // Header row
                for (int c = 0; c < totalCols; c++)
                    arrayData[0, c] = cols[c].ColumnName;

                // Data rows (0..writeRowCount-1), then '@' formatting and write — skips trailing empties
                for (int i = 0; i < writeRowCount; i++)
                {
                    for (int c = 0; c < totalCols; c++)
                    {
                        // Rows are read by index from 0, so rows go to the sheet in table order,
                        // and row i lands in sheet row i + 2 under the header.
                        var val = dataTable.Rows[i][cols[c].ColumnName];
                        arrayData[i + 1, c] = (val != null && val != DBNull.Value) ? val.ToString() : "";
                    }
                }

                // Excel cells are 1-based. The range spans sheet row 1 (header) through row
                // writeRowCount + 1. For an empty table, that is the header row alone.
                var topLeft = sheet.Cells[1, 1];
                var bottomRight = sheet.Cells[writeRowCount + 1, totalCols];
                var dataRange = sheet.Range[topLeft, bottomRight];
                // The text format is set before Value2 is assigned, so Excel stores values such as
                // leading-zero codes or numeric-looking keys exactly as given instead of
                // converting them.
                dataRange.NumberFormat = "@"; // Text format
                dataRange.Value2 = arrayData; // Bulk write!

                // Header bold + blue
                var headerRange = sheet.Range[sheet.Cells[1, 1], sheet.Cells[1, totalCols]];
                headerRange.Font.Bold = true;
                headerRange.Interior.Color = ColorTranslator.ToOle(Color.LightBlue);
                // AutoFit runs after the values are in place, so column widths follow the written
                // content.
                sheet.UsedRange.Columns.AutoFit();

                workbook.SaveAs(filePath, Missing.Value, Missing.Value, Missing.Value,
                    Missing.Value, Missing.Value, ExcelInterop.XlSaveAsAccessMode.xlNoChange,
                    Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value);
                // The workbook has already been saved, so it closes with SaveChanges false.
                workbook.Close(false, Missing.Value, Missing.Value);
            }
            finally
            {
                // Screen updating is restored before Quit, and the COM reference is released so
                // the hidden Excel process can exit.
                excel.ScreenUpdating = true;
                excel.Quit();
                if (Marshal.IsComObject(excel)) Marshal.ReleaseComObject(excel);
            }
        }

        /// <summary>
        /// Rebuilds mapping from each action's ExcelColumn, keyed by the action's index in actions.
        /// It first takes a fresh table from the live Excel host when one is open, so the column
        /// check sees the current sheet. It then reports how many actions were mapped, or shows a
        /// warning when none were.
        /// </summary>
        private void btnSetupMapping_Click(object sender, EventArgs e)
        {
            if (actions.Count == 0)
            {
                ShowOwnedMessageBox(GetLoadScriptOrProjectMessage(), Localization.Get("MsgAttention"),
                   MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (oleExcelHost != null)
            {
                var liveTable = oleExcelHost.GetDataTable();
                if (liveTable != null) dataTable = liveTable;
            }

            if (dataTable == null || dataTable.Columns.Count == 0)
            {
                ShowOwnedMessageBox(Localization.Get("MsgAddColumns"), Localization.Get("MsgAttention"),
                   MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Auto-mapping already done in ScriptAnalyzer — just apply ExcelColumn values
            mapping.Clear();
            int mappedCount = 0;
            for (int i = 0; i < actions.Count; i++)
            {
                if (!string.IsNullOrEmpty(actions[i].ExcelColumn))
                {
                    mapping[i] = actions[i].ExcelColumn;
                    mappedCount++;
                }
            }

            if (mappedCount > 0)
            {
                lblMappingStatus.Text = Localization.Get("LblMappingConfigured", mappedCount);
                lblMappingStatus.ForeColor = Color.Green;
                AddLog(Localization.Get("LogAutoMapping", mappedCount));
                ShowOwnedMessageBox(
                    Localization.Get("MsgAutoMapped", mappedCount),
                    Localization.Get("MsgMapping"),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                ShowOwnedMessageBox(Localization.Get("MsgUseToExcel"),
                    Localization.Get("MsgAttention"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

        }

        /// <summary>
        /// Starts a full run over the chosen row range. If there is no mapping or no data, it
        /// instead offers a one-time run on a single default row. Every exit after the session
        /// check calls ReleaseScriptingQuietly.
        /// </summary>
        private void btnRun_Click(object sender, EventArgs e)
        {
            if (tabControl != null && tabPageProcess != null && tabControl.SelectedTab != tabPageProcess)
            {
                ShowOwnedMessageBox(
                    "Switch to Processing tab to run script rows.",
                    Localization.Get("MsgAttention"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // Re-snapshot from live Excel if script is open.
            if (oleExcelHost != null)
            {
                var liveTable = oleExcelHost.GetDataTable();
                if (liveTable != null) dataTable = liveTable;
            }

            if (actions.Count == 0)
            {
                ShowOwnedMessageBox(GetLoadScriptOrProjectMessage(), Localization.Get("MsgAttention"),
                   MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Stops the recorder so it cannot run alongside execution. Kill failures are ignored,
            // for example when the process exits between the HasExited check and Kill.
            StopRecorderCheckTimer();
            HideVbsWaitForm();
            if (_recorderProcess != null && !_recorderProcess.HasExited)
            {
                try { _recorderProcess.Kill(); } catch { }
                _recorderProcess = null;
            }

            if (!EnsureSessionReadyForExecution(openNewSessionIfNeeded: false))
                return;

            // For Run button, do NOT rewrite mapping — actions already have correct ExcelColumn from Create New Script

            bool preserveLogClear = _preserveLogOnNextRunAfterStop;
            _preserveLogOnNextRunAfterStop = false;

            // With no mapping or no rows, there is nothing to take from the sheet. After
            // confirmation, EnsureSingleRowForDefaultRun makes a row 0 available, and the script
            // runs once with ProcessRows(0, 0).
            if (mapping.Count == 0 || dataTable == null || dataTable.Rows.Count == 0)
            {
                var defaultConfirm = ShowExitConfirmDialog(
                    Localization.Get("MsgNoMappingRunDefault"),
                    Localization.Get("MsgAttention"));
                if (defaultConfirm != DialogResult.Yes)
                {
                    ReleaseScriptingQuietly();
                    return;
                }

                ClearLogColumnsForFreshRun(preserveLogClear);

                EnsureSingleRowForDefaultRun();

                AddLog(Localization.Get("LogStartProcessing"));
                ProcessRows(0, 0);
                return;
            }

            int startRow = (int)numStartRow.Value;
            int endRow = (int)numEndRow.Value;

            // Count only rows that actually have data (skip empty rows).
            // After Generate in Excel, table may have ~1000 rows but only a few with data.
            int nonEmptyRowCount = 0;
            // Counts non-empty rows, because a generated sheet can hold many blank rows that
            // should not be offered for processing.
            for (int i = 0; i < dataTable.Rows.Count; i++)
            {
                if (!IsRowEmpty(i)) nonEmptyRowCount++;
            }

            // The non-empty count is used as an upper row bound. For example, start 0, end 1000
            // and 3 filled rows give min(1000, 3) = 3 rows; start 5 with 3 filled rows gives -2,
            // which shows the no-data warning.
            int actualRowCount = Math.Min(endRow - startRow, nonEmptyRowCount - startRow);
            if (actualRowCount <= 0)
            {
                ShowOwnedMessageBox(Localization.Get("MsgNoDataToProcess"),
                    Localization.Get("MsgAttention"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                ReleaseScriptingQuietly();
                return;
            }

            var result = ShowExitConfirmDialog(Localization.Get("MsgConfirmProcessRows", actualRowCount), Localization.Get("MsgConfirm"));
            if (result != DialogResult.Yes)
            {
                ReleaseScriptingQuietly();
                return;
            }

            ClearLogColumnsForFreshRun(preserveLogClear);
            // Clamps the end row to the non-empty count; in the example above, ProcessRows(0, 3).
            int actualEndRow = Math.Min(endRow, nonEmptyRowCount);
            ProcessRows(startRow, actualEndRow);
        }

        /// <summary>
        /// Runs the script over a fixed range, ProcessRows(0, 9), whatever the row controls say,
        /// with no row-count confirmation. Unlike Run, the no-mapping branch does not return: after
        /// EnsureSingleRowForDefaultRun it falls through to the same log clear and the same fixed
        /// range.
        /// </summary>
        private void btnTest_Click(object sender, EventArgs e)
        {
            if (tabControl != null && tabPageProcess != null && tabControl.SelectedTab != tabPageProcess)
            {
                ShowOwnedMessageBox(
                    "Switch to Processing tab to test script rows.",
                    Localization.Get("MsgAttention"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            if (actions.Count == 0)
            {
                ShowOwnedMessageBox(GetLoadScriptOrProjectMessage(), Localization.Get("MsgAttention"),
                   MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // For Test button, do NOT rewrite mapping — actions already have correct ExcelColumn from Create New Script

            StopRecorderCheckTimer();
            HideVbsWaitForm();
            if (_recorderProcess != null && !_recorderProcess.HasExited)
            {
                try { _recorderProcess.Kill(); } catch { }
                _recorderProcess = null;
            }

            if (!EnsureSessionReadyForExecution(openNewSessionIfNeeded: false))
                return;

            bool preserveLogClear = _preserveLogOnNextRunAfterStop;
            _preserveLogOnNextRunAfterStop = false;

            if (mapping.Count == 0 || dataTable == null || dataTable.Rows.Count == 0)
            {
                var defaultConfirm = ShowExitConfirmDialog(
                    Localization.Get("MsgNoMappingRunDefault"),
                    Localization.Get("MsgAttention"));
                if (defaultConfirm != DialogResult.Yes)
                {
                    ReleaseScriptingQuietly();
                    return;
                }

                EnsureSingleRowForDefaultRun();
            }

            ClearLogColumnsForFreshRun(preserveLogClear);
            AddLog("🧪 " + Localization.Get("LogTestRun"));
            ProcessRows(0, 9);
        }

        /// <summary>
        /// Re-runs only rows whose LOG_TYPE is E or A, in table order. For trial licenses, the list
        /// may be cut to a row limit.
        /// </summary>
        private void btnRetryErrors_Click(object sender, EventArgs e)
        {
            if (tabControl != null && tabPageProcess != null && tabControl.SelectedTab != tabPageProcess)
            {
                ShowOwnedMessageBox(
                    "Switch to Processing tab to retry error rows.",
                    Localization.Get("MsgAttention"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            if (actions.Count == 0)
            {
                ShowOwnedMessageBox(GetLoadScriptOrProjectMessage(),
                    Localization.Get("MsgAttention"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (dataTable == null || dataTable.Rows.Count == 0)
            {
                ShowOwnedMessageBox(Localization.Get("MsgNoDataInTable"),
                    Localization.Get("MsgAttention"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // A LOG column is required, because the retry loop writes its results there.
            if (!dataTable.Columns.Contains("LOG"))
            {
                ShowOwnedMessageBox(Localization.Get("MsgAttention"),
                    Localization.Get("MsgAttention"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Collect rows with error (E) or cancelled (A) status
            var errorRowIndices = new List<int>();
            // When LOG_TYPE is absent, every logType stays "" and no rows are collected, so the
            // no-error-rows message appears.
            for (int i = 0; i < dataTable.Rows.Count; i++)
            {
                string logType = "";
                if (dataTable.Columns.Contains("LOG_TYPE"))
                    logType = dataTable.Rows[i]["LOG_TYPE"]?.ToString() ?? "";
                if (logType == "E" || logType == "A")
                    errorRowIndices.Add(i);
            }

            if (errorRowIndices.Count == 0)
            {
                ShowOwnedMessageBox(Localization.Get("MsgNoErrorRows"),
                    Localization.Get("MsgAttention"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            int trialErrorRowLimit = GetTrialRetryErrorsRowLimit();
            // A limit of 0 means no cap. For example, 12 error rows with a limit of 5 keep the
            // first five indices and log 7 as skipped.
            if (trialErrorRowLimit > 0 && errorRowIndices.Count > trialErrorRowLimit)
            {
                int skipped = errorRowIndices.Count - trialErrorRowLimit;
                errorRowIndices = errorRowIndices.Take(trialErrorRowLimit).ToList();
                AddLog("⚠ Trial limit: processing first " + trialErrorRowLimit + " error rows; " + skipped + " skipped.");
                ShowOwnedMessageBox(
                    "Trial version limit: only first " + trialErrorRowLimit + " error rows will be processed in Retry Errors.",
                    Localization.Get("MsgAttention"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }

            // Stop any recorder
            StopRecorderCheckTimer();
            HideVbsWaitForm();
            if (_recorderProcess != null && !_recorderProcess.HasExited)
            {
                try { _recorderProcess.Kill(); } catch { }
                _recorderProcess = null;
            }

            // The session check comes after the rows are collected and trimmed, so the earlier
            // message boxes appear without touching the session.
            if (!EnsureSessionReadyForExecution(openNewSessionIfNeeded: false))
                return;

            // Process only the error rows
            AddLog("🔄 " + Localization.Get("LogRetryErrors", errorRowIndices.Count));
            ProcessErrorRows(errorRowIndices);
        }

        /// <summary>
        /// Reads the license file to find the Retry Errors row limit for trial licenses.
        /// Non-trial licenses, a missing file or any read error → 0 (no limit).
        /// </summary>
        private int GetTrialRetryErrorsRowLimit()
        {
            try
            {
                // A failed load or a missing payload means no limit.
                if (!SAPMassUploader.Licensing.LicenseFileStorage.TryLoad(out var lic) || lic?.Token?.Payload == null)
                    return 0;

                var p = lic.Token.Payload;
                // Each payload key is looked up in camelCase first, then PascalCase.
                string lt = p["licenseType"]?.GetValue<string>();
                if (lt == null)
                    lt = p["LicenseType"]?.GetValue<string>() ?? "";

                bool isTrial = string.Equals(lt, "trial", StringComparison.OrdinalIgnoreCase);

                // isTrial only upgrades a non-trial type, and only a JSON boolean is read; any
                // other value leaves the result unchanged.
                var ta = p["isTrial"] ?? p["IsTrial"];
                if (!isTrial && ta is JsonValue jv && jv.TryGetValue<bool>(out var b))
                    isTrial = b;

                if (!isTrial)
                    return 0;

                // The limit may be a JSON number or a numeric string. A missing, zero, negative or
                // unparsable value falls back to DefaultTrialRetryErrorsRowLimit.
                var limitValue = (p["rowLimitRetryErrors"] ?? p["RowLimitRetryErrors"]) as JsonValue;
                if (limitValue != null)
                {
                    if (limitValue.TryGetValue<int>(out var limit) && limit > 0)
                        return limit;
                    if (limitValue.TryGetValue<string>(out var s) && int.TryParse(s, out limit) && limit > 0)
                        return limit;
                }

                return DefaultTrialRetryErrorsRowLimit;
            }
            catch
            {
                // Any exception, such as GetValue<string> on a non-string licenseType, results in
                // no limit.
                return 0;
            }
        }

        // Processes only specific row indices (used by Retry Errors)
        private void ProcessErrorRows(List<int> rowIndices)
        {
            AddLog("▶ " + Localization.Get("LogRetryErrorsStart"));
            // The executing flag, the disabled buttons and the cleared cancelRequested must be in
            // place before the loop; the finally block restores the first two.
            _isScriptExecuting = true;
            SetButtonsEnabled(false);
            cancelRequested = false;

            int successCount = 0;
            int finalErrorCount = 0;
            bool wasStopped = false;
            var stopwatch = Stopwatch.StartNew();
            // The execution context is built once and shared by every retried row, including the
            // column flags and cached error label and prefix.
            var execCtx = BuildExecContext();
            bool hasLogCol = execCtx.HasLogColumn;
            bool hasLogTypeCol = execCtx.HasLogTypeColumn;

            // Flush UI before the blocking loop
            PumpUiMessages(true);
            try
            {
                // Get first row index to skip TCode on retry rows
                int firstRow = rowIndices.Count > 0 ? rowIndices[0] : 0;

                int retryStep = 0;
                foreach (int rowIndex in rowIndices)
                {
                    retryStep++;

                    // Light yield — short timeout so SAP status never stale
                    PumpUiMessages(false);

                    // Cancellation is checked before each row, so the current row always finishes.
                    // Stopping sets the flag read by the next Run or Test, and it skips the bulk
                    // log write-back in the finally block.
                    if (cancelRequested)
                    {
                        AddLog("⏹ " + Localization.Get("LogStoppedByUser"));
                        _preserveLogOnNextRunAfterStop = true;
                        wasStopped = true;
                        break;
                    }

                    try
                    {
                        ExecuteTemplate(rowIndex, firstRow, execCtx);

                        // Check if row still has errors after re-execution
                        if (hasLogCol && IsRowErrorResult(dataTable.Rows[rowIndex], hasLogTypeCol, execCtx.CachedErrLabel))
                            finalErrorCount++;
                        else
                            successCount++;
                    }
                    catch (Exception ex)
                    {
                        // On an exception, the code first tries to read SAP's status into the row.
                        // It writes the exception message with the E type only if that leaves LOG
                        // blank, so a status read from SAP takes precedence.
                        finalErrorCount++;
                        AddLog(Localization.Get("LogRowErrorWithNumber", rowIndex + 1, ex.Message));
                        if (hasLogCol)
                        {
                            var row = dataTable.Rows[rowIndex];
                            bool statusStopped = false;
                            WaitForSapReadyAndReadStatus(row, true, ref statusStopped, true);
                            if (string.IsNullOrWhiteSpace(row["LOG"]?.ToString() ?? ""))
                            {
                                row["LOG"] = execCtx.CachedErrPrefix + ex.Message;
                                if (hasLogTypeCol)
                                    row["LOG_TYPE"] = "E";
                            }
                        }
                    }

                    // Write per-row COM (log + LOG_TYPE)
                    if (hasLogCol && oleExcelHost != null)
                    {
                        string lt = hasLogTypeCol ? (dataTable.Rows[rowIndex]["LOG_TYPE"]?.ToString() ?? "") : "";
                        oleExcelHost.WriteLogCell(rowIndex, dataTable.Rows[rowIndex]["LOG"]?.ToString() ?? "", lt);
                    }
                }
            }
            finally
            {
                // Unconditional — even if a COM exception escapes the per-row try/catch.
                _isScriptExecuting = false;
                stopwatch.Stop();
                SetButtonsEnabled(true);
                // On a normal finish, all log results are written back to the sheet in one call; a
                // stopped retry keeps only the per-row writes.
                if (!wasStopped)
                    oleExcelHost?.WriteLogResults(dataTable);
            }

            string retryDurationText = FormatDuration(stopwatch.Elapsed.TotalSeconds);
            // If the localized text is missing, a built-in English format string is used.
            var retryResultMsg = Localization.Get("MsgRetryDoneResult", successCount, finalErrorCount, retryDurationText)
                ?? string.Format("Done! OK: {0}, Errors: {1}, Time: {2}", successCount, finalErrorCount, retryDurationText);
            AddLog("✅ " + retryResultMsg);
            ShowOwnedMessageBox(retryResultMsg,
                Localization.Get("MsgDone") ?? "Done", MessageBoxButtons.OK,
                finalErrorCount > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            // Scripting is released only after the summary box is closed.
            ReleaseScriptingQuietly();
        }
    }
}
