/*
 * Runs the loaded spreadsheet rows through the recorded action template one row at a time. The
 * results go into the LOG and LOG_TYPE columns, and the form is kept responsive while the run
 * lasts. ProcessRows builds one ExecContext through BuildExecContext, which uses the save and exit
 * trigger detectors to pick the last F3 action and the action whose status bar reflects the row's
 * outcome. It then calls ExecuteTemplate per row, classifies each LOG with IsRowErrorResult,
 * writes each row's LOG cell through the Excel host as it goes, and writes all results at the end.
 * The run shares state with the form: dataTable, mapping, actions, cancelRequested and
 * _isScriptExecuting. The loop runs on the UI thread, and PumpUiMessages is what lets
 * btnStop_Click run mid-loop and set cancelRequested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Diagnostics;
using System.Data;
using System.Drawing;
using Microsoft.VisualBasic;
using System.Collections.Concurrent;
using System.Data.OleDb;
using System.Management;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using System.Net.Http;
using System.Windows.Forms.VisualStyles;

namespace SAPMassUploader
{
    public partial class MainForm : Form
    {
        #region Обработка

        /// <summary>
        /// Process rows of Excel file
        /// </summary>
        private void ProcessRows(int startRow, int endRow)
        {
            AddLog("▶ " + Localization.Get("LogStartProcessing"));
            // Marks the run as active and locks the buttons and Excel block before any row starts.
            // The finally block below undoes both, so an exception still leaves the UI usable.
            _isScriptExecuting = true;
            SetButtonsEnabled(false);
            // Clears a cancel left over from an earlier stop, otherwise the new run would end at
            // its first row.
            cancelRequested = false;

            // total counts rows whose outcome is not classified as an error. errorCount counts
            // both error-classified outcomes and rows that threw.
            int total = 0;
            int errorCount = 0;
            double totalDurationMs = 0;
            int emptyCount = 0;
            bool stoppedByUser = false;

            // Timing covers the whole loop, the final status-bar reread and the finally block, and
            // is stopped only after them.
            var sw = System.Diagnostics.Stopwatch.StartNew();

            // Build ONE context for the whole run. Pre-computes HasLogColumn /
            // HasLogTypeColumn + per-action-index col-name lookup.
            var ctx = BuildExecContext();
            bool hasLogColumn = ctx.HasLogColumn;
            bool hasLogTypeColumn = ctx.HasLogTypeColumn;

            // Forced pump so the start log line and the disabled buttons are painted before the
            // first row blocks the thread.
            PumpUiMessages(force: true);
            try
            {
              int processedRows = 0;
              // Stays -1 if no row reached the per-row write, and then the after-loop status-bar
              // reread is skipped.
              int lastWrittenRowIndex = -1; // -1 = нет обработанных строк
              // The upper bound is clamped to the last table index: startRow 0 and endRow 100 on a
              // 40-row table runs rows 0 to 39. A startRow past the end runs nothing.
              for (int rowIndex = startRow; rowIndex <= Math.Min(endRow, dataTable.Rows.Count - 1); rowIndex++)
                {
                    processedRows++;
                    // Throttled pump that gives a pending Stop click its chance to set
                    // cancelRequested. The check below sees it, so a stop takes effect between
                    // rows and the current row always finishes.
                    PumpUiMessages(force: false);

                    // A user stop sets stoppedByUser, which makes the finally block skip the bulk
                    // WriteLogResults. Cells already written per row stay.
                    if (cancelRequested)
                    {
                        AddLog(Localization.Get("LogProcessingCancelled"));
                        _preserveLogOnNextRunAfterStop = true;
                        stoppedByUser = true;
                        break;
                    }

                    // Skip empty rows
                    if (IsRowEmpty(rowIndex, ctx))
                    {
                        // Leading empty rows are skipped. Once at least one row has succeeded, an
                        // empty row ends the run: with rows empty, ok, empty, row 0 is skipped,
                        // row 1 runs and the run stops at row 2. Because total counts only
                        // successes, empty rows after nothing but failures keep being skipped.
                        emptyCount++;
                        // If we were processing and hit empty row - stop
                        if (total > 0)
                        {
                            AddLog(Localization.Get("LogEmptyRowReached", rowIndex + 1));
                            break;
                        }
                        continue;
                    }

                    try
                    {
                        // Without a LOG column every row that does not throw counts as a success,
                        // since the result is only classified when LOG exists.
                        ExecuteTemplate(rowIndex, startRow, ctx);
                        if (hasLogColumn && IsRowErrorResult(dataTable.Rows[rowIndex], hasLogTypeColumn, ctx.CachedErrLabel))
                        {
                            errorCount++;
                        }
                        else
                        {
                            total++;
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception always counts as an error. The row's LOG is then filled
                        // from the SAP status first, and only if that leaves it blank is the
                        // prefixed exception message written with type "E".
                        errorCount++;
                        if (hasLogColumn)
                        {
                            // Если в ExecuteTemplate исключение улетело до status-bar блока,
                            // LOG ещё пустой — пробиваемся обработать разок здесь, чтобы записать
                            // осмысленную строку, а не голое "Error: ...".
                            var row = dataTable.Rows[rowIndex];
                            bool hadErrorThisRow = true;
                            // hadErrorThisRow starts true and is passed by ref; its value after
                            // the call is not read here.
                            WaitForSapReadyAndReadStatus(row, hasLogColumn, ref hadErrorThisRow, forceScanInvalidAction: true);
                            if (string.IsNullOrWhiteSpace(row["LOG"]?.ToString() ?? ""))
                            {
                                row["LOG"] = ctx.CachedErrPrefix + ex.Message;
                                if (hasLogTypeColumn) row["LOG_TYPE"] = "E";
                            }
                        }
                        // Logged with a 1-based row number, matching the spreadsheet view.
                        AddLog(Localization.Get("LogRowError", rowIndex + 1, ex.Message));
                    }
                    // Write LOG per-row — visible immediately if user scrolls up.
                    if (hasLogColumn && oleExcelHost != null)
                    {
                        // Writes this row's LOG and LOG_TYPE at once. LOG_TYPE is sent as an empty
                        // string when the table has no such column.
                        var rowForWrite = dataTable.Rows[rowIndex];
                        string logTypeToSend = hasLogTypeColumn ? (rowForWrite["LOG_TYPE"]?.ToString() ?? "") : "";
                        oleExcelHost.WriteLogCell(rowIndex, rowForWrite["LOG"]?.ToString() ?? "", logTypeToSend);
                    }
                    // Recorded for every row that ran, whether it succeeded or failed.
                    lastWrittenRowIndex = rowIndex;

                    // Периодически перерисовываем сетку и прокачиваем UI-сообщения.
                    if (total > 0 && total % 256 == 0)
                    {
                        // Fires when the success count is a multiple of 256, such as 256 or 512.
                        // If the next row fails, total stays at that multiple, so the block runs
                        // again.
                        var gridFlush = dgvExcel;
                        if (gridFlush != null && gridFlush.IsHandleCreated)
                        {
                            // The invalidate is queued rather than called, and it rechecks
                            // dgvExcel when it runs. Any exception inside it is swallowed.
                            this.BeginInvoke(new Action(() =>
                            {
                                try { if (dgvExcel != null && dgvExcel.IsHandleCreated) dgvExcel.Invalidate(); } catch { }
                            }));
                        }
                        // Forced pump that also processes the invalidate just queued.
                        PumpUiMessages(force: true);
                    }
                }

                // После цикла: для последней обработанной строки перечитываем статус-бар SAP
                // и обновляем LOG, если там появился другой текст.
                if (hasLogColumn && lastWrittenRowIndex >= 0 && sapSession != null)
                {
                    try
                    {
                        // Only the last row that ran is rechecked.
                        // ShouldRefreshRowStatusFromFreshSbar decides whether its status is worth
                        // rereading.
                        var lastRow = dataTable.Rows[lastWrittenRowIndex];
                        string logValue = lastRow["LOG"]?.ToString()?.Trim() ?? "";
                        if (ShouldRefreshRowStatusFromFreshSbar(lastRow))
                        {
                            // Пауза перед чтением sbar: после F3/Save экран ещё не до конца отрендерен.
                            System.Threading.Thread.Sleep(80);
                            // LOG is replaced only when the fresh text is non-blank and differs,
                            // ignoring case and surrounding whitespace, from the current trimmed
                            // LOG. A null type becomes an empty string.
                            TryReadFreshStatusBarWithRetry(out string freshText, out string freshType, 2, 4);
                            if (!string.IsNullOrWhiteSpace(freshText)
                                && !string.Equals(freshText.Trim(), logValue, StringComparison.OrdinalIgnoreCase))
                            {
                                lastRow["LOG"] = freshText;
                                if (hasLogTypeColumn) lastRow["LOG_TYPE"] = freshType ?? "";
                            }
                        }
                    }
                    catch { }
                }
            }
            finally
            {
                // Runs even when an exception escapes the loop, so the execution flag and the
                // buttons are always restored.
                _isScriptExecuting = false;
                SetButtonsEnabled(true);
                // Если cancel — результаты не пишем.
                if (!stoppedByUser)
                {
                    // Skipped only on a user stop. Any other exit, including an escaping
                    // exception, still writes every row's results.
                    oleExcelHost?.WriteLogResults(dataTable);
                }
                PumpUiMessages(force: true);
            }

            sw.Stop();
            totalDurationMs = sw.ElapsedMilliseconds;
            double durationSec = totalDurationMs / 1000.0;
            // Average seconds per successful row: 90000 ms with 30 successes gives 90 s and 3.0 s
            // per row. It is 0 when nothing succeeded.
            double avg = total > 0 ? durationSec / total : 0;

            string durationText = FormatDuration(durationSec);

            // Runs only when the try block completes. An exception escaping it skips the summary,
            // the message box and ReleaseScriptingQuietly. A user stop still reaches here and
            // shows the summary.
            AddLog(Localization.Get("LogDoneResult", total, errorCount, durationText, avg));
            ShowOwnedMessageBox(Localization.Get("MsgDoneResult", total, errorCount, durationText), Localization.Get("MsgDone"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            ReleaseScriptingQuietly();
        }

        /// <summary>
        /// Check if row is completely empty (all mapped columns are empty).
        /// Uses cached column names from ctx when available.
        /// </summary>
        private bool IsRowEmpty(int rowIndex) => IsRowEmpty(rowIndex, null);

        /// <summary>
        /// Indexes past the table end count as empty. No mapping counts as not empty, so such rows
        /// are always run. With a context it checks only the precomputed mapped columns that exist
        /// in the table; if none exist that set is empty and every row counts as empty. Without a
        /// context it filters the mapping's columns per row. A DBNull value renders as empty text
        /// and counts as empty.
        /// </summary>
        private bool IsRowEmpty(int rowIndex, ExecContext ctx)
        {
            if (rowIndex >= dataTable.Rows.Count) return true;
            if (mapping == null || mapping.Count == 0) return false; // no mapping = can't determine

            var row = dataTable.Rows[rowIndex];
            bool allEmpty = true;

            if (ctx?.MappedColumnsByActionIndex != null)
            {
                foreach (var colName in ctx.MappedColumnsByActionIndex.Values)
                {
                    var val = row[colName];
                    if (val != null && !string.IsNullOrWhiteSpace(val.ToString()))
                    {
                        allEmpty = false;
                        break;
                    }
                }
                return allEmpty;
            }

            foreach (var kv in mapping)
            {
                string columnName = kv.Value;
                if (dataTable.Columns.Contains(columnName))
                {
                    var val = row[columnName];
                    if (val != null && !string.IsNullOrWhiteSpace(val.ToString()))
                    {
                        allEmpty = false;
                        break;
                    }
                }
            }

            return allEmpty;
        }

        /// <summary>
        /// Does nothing when there is no LOG column. Otherwise it blanks LOG and LOG_TYPE in every
        /// row, then asks the Excel host to clear the same number of rows, resetting colors or not.
        /// A host failure is swallowed, leaving the table cleared.
        /// </summary>
        private void ClearLogColumnsForFreshRun(bool resetLogColors)
        {
            if (dataTable == null || !dataTable.Columns.Contains("LOG")) return;

            bool hasLogTypeColumn = dataTable.Columns.Contains("LOG_TYPE");
            int oldRowCount = dataTable.Rows.Count;

            foreach (DataRow row in dataTable.Rows)
            {
                row["LOG"] = "";
                if (hasLogTypeColumn)
                    row["LOG_TYPE"] = "";
            }

            try
            {
                if (resetLogColors)
                    oleExcelHost?.ClearLogValuesAndResetColors(oldRowCount);
                else
                    oleExcelHost?.ClearLogValuesOnly(oldRowCount);
            }
            catch { /* нет Excel — оставляем DataTable и сетку без падения */ }
        }

        /// <summary>
        /// LOG_TYPE E, A or W counts as an error, so warnings do too. Any other type, such as "S",
        /// still falls through to the text checks. For example, "Error: x" is an error whatever its
        /// type.
        /// </summary>
        private bool IsRowErrorResult(DataRow row, bool hasLogTypeColumn, string cachedErrLabel)
        {
            if (row == null) return false;

            string logType = hasLogTypeColumn ? (row["LOG_TYPE"]?.ToString() ?? "").Trim().ToUpperInvariant() : "";
            if (logType == "E" || logType == "A" || logType == "W") return true;

            string logText = (row["LOG"]?.ToString() ?? "").Trim();
            if (string.IsNullOrWhiteSpace(logText)) return false;

            string lower = logText.ToLowerInvariant();
            // The localized error label defaults to "Error". The lock phrases are matched anywhere
            // in the lowercased text; the other checks look only at the start.
            return logText.TrimStart().StartsWith("❌")
                || lower.StartsWith("ошибка")
                || lower.StartsWith("error")
                || logText.StartsWith(cachedErrLabel ?? "Error", StringComparison.OrdinalIgnoreCase)
                || lower.Contains("locked by user")
                || lower.Contains("already locked")
                || lower.Contains("заблок")
                ;
        }

        /// <summary>
        /// Для запуска без строк: ровно одна пустая строка, если на листе нет данных.
        /// С записями в таблице ничего не добавляется (таблица с данными).
        /// </summary>
        private void EnsureSingleRowForDefaultRun()
        {
            // Creates the table if needed and adds the LOG and LOG_TYPE columns. It adds one blank
            // row only when the table has none, then rebinds the grid with LOG_TYPE hidden, inside
            // a layout suspend and resume.
            if (dataTable == null) dataTable = new DataTable();
            if (!dataTable.Columns.Contains("LOG")) dataTable.Columns.Add("LOG", typeof(string));
            if (!dataTable.Columns.Contains("LOG_TYPE")) dataTable.Columns.Add("LOG_TYPE", typeof(string));

            if (dataTable.Rows.Count == 0)
            {
                var row = dataTable.NewRow();
                dataTable.Rows.Add(row);
            }

            if (dgvExcel != null)
            {
                dgvExcel.SuspendLayout();
                try
                {
                    dgvExcel.DataSource = dataTable;
                    if (dgvExcel.Columns.Contains("LOG_TYPE"))
                        dgvExcel.Columns["LOG_TYPE"].Visible = false;
                }
                finally
                {
                    dgvExcel.ResumeLayout(true);
                }
            }
        }

        #endregion
        #region Управление кнопками

        /// <summary>
        /// Enable/disable all buttons
        /// </summary>
        private void SetButtonsEnabled(bool enabled)
        {
            // Stop is always the inverse of the other buttons, so it is clickable only while a run
            // is in progress.
            btnRun.Enabled = enabled;
            btnTest.Enabled = enabled;
            if (btnRetryErrors != null) btnRetryErrors.Enabled = enabled;
            if (btnStop != null) btnStop.Enabled = !enabled;
            btnConnect.Enabled = enabled;
            btnLoadVBS.Enabled = enabled;

            // Во время выполнения скрипта блокируем Excel-блок, чтобы пользователь
            // не менял данные во время обработки.
            SetExcelBlockEnabled(enabled);

            // Visual feedback for running state
            if (!enabled)
            {
                btnRun.Text = "⏳ " + Localization.Get("BtnRunProcessing");
            }
            else
            {
                // Restoring enables Stop again and resets the text and color that btnStop_Click
                // changes to show a stop in progress.
                btnRun.Text = " ▶ " + Localization.Get("BtnRun");
                if (btnStop != null)
                {
                    btnStop.Text = " ■ " + Localization.Get("BtnStop");
                    btnStop.BackColor = System.Drawing.Color.FromArgb(220, 53, 69);
                }
            }
        }

        /// <summary>
        /// Disable/enable Excel block (groupExcel + панель кнопок + dgv + окна встроенного Excel).
        /// </summary>
        private void SetExcelBlockEnabled(bool enabled)
        {
            // Every exception is swallowed, so a failing Excel host call cannot stop
            // SetButtonsEnabled from updating the button texts afterwards.
            try
            {
                if (groupExcel != null) groupExcel.Enabled = enabled;
                if (panelExcelButtons != null) panelExcelButtons.Enabled = enabled;
                if (dgvExcel != null) dgvExcel.Enabled = enabled;

                if (oleExcelHost != null)
                {
                    if (enabled) oleExcelHost.EnableExcelWindows();
                    else oleExcelHost.DisableExcelWindows();
                }
            }
            catch { }
        }

        private void btnStop_Click(object sender, EventArgs e)
        {
            // Further clicks are ignored once a stop is pending. The flag is only acted on at the
            // next row boundary in ProcessRows, after the user confirms.
            if (cancelRequested) return;

            var confirmText = Localization.Get("DlgStopConfirmText");
            var confirmTitle = Localization.Get("DlgStopConfirmTitle");
            if (ShowExitConfirmDialog(confirmText, confirmTitle) != DialogResult.Yes) return;

            cancelRequested = true;
            _preserveLogOnNextRunAfterStop = true;
            AddLog("⏹ " + Localization.Get("LogStoppingPlayback"));

            if (btnStop != null)
            {
                btnStop.Text = " ⏳ " + Localization.Get("BtnStopStopping");
                btnStop.BackColor = System.Drawing.Color.FromArgb(255, 152, 0);
                // Disabled so the stop cannot be requested twice. SetButtonsEnabled(true)
                // re-enables it when the run ends.
                btnStop.Enabled = false;
            }
        }

        #endregion
        #region Обработка

        /// <summary>
        /// Build one-time context for a full ProcessRows run: pre-cache per-column existence flags,
        /// per-action mapped col-name lookup, UI strings. Reused by every ExecuteTemplate call.
        /// </summary>
        private ExecContext BuildExecContext()
        {
            // Built once per run and read by every row. It also changes the actions themselves by
            // storing each one's normalized element id, which the trigger detectors read before
            // normalizing again.
            var ctx = new ExecContext
            {
                HasLogColumn = dataTable.Columns.Contains("LOG"),
                HasLogTypeColumn = dataTable.Columns.Contains("LOG_TYPE"),
                CachedErrLabel = Localization.Get("LogError") ?? "Error",
                CachedErrPrefix = Localization.Get("LogErrorPrefix") ?? "Error: ",
                MappedColumnsByActionIndex = new Dictionary<int, string>(),
                ActionIndexByReference = new Dictionary<VBSAction, int>(),
                BatchScreensByNumber = new SortedDictionary<int, List<VBSAction>>(),
                BatchTransactionProgram = ""
            };

            // Column-name set for fast lookups instead of probing per row.
            var dtColSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataColumn c in dataTable.Columns) dtColSet.Add(c.ColumnName);

            for (int i = 0; i < actions.Count; i++)
            {
                var a = actions[i];
                a.NormalizedElementId = NormalizeElementId(a.ElementId);
                ctx.ActionIndexByReference[a] = i;

                // A mapping entry is used only when it has a non-blank name that matches an
                // existing column, case-insensitively. Mapping action 2 to a column the table
                // lacks adds nothing, and IsRowEmpty then ignores it.
                if (mapping != null && mapping.TryGetValue(i, out var colName)
                    && !string.IsNullOrWhiteSpace(colName) && dtColSet.Contains(colName))
                {
                    ctx.MappedColumnsByActionIndex[i] = colName;
                }

                // Группируем активные bdc_field по номеру экрана.
                if (a.Enabled && a.Type == "bdc_field")
                {
                    // The batch program is taken from the first enabled bdc_field action that has
                    // one.
                    if (string.IsNullOrEmpty(ctx.BatchTransactionProgram) && !string.IsNullOrEmpty(a.Program))
                        ctx.BatchTransactionProgram = a.Program;

                    // SortedDictionary keeps screen numbers ascending. Within each bucket the
                    // actions stay in template order.
                    int scrNum = a.ScreenNumber;
                    if (!ctx.BatchScreensByNumber.TryGetValue(scrNum, out var bucket))
                    {
                        bucket = new List<VBSAction>();
                        ctx.BatchScreensByNumber[scrNum] = bucket;
                    }
                    bucket.Add(a);
                }
            }

            // Поиск с конца: lastF3Idx = последнее enabled F3-действие.
            ctx.LastF3Idx = -1;
            for (int i = actions.Count - 1; i >= 0; i--)
            {
                if (actions[i].Enabled && IsExitTriggerAction(actions[i]))
                {
                    ctx.LastF3Idx = i;
                    break;
                }
            }

            // lastStatusBarAction = последний save-trigger ДО F3 (или последний F3 при
            // отсутствии сейвов).
            int saveLimit = ctx.LastF3Idx >= 0 ? ctx.LastF3Idx : actions.Count;
            // Example: actions are set, Save btn[11], F3 and Save. The backward scan finds F3 at
            // 2, so only index 1 is searched for saves and it becomes the status-bar action. With
            // no saves it is the F3, and with neither it stays -1.
            ctx.LastStatusBarActionIdx = -1;
            int lastAnySaveIdx = -1;
            for (int i = 0; i < saveLimit; i++)
            {
                if (actions[i].Enabled && IsSaveTriggerAction(actions[i]))
                    lastAnySaveIdx = i;
            }
            if (lastAnySaveIdx >= 0)
                ctx.LastStatusBarActionIdx = lastAnySaveIdx;
            else if (ctx.LastF3Idx >= 0)
                ctx.LastStatusBarActionIdx = ctx.LastF3Idx;

            return ctx;
        }

        /// <summary>
        /// Throttled DoEvents wrapper. Only pumps messages if 12 ms have elapsed since the last
        /// pump OR `force` is true.
        /// </summary>
        private void PumpUiMessages(bool force = false)
        {
            // Forced pumps also push the next deadline forward. The interval is turned into
            // Stopwatch ticks by multiplying before dividing, to keep integer precision.
            var now = System.Diagnostics.Stopwatch.GetTimestamp();
            if (force || now >= _nextUiPumpTimestamp)
            {
                Application.DoEvents();
                _nextUiPumpTimestamp = now + System.Diagnostics.Stopwatch.Frequency * UiPumpIntervalMs / 1000;
            }
        }

        /// <summary>
        /// Detect if a template action is a Save trigger (btn[11] or SAVE key).
        /// Распознаёт send_key 11, invoke_method sendvkey(11) и нажатие
        /// <c>wnd[0]/tbar[0]/btn[11]</c>.
        /// </summary>
        private bool IsSaveTriggerAction(VBSAction action)
        {
            // Disabled actions never count. It matches send_key "11", invoke_method with sendvkey
            // "11" or on an element containing /tbar[0]/btn[11], and click or press_button on that
            // element. Types and elements are compared in lowercase, while the value must be
            // exactly "11" after trimming.
            if (action == null || !action.Enabled) return false;
            string actionType = (action.Type ?? "").ToLowerInvariant();
            // The normalized id is used whenever it is not null, even if empty; only a null one is
            // normalized again here.
            string element = (action.NormalizedElementId ?? NormalizeElementId(action.ElementId) ?? "").ToLowerInvariant();
            string value = (action.Value ?? "").Trim();

            if (actionType == "send_key")
                return value == "11";

            if (actionType == "invoke_method")
            {
                string method = (action.PropertyName ?? "").ToLowerInvariant().Trim();
                if (method == "sendvkey") return value == "11";
                if (element.Contains("/tbar[0]/btn[11]")) return true;
                return false;
            }

            // press_button(btn[11]) — кнопка сохранения на панели инструментов.
            if ((actionType == "click" || actionType == "press_button")
                && element.Contains("/tbar[0]/btn[11]"))
                return true;

            return false;
        }

        /// <summary>
        /// Detect if a template action is a Save/Exit trigger (btn[3] or F3).
        /// Used to find the last save/exit action for status bar check.
        /// </summary>
        private bool IsExitTriggerAction(VBSAction action)
        {
            // Disabled actions never count. It works like the save check but for code 3:
            // invoke_method also accepts pressenter with value "3". Any write to the command field
            // counts as an exit trigger, whatever text is written.
            if (action == null || !action.Enabled) return false;
            string actionType = (action.Type ?? "").ToLowerInvariant();
            string element = (action.NormalizedElementId ?? NormalizeElementId(action.ElementId) ?? "").ToLowerInvariant();
            string value = (action.Value ?? "").Trim();

            if (actionType == "send_key")
            {
                return value == "3";
            }

            if (actionType == "invoke_method")
            {
                string method = (action.PropertyName ?? "").ToLowerInvariant().Trim();
                // F3 распознаётся либо по значению 3, либо по элементу tbar[0]/btn[3].
                if ((method == "sendvkey" || method == "pressenter") && value == "3") return true;
                if (element.Contains("/tbar[0]/btn[3]")) return true;
                return false;
            }

            if (actionType == "click" || actionType == "press_button")
            {
                if (element.Contains("/tbar[0]/btn[3]")) return true;
            }

            if (actionType == "set_property" || actionType == "set_value")
            {
                if (IsCommandFieldLikeOperation(action)) return true;
            }

            return false;
        }

        /// <summary>
        /// The element must end with /okcd or contain /tbar[0]/okcd, compared case-sensitively.
        /// Otherwise the field name must contain OKCD in any case. A blank normalized id falls back
        /// to normalizing the raw element id.
        /// </summary>
        private bool IsCommandFieldLikeOperation(VBSAction action)
        {
            if (action == null) return false;
            string actionType = (action.Type ?? "").ToLowerInvariant();
            if (actionType != "set_property" && actionType != "set_value") return false;

            string element = action.NormalizedElementId;
            if (string.IsNullOrWhiteSpace(element))
                element = NormalizeElementId(action.ElementId);
            element = element ?? "";

            if (element.Contains("/tbar[0]/okcd") || element.EndsWith("/okcd"))
                return true;

            if ((action.FieldName ?? "").ToUpperInvariant().Contains("OKCD"))
                return true;

            return false;
        }

        #endregion
    }
}
