/*
 * Records what changes on a SAP GUI session screen as a list of actions, and saves the current
 * project to a JSON file. During recording, CheckScreenChange spots a new transaction or screen
 * number, adds an Enter key action and resets tracking. RecordChangedFields compares each screen
 * element's current value with recordSnapshot and adds an action for input fields that are new or
 * changed. Saving goes from a save dialog through SaveProjectToFile, which gathers the script
 * path, Excel path, mapping, actions and data table into a ProjectData object.
 * ConfirmSaveCurrentWorkBeforeLoad offers to save existing actions and reports whether loading may
 * go on.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Data;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Collections;

namespace SAPMassUploader
{
    public partial class MainForm : Form
    {
        /// <summary>Значения, похожие на неправильные: URL, gist, github — не записывать в запись.</summary>
        private static bool IsValueLikelyWrong(string value)
        {
            // Null or empty counts as acceptable here, so callers still decide separately what to
            // do with empty values.
            if (string.IsNullOrEmpty(value)) return false;
            string lower = value.Trim().ToLowerInvariant();
            if (lower.StartsWith("http://") || lower.StartsWith("https://")) return true;
            if (lower.Contains("gist.") || lower.Contains("github.com") || lower.Contains("githu")) return true;
            return false;
        }

        /// <summary>Элемент пассивный (не для записи): строка статуса, заголовки, обычные метки без ввода — только в снимок.</summary>
        private static bool IsPassiveElement(string elementId)
        {
            // An element with no id is treated as passive, so it only ever goes into the snapshot
            // and never becomes an action.
            if (string.IsNullOrEmpty(elementId)) return true;
            string id = elementId.ToLowerInvariant();
            if (id.Contains("/sbar")) return true;           // строка статуса
            if (id.Contains("/titl")) return true;           // заголовки/название экрана в SAP
            // An id containing "/lbl" is still active if it also contains "ctxt" or "chk", so a
            // label-style id such as ".../lblchk1" falls through and can be recorded.
            if (id.Contains("/lbl") && !id.Contains("ctxt") && !id.Contains("chk")) return true;  // только метка без поля/чекбокса
            return false;
        }

        /// <summary>
        /// Called while recording. It relies on recordSnapshot holding the last known value of each
        /// element id, and it mutates both recordSnapshot and recordActions.
        /// </summary>
        private void RecordChangedFields()
        {
            dynamic session = sapSession;
            dynamic elements = CollectScreenElements(session);
            foreach (dynamic el in (IEnumerable)elements)
            {
                string id = (string)el.Key;
                // A null element value becomes an empty string, so null and "" compare equal
                // against the snapshot.
                string value = (string)(el.Value ?? "");
                if (IsPassiveElement(id))
                {
                    recordSnapshot[id] = value;
                    continue;
                }
                bool isCheckbox = id.IndexOf("chk", StringComparison.OrdinalIgnoreCase) >= 0;
                bool isButton = id.IndexOf("/btn", StringComparison.OrdinalIgnoreCase) >= 0;
                // The button test comes first, so an id that contains both "/btn" and "chk" is
                // recorded as press_button.
                string actionType = isButton ? "press_button" : (isCheckbox ? "set_checkbox" : "set_value");
                string prev;
                if (!recordSnapshot.TryGetValue(id, out prev))
                {
                    // Первый раз видим это поле — добавляем в снимок и записываем действие (если значение не похоже на неправильное)
                    recordSnapshot[id] = value;
                    // The snapshot is updated even when no action is added, so a field first seen
                    // empty or URL-like is only recorded after a later change to a different
                    // value.
                    if (!string.IsNullOrEmpty(value) && !IsValueLikelyWrong(value))
                        recordActions.Add(new VBSAction { Type = actionType, ElementId = id, Value = isButton ? "" : value, Enabled = true, UseDefault = false, Timestamp = DateTime.Now });
                }
                else if (prev != value && !IsValueLikelyWrong(value))
                {
                    // Button actions carry an empty Value, because only the element id matters for
                    // a press.
                    recordActions.Add(new VBSAction { Type = actionType, ElementId = id, Value = isButton ? "" : value, Enabled = true, UseDefault = false, Timestamp = DateTime.Now });
                    // When the new value looks wrong, this branch is skipped and the snapshot
                    // keeps the previous value, so the same value is compared again on the next
                    // pass.
                    recordSnapshot[id] = value;
                }
            }
        }

        /// <summary>
        /// Compares the session's transaction and screen number with the last recorded pair. Any
        /// exception, including from the dynamic COM calls, is swallowed, so a failed check records
        /// nothing.
        /// </summary>
        private void CheckScreenChange()
        {
            try
            {
                dynamic session = sapSession;
                string transaction = session.Info?.Transaction?.ToString() ?? "";
                // A missing Info or ScreenNumber yields -1, which still differs from a real screen
                // number and counts as a screen change.
                int screen = (session.Info != null && session.Info.ScreenNumber != null) ? (int)session.Info.ScreenNumber : -1;
                string title = "";
                // Reading the main window title is wrapped on its own, so a failure there leaves
                // title empty instead of aborting the whole check.
                try { var w0 = session.FindById("wnd[0]"); title = w0?.Text?.ToString() ?? ""; } catch { }
                if (transaction != _lastRecordTransaction || screen != _lastRecordScreen)
                {
                    // Example: moving from screen 100 to 200 of the same transaction leaves this
                    // false, so the snapshot is kept and send_key is added only if more than 0.8
                    // seconds have passed since the last one.
                    bool transactionChanged = (transaction ?? "") != (_lastRecordTransaction ?? "");
                    // Пропускаем send_key, если транзакция та же и последний Enter был меньше 0.8 сек назад (страховка — один Enter, не два)
                    if (transactionChanged || (DateTime.Now - _lastRecordedSendKey0Time).TotalSeconds > 0.8)
                    {
                        recordActions.Add(new VBSAction { Type = "send_key", ElementId = "wnd[0]", Value = "0", Enabled = true, UseDefault = false, Timestamp = DateTime.Now });
                        _lastRecordedSendKey0Time = DateTime.Now;
                    }
                    // При смене транзакции снимок очищается
                    if (transactionChanged)
                        recordSnapshot.Clear();
                    // The last transaction, screen and title are stored before the snapshot is
                    // taken, so the next call compares against the new screen.
                    _lastRecordTransaction = transaction;
                    _lastRecordScreen = screen;
                    _lastRecordTitle = title;
                    // Сразу снимаем снимок нового экрана
                    TakeRecordSnapshot(false);
                }
            }
            catch { }
        }

        /// <summary>Есть ли в левом блоке (список действий) данные — для проверки перед выбором файла сценария/проекта.</summary>
        private bool HasLeftBlockData()
        {
            // Only the action list counts as work; a loaded Excel table or mapping without actions
            // does not trigger the save prompt.
            return actions != null && actions.Count > 0;
        }

        /// <summary>Есть ли текущая работа в левом блоке — перед выбором нового файла.</summary>
        private bool HasCurrentWorkData()
        {
            return HasLeftBlockData();
        }

        /// <summary>Перед выбором файла сценария/проекта: если в левом блоке есть что сохранять — Да/Нет/Отмена. Возвращает true — можно открывать файл, false — отмена.</summary>
        private bool ConfirmSaveCurrentWorkBeforeLoad()
        {
            // Returns true when the load may go ahead: with no actions, after No, or after Yes
            // when the save succeeds. Cancel, or a Yes whose save dialog is cancelled or fails,
            // returns false.
            if (!HasCurrentWorkData()) return true;
            var result = ShowExitConfirmDialog(Localization.Get("MsgSaveProjectPrompt"), Localization.Get("DlgSaveProjectTitle"));
            if (result == DialogResult.Cancel) return false;
            if (result == DialogResult.Yes)
            {
                if (!SaveProjectWithDialog()) return false;
            }
            return true;
        }

        /// <summary>Очистить всё: сценарий, действия, таблицы, маппинги.</summary>
        private void ClearAllAndLeftBlock()
        {
            // Resets the script path and script type to "GUI" before clearing, so later saves
            // write an empty VBSPath.
            vbsFilePath = null;
            currentScriptType = "GUI";
            // Layout of both grids is suspended while actions and table data are cleared, and
            // resumed in the finally block even if clearing throws.
            if (dgvActions != null) dgvActions.SuspendLayout();
            if (dgvExcel != null) dgvExcel.SuspendLayout();
            try
            {
                actions.Clear();
                LoadActionsToGrid();
                UpdateMappingStatus();
                ClearDataTableColumnsAndMapping();
            }
            finally
            {
                if (dgvExcel != null) dgvExcel.ResumeLayout(true);
                if (dgvActions != null) dgvActions.ResumeLayout(true);
            }
        }

        /// <summary>Диалог сохранения проекта. Возвращает true, если файл сохранён.</summary>
        private bool SaveProjectWithDialog()
        {
            using (var saveFileDialog = new SaveFileDialog())
            {
                saveFileDialog.Filter = Localization.Get("DlgFilterProject");
                saveFileDialog.DefaultExt = "sapflow";
                saveFileDialog.Title = Localization.Get("DlgSaveProjectTitle");
                // Cancelling the dialog returns false, which ConfirmSaveCurrentWorkBeforeLoad
                // treats the same as a failed save.
                if (ShowFileDialogInLeftPanel(saveFileDialog) != DialogResult.OK) return false;
                return SaveProjectToFile(saveFileDialog.FileName);
            }
        }

        /// <summary>Сохранить проект в указанный файл. Возвращает true при успехе.</summary>
        private bool SaveProjectToFile(string filePath)
        {
            // Returns false, showing no message, for a null or empty path; any exception later in
            // the method is shown in an error box and also gives false.
            if (string.IsNullOrEmpty(filePath)) return false;
            try
            {
                // Mapping keys are turned into strings so the dictionary serializes as a JSON
                // object with string property names.
                var intKeyMapping = new Dictionary<string, string>();
                foreach (var m in mapping)
                    intKeyMapping[m.Key.ToString()] = m.Value;
                var project = new ProjectData
                {
                    VBSPath = vbsFilePath ?? "",
                    ExcelPath = excelFilePath ?? "",
                    Mapping = intKeyMapping,
                    ScriptType = currentScriptType ?? "GUI",
                    Actions = actions != null && actions.Count > 0 ? new List<VBSAction>(actions) : null,
                    DataTableColumns = null,
                    DataTableRows = null
                };
                if (dataTable != null && dataTable.Columns.Count > 0)
                {
                    // Columns are saved as a name list and rows as lists of cell strings in the
                    // same column order; for example, columns A and B with two rows give two lists
                    // of two strings each.
                    project.DataTableColumns = dataTable.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
                    project.DataTableRows = new List<List<string>>();
                    foreach (DataRow row in dataTable.Rows)
                    {
                        var cells = new List<string>();
                        foreach (DataColumn c in dataTable.Columns)
                            cells.Add(row[c] == null ? "" : row[c].ToString());
                        project.DataTableRows.Add(cells);
                    }
                }
                AddLog(Localization.Get("LogSavingProject"));
                AddLog(Localization.Get("LogVbsPath", (string.IsNullOrEmpty(project.VBSPath) ? Localization.Get("MsgNotSpecified") : System.IO.Path.GetFileName(project.VBSPath))));
                AddLog(Localization.Get("LogExcelPath", (string.IsNullOrEmpty(project.ExcelPath) ? Localization.Get("MsgNotSpecified") : System.IO.Path.GetFileName(project.ExcelPath))));
                AddLog(Localization.Get("LogMappingFieldsCount", project.Mapping.Count));
                var serializer = new JavaScriptSerializer();
                var json = serializer.Serialize(project);
                // The whole JSON text is written at once and replaces any existing file at that
                // path.
                System.IO.File.WriteAllText(filePath, json);
                AddLog(Localization.Get("LogProjectSaved", System.IO.Path.GetFileName(filePath)));
                string vbsName = string.IsNullOrEmpty(project.VBSPath) ? "" : System.IO.Path.GetFileName(project.VBSPath);
                string excelName = string.IsNullOrEmpty(project.ExcelPath) ? "" : System.IO.Path.GetFileName(project.ExcelPath);
                string message = Localization.Get("MsgProjectSaved",
                    vbsName,
                    excelName,
                    project.Mapping.Count,
                    System.IO.Path.GetFileName(filePath));
                ShowOwnedMessageBox(message, Localization.Get("MsgSuccess"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return true;
            }
            catch (Exception ex)
            {
                ShowOwnedMessageBox(Localization.Get("MsgSaveProjectError", ex.Message), Localization.Get("MsgError"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Same dialog setup as SaveProjectWithDialog, but the save result is ignored because the
        /// button needs no follow-up.
        /// </summary>
        private void btnSaveProject_Click(object sender, EventArgs e)
        {
            var saveFileDialog = new SaveFileDialog
            {
                Filter = Localization.Get("DlgFilterProject"),
                DefaultExt = "sapflow",
                Title = Localization.Get("DlgSaveProjectTitle")
            };
            if (ShowFileDialogInLeftPanel(saveFileDialog) == DialogResult.OK)
                SaveProjectToFile(saveFileDialog.FileName);
        }
    }
}
