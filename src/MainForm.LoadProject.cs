/*
 * Restores the main form's working state from a JSON project file and handles the buttons that
 * start and stop recording an SAP transaction. LoadProjectFromFile deserializes ProjectData and
 * takes the action list from the project's own Actions, or else parses a script file found by path
 * or beside the project. It then fills dataTable from the saved table or from an Excel file,
 * reapplies the saved index-to-column mapping onto the actions, and rebinds both grids. The static
 * helpers turn loosely typed deserializer output, such as dictionaries and object arrays, into
 * VBSAction objects and string rows. Starting a recording checks the transaction code, then the
 * SAP connection, then scripting, and stops at the first failure.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace SAPMassUploader
{
    public partial class MainForm : Form
    {
        #region Дизайн и настройка элементов интерфейса
        
        /// <summary>
        /// Shared by the project loader, LoadExcelFile and the Excel grid binding; a project that
        /// carries its own table replaces it with a new instance.
        /// </summary>
        private DataTable dataTable;
        /// <summary>
        /// Set by the loader only when an Excel file was actually found on disk.
        /// </summary>
        private string excelFilePath;
        /// <summary>
        /// Set by the loader only when a script file was actually found on disk.
        /// </summary>
        private string vbsFilePath;
        /// <summary>Путь к файлу проекта (.sapuproj), или null если проект несохранённый.</summary>
        private string _currentProjectPath;
        /// <summary>Процесс записи действий SAP (PowerShell). null когда запись не идёт.</summary>
        private System.Diagnostics.Process _recorderProcess;
        /// <summary>Флаг запроса остановки записи.</summary>
        private volatile bool _recorderStopRequested;
        
        // Модуль обработки
        private TabControl tabControl;
        private TabPage tabPageProcess;
        /// <summary>
        /// Source of the transaction code for recording, which is trimmed and upper-cased before it
        /// is checked.
        /// </summary>
        private TextBox txtRecordTransaction;
        private DataGridView dgvActions;
        private SAPMassUploader.ExcelHost.OleExcelHost oleExcelHost;

        // Вкладка "Excel данные"
        private DataGridView dgvExcel;

        // Данные
        private List<VBSAction> actions;
        // Сопоставление: VBS -> Excel (действие -> имя столбца Excel)
        private Dictionary<int, string> mapping;
        // Тип текущего скрипта ("GUI" или "TRANSACTION")
        private string currentScriptType;

        #endregion

        #region Метод LoadProjectFromFile: восстанавливает полное состояние MainForm из JSON-проекта.
        
        /// <summary>
        /// Загружает и открывает файл проекта по указанному пути (.sapup или .sapuproj).
        /// </summary>
        /// <param name="filePath">Полный путь к файлу проекта.</param>
        /// <param name="showMessage">Показать ошибку в MessageBox при неудаче; иначе — в лог.</param>
        private void LoadProjectFromFile(string filePath, bool showMessage = true)
        {
            // A missing or empty path returns silently, with no message box or log entry even when
            // showMessage is true.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                return;
            // Any exception from reading, deserializing or rebuilding lands in the catch below,
            // and whatever state was changed before the throw stays changed.
            try
            {
                if (dgvExcel != null)
                {
                    // The edit handlers are detached so that rebinding and filling the grid below
                    // do not raise CellValueChanged or CellEndEdit into them.
                    dgvExcel.CellValueChanged -= dgvExcel_CellValueChanged;
                    dgvExcel.CellEndEdit -= dgvExcel_CellEndEdit;
                }
                try
                {
                    // Десериализация через JavaScriptSerializer без TypeNameHandling.
                    string json = File.ReadAllText(filePath);
                    // Properties typed as object come back from this serializer as
                    // Dictionary<string, object> or arrays, which the helpers below convert.
                    var serializer = new JavaScriptSerializer();
                    ProjectData project = serializer.Deserialize<ProjectData>(json);
                    // Guarantees a non-null Mapping so the later mapping check cannot fail on it.
                    if (project.Mapping == null)
                        project.Mapping = new Dictionary<string, string>();
                    // The path and title are set before any artifacts load, so if a later step
                    // fails the title still names this file.
                    _currentProjectPath = filePath;
                    UpdateFormTitle();
                    string projectDir = Path.GetDirectoryName(filePath);
                    string baseName = Path.GetFileNameWithoutExtension(filePath);
                    // Counts the sections that loaded: actions, table, mapping.
                    int loadedArtifacts = 0;
                    // --- Загрузка действий ---
                    // Приоритет: сначала Actions из JSON (если пользователь дозаписывал/правил шаги — VBS на диске может быть старым).
                    List<VBSAction> actionsFromProject = GetActionsListFromProject(project);
                    if (actionsFromProject != null && actionsFromProject.Count > 0)
                    {
                        // Актуальный список
                        actions = actionsFromProject;
                        // Falls back to "GUI" when the project stores no script type.
                        currentScriptType = !string.IsNullOrEmpty(project.ScriptType) ? project.ScriptType : "GUI";
                        NormalizeTransactionActionsForStorage(actions);
                        loadedArtifacts++;
                    }
                    else
                    {
                        // Из VBS: читаем файл скрипта, парсим действия через VBSParser/BatchInputParser
                        string vbsPathResolved = null;
                        if (!string.IsNullOrEmpty(project.VBSPath))
                        {
                            // A relative VBSPath is resolved against the project folder, so
                            // C:\p\a.sapuproj with "s.vbs" gives C:\p\s.vbs; a path that does not
                            // exist falls through to the default name.
                            vbsPathResolved = Path.IsPathRooted(project.VBSPath) ? project.VBSPath : Path.Combine(projectDir, project.VBSPath);
                            if (!File.Exists(vbsPathResolved))
                                vbsPathResolved = null;
                        }
                        if (vbsPathResolved == null && !string.IsNullOrEmpty(projectDir))
                        {
                            // Default script name is the project's base name, so a.sapuproj looks
                            // for a.vbs in the same folder.
                            string defaultVbs = Path.Combine(projectDir, baseName + ".vbs");
                            if (File.Exists(defaultVbs)) vbsPathResolved = defaultVbs;
                        }
                        // With no script found the list is empty rather than null, so later uses
                        // of actions.Count still work.
                        if (vbsPathResolved == null)
                            actions = new List<VBSAction>();
                        if (vbsPathResolved != null)
                        {
                            vbsFilePath = vbsPathResolved;
                            // The detected script type selects the parser: batch-input parsing for
                            // "TRANSACTION", the VBS parser otherwise.
                            currentScriptType = BatchInputParser.DetectScriptType(vbsFilePath);
                            actions = currentScriptType == "TRANSACTION"
                                ? BatchInputParser.ParseBatchInput(vbsFilePath)
                                : VBSParser.ParseVBS(vbsFilePath);
                            NormalizeTransactionActionsForStorage(actions);
                            loadedArtifacts++;
                        }
                    }
                    // --- Загрузка Excel: из таблицы в OleExcelHost / dataTable, затем привязка к DataGridView.
                    bool hasTable = project.DataTableColumns != null && project.DataTableRows != null
                        && project.DataTableColumns.Count > 0;
                    // The saved table is used only when a non-empty column list and a row list
                    // exist; an empty row list still counts and yields a table with columns only.
                    if (hasTable)
                    {
                        // Таблица сохранена в проекте (удобнее при переносе на другой ПК, без зависимости от путей к .xlsx).
                        dataTable = new DataTable();
                        foreach (string col in project.DataTableColumns)
                        {
                            // Columns are skipped when empty, named okcd in any case with
                            // surrounding spaces, or named "№" or "#"; repeated names are added
                            // once, all typed as string.
                            if (string.IsNullOrEmpty(col)) continue;
                            if (col.Trim().Equals("okcd", StringComparison.OrdinalIgnoreCase))
                                continue;
                            if (col == "№" || col == "#")
                                continue;
                            if (!dataTable.Columns.Contains(col))
                                dataTable.Columns.Add(col, typeof(string));
                        }
                        // BeginLoadData suspends notifications and constraint checks while rows
                        // are added; EndLoadData in the finally restores them even if a row fails.
                        dataTable.BeginLoadData();
                        try
                        {
                            foreach (List<string> rowData in project.DataTableRows)
                            {
                                List<string> row = RowCellsToStringList(rowData);
                                var newRow = dataTable.NewRow();
                                // Cells are matched by position in the saved column list, not in
                                // the filtered table, so skipped columns keep later cells aligned:
                                // columns [№, A, okcd, B] with row [1, x, y, z] give A = x and B =
                                // z. Cells beyond the column count are dropped.
                                for (int i = 0; i < row.Count && i < project.DataTableColumns.Count; i++)
                                {
                                    string en = project.DataTableColumns[i];
                                    if (en != null && en.Trim().Equals("okcd", StringComparison.OrdinalIgnoreCase))
                                        continue;
                                    if (en == "№" || en == "#")
                                        continue;
                                    // With a repeated column name, the later cell overwrites the
                                    // earlier one, because both positions map to the same table
                                    // column.
                                    if (dataTable.Columns.Contains(en))
                                        newRow[en] = row[i] ?? "";
                                }
                                dataTable.Rows.Add(newRow);
                            }
                        }
                        finally
                        {
                            dataTable.EndLoadData();
                        }
                        // The LOG_TYPE column is ensured before the table is pushed to Excel and
                        // bound to the grid, so both see it.
                        EnsureLogTypeColumn(dataTable);
                        if (oleExcelHost != null)
                        {
                            // An embedded host that is not ready gets an empty workbook first, so
                            // WriteDataTable has somewhere to write.
                            if (!oleExcelHost.IsReady)
                                oleExcelHost.CreateEmpty();
                            oleExcelHost.WriteDataTable(dataTable);
                            oleExcelHost.EnsureLogColumn();
                            oleExcelHost.EnableExcelWindows();
                        }
                        if (dgvExcel != null)
                        {
                            // Layout is suspended and row autosizing turned off while the data
                            // source changes; the finally restores AllCells and resumes layout
                            // even if binding throws.
                            dgvExcel.SuspendLayout();
                            dgvExcel.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
                        }
                        try
                        {
                            // The old binding is cleared before the new table is attached.
                            if (dgvExcel != null)
                                dgvExcel.DataSource = null;
                            if (dgvExcel != null)
                                dgvExcel.DataSource = dataTable;
                            if (dgvExcel != null && dgvExcel.Columns.Contains("LOG"))
                            {
                                // LOG is styled as a read-only, wrapped, light-yellow column of
                                // width 200.
                                dgvExcel.Columns["LOG"].ReadOnly = true;
                                dgvExcel.Columns["LOG"].DefaultCellStyle.BackColor = Color.LightYellow;
                                dgvExcel.Columns["LOG"].Width = 200;
                                dgvExcel.Columns["LOG"].DefaultCellStyle.WrapMode = DataGridViewTriState.True;
                            }
                            if (dgvExcel != null && dgvExcel.Columns.Contains("LOG_TYPE"))
                                dgvExcel.Columns["LOG_TYPE"].Visible = false;
                            if (dgvExcel != null) DisableDataGridSorting();
                        }
                        finally
                        {
                            if (dgvExcel != null)
                            {
                                dgvExcel.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
                                dgvExcel.ResumeLayout(true);
                            }
                        }
                        loadedArtifacts++;
                    }
                    else
                    {
                        string excelPathResolved = null;
                        if (!string.IsNullOrEmpty(project.ExcelPath))
                        {
                            // Same resolution as for the script: relative paths are joined to the
                            // project folder, and missing files fall through to the defaults.
                            excelPathResolved = Path.IsPathRooted(project.ExcelPath) ? project.ExcelPath : Path.Combine(projectDir, project.ExcelPath);
                            if (!File.Exists(excelPathResolved))
                                excelPathResolved = null;
                        }
                        if (excelPathResolved == null && !string.IsNullOrEmpty(projectDir))
                        {
                            string defaultXlsx = Path.Combine(projectDir, baseName + ".xlsx");
                            string defaultXls = Path.Combine(projectDir, baseName + ".xls");
                            // For the default name, .xlsx is preferred over .xls when both exist.
                            if (File.Exists(defaultXlsx)) excelPathResolved = defaultXlsx;
                            else if (File.Exists(defaultXls)) excelPathResolved = defaultXls;
                        }
                        if (excelPathResolved != null)
                        {
                            excelFilePath = excelPathResolved;
                            LoadExcelFile(excelFilePath);
                            // LOG_TYPE is added only if a table exists after loading the file.
                            if (dataTable != null) EnsureLogTypeColumn(dataTable);
                            loadedArtifacts++;
                        }
                    }
                    // --- Restore Mapping (VBS действие -> колонка Excel) from project ---
                    if (project.Mapping != null && project.Mapping.Count > 0)
                    {
                        // The mapping is replaced only when the project has entries; otherwise the
                        // previous mapping is kept. Non-numeric keys and okcd values are dropped:
                        // {"3":"Material","x":"A","5":"OKCD"} becomes {3:"Material"}.
                        mapping = new Dictionary<int, string>();
                        foreach (var kvp in project.Mapping)
                        {
                            if (int.TryParse(kvp.Key, out int vbsIdx))
                            {
                                if (kvp.Value != null && kvp.Value.Trim().Equals("okcd", StringComparison.OrdinalIgnoreCase))
                                    continue;
                                mapping[vbsIdx] = kvp.Value;
                            }
                        }
                        // Each mapped action gets its column and stops using its default value;
                        // indices at or beyond actions.Count stay in mapping but are not applied.
                        if (actions.Count > 0)
                            foreach (var kvp in mapping)
                                if (kvp.Key < actions.Count) { actions[kvp.Key].ExcelColumn = kvp.Value; actions[kvp.Key].UseDefault = false; }
                        UpdateMappingStatus();
                        loadedArtifacts++;
                    }
                    // --- Загрузка действий в таблицу действий — сразу обновляет UI
                    if (dgvExcel != null)
                        dgvExcel.SuspendLayout();
                    if (dgvActions != null)
                        dgvActions.SuspendLayout();
                    try
                    {
                        // Actions are pushed into their grid while both grids have layout
                        // suspended, and sorting is disabled again afterwards.
                        LoadActionsToGrid();
                        if (dgvExcel != null) DisableDataGridSorting();
                    }
                    finally
                    {
                        if (dgvActions != null)
                            dgvActions.ResumeLayout(true);
                        if (dgvExcel != null)
                            dgvExcel.ResumeLayout(true);
                    }
                    // After a load the processing tab is brought to the front.
                    if (tabControl != null && tabPageProcess != null)
                        tabControl.SelectedTab = tabPageProcess;
                }
                finally
                {
                    // Гарантия перевешивания обработчиков при любом исходе блока-try
                    if (dgvExcel != null)
                    {
                        // Because the handlers were removed unconditionally above, every path
                        // through the inner try reattaches them exactly once.
                        dgvExcel.CellValueChanged += dgvExcel_CellValueChanged;
                        dgvExcel.CellEndEdit += dgvExcel_CellEndEdit;
                    }
                }
            }
            catch (Exception ex)
            {
                // showMessage chooses between a modal error box and a log line carrying the same
                // text.
                if (showMessage)
                    ShowOwnedMessageBox(Localization.Get("MsgLoadProjectError", ex.Message), Localization.Get("MsgError"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                else
                    AddLog(Localization.Get("MsgLoadProjectError", ex.Message));
            }
        }

        #endregion

        #region Хелперы десериализации проекта
        /// <summary>
        /// Преобразует ProjectData.Actions в список команд. Когда из JSON вернулись Dictionary — делает маппинг в VBSAction.
        /// </summary>
        private static List<VBSAction> GetActionsListFromProject(ProjectData project)
        {
            // Returns null rather than an empty list when nothing is usable, which sends the
            // caller to the script-file fallback.
            if (project?.Actions == null || project.Actions.Count == 0) return null;
            var result = new List<VBSAction>();
            foreach (object a in project.Actions)
            {
                // Typed actions pass through and dictionaries are converted; elements of any other
                // type are dropped.
                if (a is VBSAction cmd) { result.Add(cmd); continue; }
                if (a is Dictionary<string, object> d)
                {
                    result.Add(VBSActionFromDict(d));
                }
            }
            // If every element was dropped, the result is null as well.
            return result.Count > 0 ? result : null;
        }

        /// <summary>
        /// Конвертирует строку данных таблицы в список строк для DataRow.
        /// JavaScriptSerializer может вернуть массив как object[] или ArrayList вместо List[string].
        /// </summary>
        private static List<string> RowCellsToStringList(object rowCellsObj)
        {
            // A List<string> is returned as the same instance; other enumerables are copied cell
            // by cell, with null cells becoming "".
            if (rowCellsObj is List<string> listStr) return listStr;
            var list = new List<string>();
            if (rowCellsObj is System.Collections.IEnumerable enumerable)
                foreach (object o in enumerable)
                    list.Add(o != null ? o.ToString() ?? "" : "");
            return list;
        }

        /// <summary>
        /// Заполняет VBSAction из словаря, полученного после JSON-десериализации (Dictionary&lt;string, object&gt;).
        /// </summary>
        private static VBSAction VBSActionFromDict(Dictionary<string, object> d)
        {
            // Only keys that are present and non-null are applied, so missing fields keep
            // VBSAction defaults; keys come from nameof, so renaming a property changes which JSON
            // key is read.
            var cmd = new VBSAction();
            if (d.TryGetValue(nameof(VBSAction.Type), out object v) && v != null)
                cmd.Type = v.ToString();
            if (d.TryGetValue(nameof(VBSAction.ElementId), out v) && v != null)
                cmd.ElementId = v.ToString();
            if (d.TryGetValue(nameof(VBSAction.Value), out v) && v != null)
                cmd.Value = v.ToString();
            if (d.TryGetValue(nameof(VBSAction.Enabled), out v) && v != null)
                cmd.Enabled = Convert.ToBoolean(v);
            if (d.TryGetValue(nameof(VBSAction.UseDefault), out v) && v != null)
                cmd.UseDefault = Convert.ToBoolean(v);
            if (d.TryGetValue(nameof(VBSAction.ExcelColumn), out v) && v != null)
                cmd.ExcelColumn = v.ToString();
            if (d.TryGetValue(nameof(VBSAction.PropertyName), out v) && v != null)
                cmd.PropertyName = v.ToString();
            if (d.TryGetValue(nameof(VBSAction.ScriptType), out v) && v != null)
                cmd.ScriptType = v.ToString();
            if (d.TryGetValue(nameof(VBSAction.Program), out v) && v != null)
                cmd.Program = v.ToString();
            if (d.TryGetValue(nameof(VBSAction.Dynpro), out v) && v != null)
                cmd.Dynpro = v.ToString();
            if (d.TryGetValue(nameof(VBSAction.FieldName), out v) && v != null)
                cmd.FieldName = v.ToString();
            // Convert.ToInt32 throws on a non-numeric value, which propagates to the loader's
            // catch and aborts the whole load.
            if (d.TryGetValue(nameof(VBSAction.ScreenNumber), out v) && v != null)
                cmd.ScreenNumber = Convert.ToInt32(v);
            // A timestamp that cannot be parsed is ignored and the default stays.
            if (d.TryGetValue(nameof(VBSAction.Timestamp), out v) && v != null && DateTime.TryParse(v.ToString(), out var ts))
                cmd.Timestamp = ts;
            return cmd;
        }
        #endregion

        #region Транзакция и вкладка "Запись транзакции"

        /// <summary>
        /// Допускаются только латинские буквы и цифры (A–Z, a–z, 0–9).
        /// </summary>
        private static bool IsTransactionLatinOnly(string s)
        {
            // Null or blank input is rejected, and the check runs on the trimmed text: "ME21N"
            // passes, while "MM 01" fails on its inner space.
            if (string.IsNullOrWhiteSpace(s))
                return false;
            string t = s.Trim();
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                bool latin = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9');
                if (!latin)
                    return false;
            }
            return true;
        }

        #endregion

        #region Кнопки "Запуск записи" и "Остановить запись"

        private void btnStartRecordingTab_Click(object sender, EventArgs e)
        {
            // A missing text box is treated like empty input.
            string tcode = txtRecordTransaction != null ? txtRecordTransaction.Text.Trim().ToUpperInvariant() : "";
            if (string.IsNullOrEmpty(tcode))
            {
                // Empty input reuses the Latin-only message, but as a warning rather than an
                // error.
                ShowOwnedMessageBox(Localization.Get("MsgTransactionEnglishOnly"), Localization.Get("MsgAttention"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (!IsTransactionLatinOnly(tcode))
            {
                ShowOwnedMessageBox(Localization.Get("MsgTransactionEnglishOnly"), Localization.Get("MsgError"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // The connection is checked before scripting, and recording starts only when both
            // checks succeed.
            if (!EnsureConnectionWithLogonForm())
            {
                ShowOwnedMessageBox(Localization.Get("MsgConnectToSAP"), Localization.Get("MsgAttention"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (!EnsureScriptingForExecution())
                return;
            StartRecordingWithTransaction(tcode);
        }

        private void btnStopRecording_Click(object sender, EventArgs e)
        {
            // The flag is volatile, so a read on another thread sees the stop request.
            _recorderStopRequested = true;
            StopRecorderCheckTimer();
            HideVbsWaitForm();
            if (_recorderProcess != null && !_recorderProcess.HasExited)
            {
                // Errors from Kill are ignored, since the process can exit between the HasExited
                // check and the call.
                try { _recorderProcess.Kill(); } catch { }
                _recorderProcess = null;
            }
            // The field is cleared on every path, including when the process had already exited.
            _recorderProcess = null;
            AddLog(Localization.Get("LogRecordingStoppedByUser"));
            // Scripting is released after the process is gone, and the app is brought back to the
            // front.
            ReleaseScriptingQuietly();
            BringAppToForeground();
        }
        #endregion
    }
}
