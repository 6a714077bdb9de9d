using SAPMassUploader.ExcelHost;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;

namespace SAPMassUploader
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Creates one string column per qualifying action and maps the action to it. The grid
        /// stays detached while this runs and is rebound in the finally block, even if a step
        /// throws.
        /// </summary>
        private void btnAutoMapping_Click(object sender, EventArgs e)
        {
            if (actions == null || actions.Count == 0)
            {
                ShowOwnedMessageBox(GetLoadScriptOrProjectMessage(), Localization.Get("MsgAttention"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (dataTable == null)
            {
                ShowOwnedMessageBox(Localization.Get("MsgNoDataInTable"), Localization.Get("MsgAttention"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            int addedCount = 0;
            bool savedExpertMode = expertMode;
            expertMode = false; // Set false to show only standard fields when adding columns
            
            // Suspend DataGridView layout to prevent autosize calculations during bulk operations
            var dgv = dgvExcel;
            if (dgv != null)
            {
                dgv.SuspendLayout();
                dgv.DataSource = null; // Temporarily detach DataTable
            }
            
            // Optimize: Batch operations for better performance
            try
            {
                // Paired with EndLoadData in the inner finally, so the table leaves load mode even
                // when a column add throws.
                dataTable.BeginLoadData();
                try
                {
                    // Seeded with every existing column and compared ignoring case, so a generated
                    // name never collides with a loaded column or an earlier generated one.
                    var usedColumnNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (DataColumn dc in dataTable.Columns)
                    {
                        usedColumnNames.Add(dc.ColumnName);
                    }

                    // Two passes: every name is resolved against usedColumnNames before any column
                    // is added, so the DataTable is changed only after all names are known.
                    var recordsToAdd = new List<(int actionIndex, string columnName, VBSAction action)>();
                    var columnTooltips = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // columnName -> SAP ID

                    // First pass: Collect all records to add
                    var prefixes = new[] { "tabstrip", "ctxt", "comb", "shell", "tbl", "sub", "txt", "chk", "btn", "usr", "rad", "lbl", "sca", "con" };
                    
                    for (int i = 0; i < actions.Count; i++)
                    {
                        var action = actions[i];
                        // Skip hidden actions and the transaction code field
                        if (ShouldHideAction(action) || IsTransactionCodeField(action))
                        {
                            continue;
                        }
                        // Only visible, unmapped actions ("---" or empty means unmapped) that
                        // carry a Value get a column. Already mapped actions are left as they are.
                        if (string.IsNullOrEmpty(action.ExcelColumn) || action.ExcelColumn == "---")
                        {
                            if (!string.IsNullOrEmpty(action.Value))
                            {
                                // Extract ID from ElementId, e.g. ".../usrVBAK-BSART" → "VBAK-BSART"
                                var elementId = action.ElementId ?? "";
                                int slashIndex = elementId.LastIndexOf('/');
                                // Takes the text after the last '/', e.g. ".../usrVBAK-BSART"
                                // gives "usrVBAK-BSART". With no '/' or a trailing '/', the whole
                                // ElementId is used. An empty ElementId at i = 4 gives "Field_5".
                                string idPart = slashIndex >= 0 && slashIndex < elementId.Length - 1 
                                    ? elementId.Substring(slashIndex + 1)
                                    : (elementId.Length > 0 ? elementId : $"Field_{i + 1}");
                                
                                // Remove PREFIX (e.g. txt, chk, tabstrip...)
                                foreach (var prefix in prefixes)
                                {
                                    // Only the first matching prefix is stripped. "usrtxtName"
                                    // becomes "txtName", not "Name". The length check keeps a bare
                                    // prefix such as "txt" from becoming an empty name.
                                    if (idPart.Length > prefix.Length && idPart.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                                    {
                                        idPart = idPart.Substring(prefix.Length);
                                        break;
                                    }
                                }
                                
                                string columnName = idPart;
                                
                                // Ensure unique column name
                                if (usedColumnNames.Contains(columnName))
                                {
                                    // Appends the first free numeric suffix: if "MATNR" and
                                    // "MATNR_2" are taken, the result is "MATNR_3".
                                    int suffix = 2;
                                    string tempName;
                                    do
                                    {
                                        tempName = columnName + "_" + suffix;
                                        suffix++;
                                    } while (usedColumnNames.Contains(tempName));
                                    columnName = tempName;
                                }
                                
                                recordsToAdd.Add((i, columnName, action));
                                // Holds the full ElementId, which is an empty string for "Field_n"
                                // names built from an empty id.
                                columnTooltips[columnName] = elementId; // Store SAP ID for tooltip
                                // Reserved at once, so a later action in this same pass that
                                // yields the same id gets a suffix.
                                usedColumnNames.Add(columnName);
                            }
                        }
                    }

                    // Second pass: Add all columns to DataTable (batch operation)
                    var columnsAdded = new List<string>();
                    foreach (var record in recordsToAdd)
                    {
                        int actionIndex = record.actionIndex;
                        string columnName = record.columnName;
                        var action = record.action;

                        // Add column to DataTable
                        dataTable.Columns.Add(columnName, typeof(string));

                        // Update action and mapping
                        action.ExcelColumn = columnName;
                        action.UseDefault = false;
                        // mapping is keyed by the index into actions, not by grid row.
                        mapping[actionIndex] = columnName;
                        columnsAdded.Add(columnName);

                        addedCount++;
                    }
                    
                    // Add all columns to Excel in batch (more efficient)
                    if (oleExcelHost != null)
                    {
                        // Called even when no columns were added, so LOG and LOG_TYPE are present
                        // after any auto mapping.
                        oleExcelHost.EnsureLogColumn(); // Ensure LOG and LOG_TYPE exist
                        oleExcelHost.AddColumnHeaders(columnsAdded); // Batch add all mapped columns
                    }

                    // Persist mapping tooltips by column name (DataGridView column names)
                    foreach (var kv in columnTooltips)
                    {
                        // Merged into _columnTooltips rather than replaced.
                        // btnRemoveAutoMapping_Click uses these keys to decide which columns it
                        // may drop, so existing entries must survive.
                        _columnTooltips[kv.Key] = kv.Value;
                    }
                }
                finally
                {
                    dataTable.EndLoadData();
                }
            }
            finally
            {
                // Restored before rebinding, so the rebind and later handlers see the user's
                // setting again.
                expertMode = savedExpertMode;

                // Reattach DataTable and configure columns after bulk operations are complete
                if (dgv != null)
                {
                    // Handlers and row autosizing are off while DataSource is reassigned. Binding
                    // regenerates every column, and the handlers are attached again only after LOG
                    // and the tooltips are configured.
                    dgv.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
                    dgv.CellFormatting -= dgvExcel_CellFormatting;
                    dgv.CellValueChanged -= dgvExcel_CellValueChanged;
                    dgv.CellEndEdit -= dgvExcel_CellEndEdit;
                    // Re-bind to dataTable (columns are still in DataTable)
                    dgv.DataSource = dataTable;
                    
                    // Configure columns after rebinding
                    if (dgv.IsHandleCreated && dgv.Columns.Count > 0)
                    {
                        // Set tooltips for ALL columns (not just newly added ones)
                        // This ensures tooltips are shown even if columns already existed
                        foreach (DataGridViewColumn col in dgv.Columns)
                        {
                            // Use stored tooltip for this column
                            if (_columnTooltips.TryGetValue(col.Name, out string tooltip))
                            {
                                col.ToolTipText = "SAP ID: " + tooltip;
                            }
                        }
                        
                        // LOG_TYPE stays in the table but is hidden. LOG is moved to the last
                        // display position, so newly added columns appear before it.
                        if (dgv.Columns.Contains("LOG_TYPE")) dgv.Columns["LOG_TYPE"].Visible = false;
                        if (dgv.Columns.Contains("LOG"))
                        {
                            dgv.Columns["LOG"].ReadOnly = true;
                            dgv.Columns["LOG"].Width = 200;
                            dgv.Columns["LOG"].DefaultCellStyle.BackColor = Color.LightYellow;
                            dgv.Columns["LOG"].DefaultCellStyle.WrapMode = DataGridViewTriState.True;
                            // Set LOG column to be displayed after all other columns
                            dgv.Columns["LOG"].DisplayIndex = dgv.Columns.Count - 1;
                        }
                        DisableDataGridSorting();
                    }
                    
                    // Reattach event handlers
                    dgv.CellFormatting += dgvExcel_CellFormatting;
                    dgv.CellValueChanged += dgvExcel_CellValueChanged;
                    dgv.CellEndEdit += dgvExcel_CellEndEdit;
                    dgv.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
                    dgv.ResumeLayout(true);
                }
            }

            // Calculate column widths after binding (deferred to avoid blocking)
            BeginInvoke((Action)(() =>
            {
                try
                {
                    if (dgvExcel != null && dgvExcel.IsHandleCreated)
                    {
                        FitDataGridColumnHeadersToText(dgvExcel);
                    }
                    
                    // Only when columns were added to a table with no rows, one blank row is
                    // added.
                    if (dataTable != null && dataTable.Rows.Count == 0 && addedCount > 0)
                    {
                        dataTable.Rows.Add(dataTable.NewRow());
                    }
                    LoadActionsToGrid();
                    AddLog(Localization.Get("LogAutoMappingApplied", new object[] { addedCount }));
                    UpdateMappingStatus();
                }
                catch { }
            }));
        }

        /// <summary>
        /// Unmaps every visible mapped action and counts each one, whether or not its column was
        /// actually dropped.
        /// </summary>
        private void btnRemoveAutoMapping_Click(object sender, EventArgs e)
        {
            if (actions == null || actions.Count == 0 || mapping == null)
            {
                ShowOwnedMessageBox(GetLoadScriptOrProjectMessage(), Localization.Get("MsgAttention"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (dataTable == null)
            {
                ShowOwnedMessageBox(Localization.Get("MsgNoDataInTable"), Localization.Get("MsgAttention"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            int removedCount = 0;
            bool savedExpertMode = expertMode;
            expertMode = false;
            
            // Suspend DataGridView layout to prevent autosize calculations during bulk operations
            var dgv = dgvExcel;
            if (dgv != null)
            {
                dgv.SuspendLayout();
                dgv.DataSource = null; // Temporarily detach DataTable
            }
            
            try
            {
                // Iterate through all actions and remove mapped columns
                for (int i = 0; i < actions.Count; i++)
                {
                    var action = actions[i];
                    // Skip hidden actions and the transaction code field
                    if (ShouldHideAction(action) || IsTransactionCodeField(action))
                    {
                        continue;
                    }
                    if (!string.IsNullOrEmpty(action.ExcelColumn) && action.ExcelColumn != "---")
                    {
                        // Remove column from DataTable if it was added for an action (columns of the loaded data stay)
                        string columnName = action.ExcelColumn;
                        // Membership in _columnTooltips is what marks a column as added by this
                        // tool, through auto mapping or AddColumnToExcel. Columns that came with
                        // the loaded data are unmapped but kept. Entries are not removed from
                        // _columnTooltips here.
                        bool addedForAction = _columnTooltips.ContainsKey(columnName);
                        if (addedForAction && dataTable.Columns.Contains(columnName))
                        {
                            dataTable.Columns.Remove(columnName);
                        }
                        // Remove column from Excel
                        if (addedForAction)
                            oleExcelHost?.RemoveColumn(columnName);
                        // Remove mapping
                        action.ExcelColumn = null;
                        action.UseDefault = true;
                        // Remove from mapping dictionary
                        if (mapping.ContainsKey(i))
                        {
                            mapping.Remove(i);
                        }
                        removedCount++;
                    }
                }
            }
            finally
            {
                expertMode = savedExpertMode;

                // Reattach DataTable and configure columns after bulk operations are complete
                if (dgv != null)
                {
                    dgv.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
                    dgv.CellFormatting -= dgvExcel_CellFormatting;
                    dgv.CellValueChanged -= dgvExcel_CellValueChanged;
                    dgv.CellEndEdit -= dgvExcel_CellEndEdit;
                    // Re-bind to dataTable (columns have been removed from DataTable)
                    dgv.DataSource = dataTable;
                    
                    // Configure columns after rebinding
                    if (dgv.IsHandleCreated && dgv.Columns.Count > 0)
                    {
                        // Unlike auto mapping, this does not reapply tooltips or move LOG to the
                        // end.
                        if (dgv.Columns.Contains("LOG"))
                        {
                            dgv.Columns["LOG"].ReadOnly = true;
                            dgv.Columns["LOG"].Width = 200;
                            dgv.Columns["LOG"].DefaultCellStyle.BackColor = Color.LightYellow;
                            dgv.Columns["LOG"].DefaultCellStyle.WrapMode = DataGridViewTriState.True;
                        }
                        if (dgv.Columns.Contains("LOG_TYPE")) dgv.Columns["LOG_TYPE"].Visible = false;
                        DisableDataGridSorting();
                    }
                    
                    // Reattach event handlers
                    dgv.CellFormatting += dgvExcel_CellFormatting;
                    dgv.CellValueChanged += dgvExcel_CellValueChanged;
                    dgv.CellEndEdit += dgvExcel_CellEndEdit;
                    dgv.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
                    dgv.ResumeLayout(true);
                }
            }

            // Calculate column widths after binding (deferred to avoid blocking)
            BeginInvoke((Action)(() =>
            {
                try
                {
                    if (dgvExcel != null && dgvExcel.IsHandleCreated)
                    {
                        FitDataGridColumnHeadersToText(dgvExcel);
                    }
                    LoadActionsToGrid();
                    AddLog(Localization.Get("LogAutoMappingRemoved", new object[] { removedCount }));
                    UpdateMappingStatus();
                }
                catch { }
            }));
        }

        /// <summary>
        /// Draws the colAddToExcel cell as a coloured emoji followed by its text in the cell's own
        /// ForeColor.
        /// </summary>
        private void dgvActions_CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            if (e.ColumnIndex >= 0 && e.RowIndex >= 0)
            {
                if (dgvActions.Columns[e.ColumnIndex].Name == "colAddToExcel" && e.Value != null && e.CellStyle != null)
                {
                    string cellContent = e.Value.ToString();
                    // Check if cell content contains emojis (➕ or ❌)
                    if (cellContent.Contains("➕") || cellContent.Contains("❌"))
                    {
                        // Draw background without text
                        e.PaintBackground(e.CellBounds, true);
                        
                        Color textColor = Color.Black;
                        string emoji = "";
                        string text = "";
                        
                        // Determine emoji and text based on state
                        if (cellContent.Contains("➕"))
                        {
                            emoji = "➕";
                            textColor = Color.FromArgb(0, 150, 0); // Brighter green that contrasts better
                            // Extract text after emoji
                            int emojiIndex = cellContent.IndexOf("➕");
                            // Both emojis are single UTF-16 code units, so + 1 skips exactly the
                            // emoji before trimming the space.
                            text = cellContent.Substring(emojiIndex + 1).TrimStart();
                        }
                        else if (cellContent.Contains("❌"))
                        {
                            emoji = "❌";
                            textColor = Color.FromArgb(220, 53, 69); // Red
                            // Extract text after emoji
                            int emojiIndex = cellContent.IndexOf("❌");
                            text = cellContent.Substring(emojiIndex + 1).TrimStart();
                        }
                        
                        // Draw emoji on left
                        if (!string.IsNullOrEmpty(emoji))
                        {
                            var emojiFont = e.CellStyle.Font;
                            // Measure emoji size
                            var emojiSize = e.Graphics.MeasureString(emoji, emojiFont);
                            var emojiRect = new RectangleF(
                                e.CellBounds.X + 8, // Left padding
                                e.CellBounds.Y + (e.CellBounds.Height - emojiSize.Height) / 2,
                                emojiSize.Width,
                                emojiSize.Height
                            );
                            
                            // Draw emoji
                            using (var brush = new SolidBrush(textColor))
                            {
                                e.Graphics.DrawString(emoji, emojiFont, brush, emojiRect.X, emojiRect.Y);
                            }
                            
                            // Draw text after emoji
                            if (!string.IsNullOrEmpty(text))
                            {
                                var textRect = new RectangleF(
                                    emojiRect.Right + 2, // Small gap after emoji
                                    e.CellBounds.Y,
                                    e.CellBounds.Width - emojiSize.Width - 18, // Remaining width after emoji and padding
                                    e.CellBounds.Height
                                );
                                
                                TextRenderer.DrawText(
                                    e.Graphics,
                                    text,
                                    e.CellStyle.Font,
                                    Rectangle.Round(textRect),
                                    e.CellStyle.ForeColor,
                                    TextFormatFlags.VerticalCenter
                                );
                            }
                        }
                        
                        // Suppresses default painting for these cells only. Cells without either
                        // emoji fall through to the standard renderer.
                        e.Handled = true;
                    }
                }
            }
        }

        private void dgvActions_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0) return;

            // Handle "Add to Excel" button click
            if (dgvActions.Columns[e.ColumnIndex].Name == "colAddToExcel")
            {
                // Get actionIndex from row's Tag (stored when loading actions, handles filtering and reordering)
                int actionIndex = -1;
                // Tag holds the index into actions, which keeps working after filtering or
                // reordering. Row index is used only when no int Tag is set.
                if (dgvActions.Rows[e.RowIndex].Tag != null && dgvActions.Rows[e.RowIndex].Tag is int)
                {
                    actionIndex = (int)dgvActions.Rows[e.RowIndex].Tag;
                }
                else
                {
                    // Fallback: use RowIndex directly when Tag is not set
                    actionIndex = e.RowIndex;
                }
                
                if (actionIndex >= 0 && actionIndex < actions.Count)
                {
                    AddColumnToExcel(actionIndex);
                }
            }
        }

        private void dgvActions_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0) return;

            // Get actionIndex from row's Tag (stored when loading actions, handles filtering)
            int actionIndex = -1;
            if (dgvActions.Rows[e.RowIndex].Tag != null && dgvActions.Rows[e.RowIndex].Tag is int)
            {
                actionIndex = (int)dgvActions.Rows[e.RowIndex].Tag;
            }
            else
            {
                // Fallback: use RowIndex directly (assumes no filtering)
                actionIndex = e.RowIndex;
            }
            
            // Validate actionIndex
            if (actionIndex < 0 || actionIndex >= actions.Count) return;

            // Columns 0 and 1 are addressed by position. Their values must be bool, because
            // unboxing a null throws.
            if (e.ColumnIndex == 0) // Enabled checkbox
            {
                actions[actionIndex].Enabled = (bool)dgvActions.Rows[e.RowIndex].Cells[0].Value;
            }
            else if (e.ColumnIndex == 1) // UseDefault checkbox
            {
                actions[actionIndex].UseDefault = (bool)dgvActions.Rows[e.RowIndex].Cells[1].Value;
            }
            else if (dgvActions.Columns[e.ColumnIndex].Name == "colValue") // Value column
            {
                // Update action value when user edits it in the grid
                object cellValue = dgvActions.Rows[e.RowIndex].Cells["colValue"].Value;
                // A cleared cell is stored as an empty string, never null.
                actions[actionIndex].Value = cellValue != null ? cellValue.ToString() : "";
            }
        }

        /// <summary>
        /// Linear scan by Tag. Returns null when no row shows this action, e.g. when it is filtered
        /// out.
        /// </summary>
        private DataGridViewRow FindGridRowForAction(int actionIndex)
        {
            // Find the DataGridView row that corresponds to the given actionIndex
            if (dgvActions == null) return null;
            
            foreach (DataGridViewRow row in dgvActions.Rows)
            {
                if (row.Tag is int tagIndex && tagIndex == actionIndex)
                {
                    return row;
                }
            }
            return null;
        }

        /// <summary>
        /// Toggles the action: if it is already mapped, the mapping and its column are removed;
        /// otherwise a column is added and mapped.
        /// </summary>
        private void AddColumnToExcel(int actionIndex)
        {
            if (actions == null || actionIndex < 0 || actionIndex >= actions.Count) return;
            // Ensure DataTable, mapping and grid aren't null before proceeding
            if (dataTable == null || mapping == null || dgvActions == null) return;

            var action = actions[actionIndex];
            if (action == null) return; // Safety check
            
            var idParts = (action.ElementId ?? "").Split('/');
            // Split on an empty ElementId yields one empty part, so the name falls back to
            // "Field_n" with n = actionIndex + 1.
            string columnName = idParts[idParts.Length - 1].Length > 0 ? idParts[idParts.Length - 1] : $"Field_{actionIndex + 1}";
            
            // Shorter and case-sensitive compared with the auto mapping list, so the same action
            // can get a different name here. No uniqueness suffix is added.
            var prefixes = new[] { "txt", "chk", "btn", "usr" };
            foreach (var prefix in prefixes)
            {
                if (columnName.StartsWith(prefix))
                {
                    columnName = columnName.Substring(prefix.Length);
                    break;
                }
            }

            // Find the correct DataGridView row for this actionIndex
            var gridRow = FindGridRowForAction(actionIndex);

            try
            {
                // Check if column already exists and is mapped - if so, remove it
                if (!string.IsNullOrEmpty(action.ExcelColumn) && action.ExcelColumn != "---")
                {
                    // Dropped whether or not the column came with the loaded data, unlike
                    // btnRemoveAutoMapping_Click.
                    string existingColumnName = action.ExcelColumn;
                    // Remove column from DataTable
                    if (dataTable.Columns.Contains(existingColumnName))
                    {
                        dataTable.Columns.Remove(existingColumnName);
                    }
                    // Remove column from Excel
                    oleExcelHost?.RemoveColumn(existingColumnName);
                    // Remove mapping
                    action.ExcelColumn = null;
                    action.UseDefault = true;
                    if (mapping.ContainsKey(actionIndex))
                    {
                        mapping.Remove(actionIndex);
                    }
                    // Update DataGridView - use the correct row for this actionIndex
                    if (gridRow != null)
                    {
                        if (gridRow.Cells["colExcelColumn"] != null)
                        {
                            gridRow.Cells["colExcelColumn"].Value = "---";
                        }
                        if (gridRow.Cells["colAddToExcel"] != null)
                        {
                            gridRow.Cells["colAddToExcel"].Value = "➕ " + Localization.Get("BtnToExcel");
                        }
                    }
                    AddLog(Localization.Get("LogColumnRemoved", new object[] { existingColumnName }));
                    UpdateMappingStatus();
                    // Returning here makes the click a pure removal. Nothing is added in the same
                    // call.
                    return;
                }

                // Column doesn't exist or is not mapped - add it
                // Check if column already exists in DataTable (but not mapped)
                if (!dataTable.Columns.Contains(columnName))
                {
                    dataTable.Columns.Add(columnName, typeof(string));
                    _columnTooltips[columnName] = action.ElementId ?? ""; // SAP ID of a column added for the action
                }

                // Add column to Excel
                oleExcelHost?.EnsureLogColumn();
                oleExcelHost?.AddColumnHeader(columnName);

                // Update action and mapping
                action.ExcelColumn = columnName;
                action.UseDefault = false;
                mapping[actionIndex] = columnName;

                // Update DataGridView - use the correct row for this actionIndex
                if (gridRow != null)
                {
                    if (gridRow.Cells["colExcelColumn"] != null)
                    {
                        gridRow.Cells["colExcelColumn"].Value = columnName;
                    }
                    if (gridRow.Cells["colAddToExcel"] != null)
                    {
                        gridRow.Cells["colAddToExcel"].Value = "❌ " + Localization.Get("BtnRemove");
                    }
                }

                AddLog(Localization.Get("LogColumnAdded", new object[] { columnName }));
                UpdateMappingStatus();
            }
            catch (Exception ex)
            {
                // Any failure is only logged. Changes made before the exception are not undone.
                AddLog(Localization.Get("LogError", new object[] { ex.Message }));
            }
        }

        /// <summary>
        /// mapping must not be null here. Its entry count is what the label reports.
        /// </summary>
        private void UpdateMappingStatus()
        {
            int mappedCount = mapping.Count;
            if (mappedCount > 0)
            {
                lblMappingStatus.Text = Localization.Get("LblMappingConfigured", new object[] { mappedCount });
                lblMappingStatus.ForeColor = Color.Green;
            }
            else
            {
                lblMappingStatus.Text = Localization.Get("LblMapping");
                lblMappingStatus.ForeColor = Color.Gray;
            }
        }

        /// <summary>
        /// Validates that the file exists, is not empty, is within size limits, and is a recognized Excel/CSV extension.
        /// Set errorMessage to a user-facing message from Localization.
        /// </summary>
        private bool ValidateFileForExcel(string filePath, out string errorMessage)
        {
            errorMessage = null;
            if (string.IsNullOrWhiteSpace(filePath))
            {
                errorMessage = Localization.Get("MsgFileNotFound");
                return false;
            }
            if (!File.Exists(filePath))
            {
                errorMessage = Localization.Get("MsgFileNotFound");
                return false;
            }
            try
            {
                var fi = new FileInfo(filePath);
                if (fi.Length == 0)
                {
                    errorMessage = Localization.Get("MsgFileEmpty");
                    return false;
                }
                // 1024L keeps the product in long, so large limits cannot overflow int. A limit of
                // 10 gives 10,485,760 bytes.
                if (fi.Length > MaxExcelFileSizeMb * 1024L * 1024L)
                {
                    // Falls back to an English format when the localized text is missing.
                    errorMessage = string.Format(Localization.Get("MsgFileTooBig") ?? "File too big (max {0} MB).", MaxExcelFileSizeMb);
                    return false;
                }
            }
            catch
            {
                // Any failure reading the file's length is reported as an empty file.
                errorMessage = Localization.Get("MsgFileEmpty");
                return false;
            }
            var ext = Path.GetExtension(filePath);
            // Only the extension is checked, ignoring case. A file without one is rejected.
            if (string.IsNullOrEmpty(ext) || (ext.Equals(".xlsx", StringComparison.OrdinalIgnoreCase) || ext.Equals(".xls", StringComparison.OrdinalIgnoreCase) || ext.Equals(".csv", StringComparison.OrdinalIgnoreCase)) == false)
            {
                errorMessage = Localization.Get("MsgFileNotExcel");
                return false;
            }
            return true;
        }
    }
}
