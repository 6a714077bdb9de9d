/*
 * Runs a hidden Excel through COM, moves its main window into this control and treats the first
 * sheet of one open workbook as a data grid, with column names in row 1. EnsureExcel starts Excel
 * once and keeps its window handle. OpenWorkbook closes the previous book before opening the next,
 * so _workbook and _sheet always belong together. Most public methods return early unless IsReady
 * and swallow COM errors, so callers must check results rather than catch exceptions; LoadFile
 * lets open errors through. Data row i (0-based) sits on sheet row i + 2, and the LOG and LOG_TYPE
 * columns are added when a log is first written.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace SAPMassUploader.ExcelHost
{
    /// <summary>
    /// Встроенный лист Excel: Excel запускается через COM (скрыто, одна книга), его окно вставляется в контрол.
    /// Строка 1 листа — имена колонок, ниже — строки данных. Если Excel недоступен, IsReady = false и все методы ничего не делают.
    /// </summary>
    public class OleExcelHost : UserControl
    {
        /// <summary>
        /// Raw Excel constant values passed through COM: xlNone clears an interior colour index,
        /// and xlShiftToLeft makes Range.Delete move cells left.
        /// </summary>
        private const int XlNone = -4142;
        private const int XlShiftToLeft = -4159;

        private Excel.Application _excel;
        private Excel.Workbook _workbook;
        private Excel.Worksheet _sheet;
        /// <summary>
        /// Stays zero when Excel reports no window or reading Hwnd failed; every window call below
        /// then does nothing.
        /// </summary>
        private IntPtr _excelHwnd = IntPtr.Zero;

        [DllImport("user32.dll")] private static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);
        [DllImport("user32.dll")] private static extern bool MoveWindow(IntPtr hWnd, int x, int y, int width, int height, bool repaint);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")] private static extern bool EnableWindow(IntPtr hWnd, bool enable);

        public bool IsReady => _sheet != null;

        /// <summary>A new Excel, started through COM; null when it can't be started. The embedded sheet and Save to Excel use it.</summary>
        internal static Excel.Application StartExcel()
        {
            try
            {
                // If creation throws or the ProgID is not registered, the result comes from a
                // Func<object> stored in the AppDomain data under "Excel.Application"; that gives
                // null when nothing is stored or the object is not an Excel.Application.
                Type excelType = Type.GetTypeFromProgID("Excel.Application");
                if (excelType != null)
                    return (Excel.Application)Activator.CreateInstance(excelType);
            }
            catch { }
            // Only for the in-memory Excel stand-in (stubs/ExcelStandIn) where no Excel is registered for COM.
            return (AppDomain.CurrentDomain.GetData("Excel.Application") as Func<object>)?.Invoke() as Excel.Application;
        }

        private bool EnsureExcel()
        {
            if (_excel != null) return true;
            // After a failed start _excel stays null, so the next call tries again.
            _excel = StartExcel();
            if (_excel == null) return false;
            try
            {
                // Errors in these settings still count as a successful start, but _excelHwnd then
                // stays zero and the window is never embedded.
                _excel.Visible = false;
                _excel.DisplayAlerts = false;
                _excelHwnd = new IntPtr(_excel.Hwnd);
            }
            catch { }
            return true;
        }

        private void AttachWindow()
        {
            if (_excelHwnd == IntPtr.Zero) return;
            try
            {
                // Excel is made visible only after it is a child of the control, and FitWindow
                // then sizes it to the client area.
                SetParent(_excelHwnd, Handle);
                _excel.Visible = true;
                FitWindow();
            }
            catch { }
        }

        private void FitWindow()
        {
            if (_excelHwnd == IntPtr.Zero) return;
            try { MoveWindow(_excelHwnd, 0, 0, ClientSize.Width, ClientSize.Height, true); } catch { }
        }

        /// <summary>The sheet opens with the control: an empty workbook until a table or a file is loaded.</summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // AttachWindow needs the control's Handle for SetParent, so the empty workbook is
            // created once the handle exists; a sheet that is already open is kept.
            if (!IsReady) CreateEmpty();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            FitWindow();
        }

        private void OpenWorkbook(Func<Excel.Workbooks, Excel.Workbook> open)
        {
            if (!EnsureExcel()) return;
            // CloseWorkbook clears _sheet first, so if open throws, IsReady is false afterwards.
            CloseWorkbook();
            _workbook = open(_excel.Workbooks);
            _sheet = (Excel.Worksheet)_workbook.Worksheets[1];
            AttachWindow();
        }

        public void CreateEmpty()
        {
            try { OpenWorkbook(books => books.Add()); }
            catch { _sheet = null; }
        }

        /// <summary>Opens a workbook file (.xlsx, .xls, .csv); its first sheet becomes the table.</summary>
        public void LoadFile(string path)
        {
            // Unlike CreateEmpty, errors from opening the file are not caught here and reach the
            // caller.
            OpenWorkbook(books => books.Open(path));
        }

        /// <summary>The column names of row 1 up to the first empty one, read in one call.</summary>
        private List<string> Headers()
        {
            // Max(…, 1) keeps the read at least one cell wide on an empty sheet; a one-cell read
            // gives a scalar that AsArray wraps.
            int used = Math.Max(_sheet.UsedRange.Columns.Count, 1);
            object[,] values = AsArray(_sheet.Range[_sheet.Cells[1, 1], _sheet.Cells[1, used]].Value2);
            var headers = new List<string>();
            for (int c = values.GetLowerBound(1); c <= values.GetUpperBound(1); c++)
            {
                // Reading stops at the first blank name, so names after a gap are not counted;
                // AddColumnHeaders puts a new name into that gap column.
                string name = Convert.ToString(values[values.GetLowerBound(0), c]) ?? "";
                if (name.Length == 0) break;
                headers.Add(name);
            }
            return headers;
        }

        private int RowCount()
        {
            object[,] values = UsedValues();
            // The count comes from UsedRange and includes the header row when row 1 is in use: a
            // header and three data rows give 4.
            return values == null ? 0 : values.GetLength(0);
        }

        private object[,] UsedValues() => AsArray(_sheet.UsedRange.Value2);

        // Value2 of a single cell is the value itself, of a block a 1-based array.
        private static object[,] AsArray(object v)
        {
            if (v is object[,] array) return array;
            // A 1x1 array with lower bounds 1 has the same shape as the arrays Excel returns for
            // blocks, so callers index both cases through GetLowerBound.
            var single = (object[,])Array.CreateInstance(typeof(object), new[] { 1, 1 }, new[] { 1, 1 });
            single[1, 1] = v;
            return single;
        }

        private int FindColumn(string name) => FindColumn(Headers(), name);

        private static int FindColumn(List<string> headers, string name)
        {
            int index = headers.FindIndex(h => string.Equals(h, name, StringComparison.OrdinalIgnoreCase));
            // Returns a 1-based sheet column or -1; case is ignored, so "log" finds "LOG".
            return index < 0 ? -1 : index + 1;
        }

        public void WriteDataTable(DataTable table)
        {
            if (!IsReady || table == null) return;
            try
            {
                // Old contents are cleared first, so a shorter table leaves no stale cells; with
                // zero columns the sheet is left empty.
                _sheet.UsedRange.ClearContents();
                int cols = table.Columns.Count;
                if (cols == 0) return;
                var data = new object[table.Rows.Count + 1, cols];
                for (int c = 0; c < cols; c++)
                    data[0, c] = table.Columns[c].ColumnName;
                for (int r = 0; r < table.Rows.Count; r++)
                    for (int c = 0; c < cols; c++)
                        data[r + 1, c] = Convert.ToString(table.Rows[r][c]);
                var range = _sheet.Range[_sheet.Cells[1, 1], _sheet.Cells[table.Rows.Count + 1, cols]];
                range.NumberFormat = "@";
                range.Value2 = data;
                _sheet.Range[_sheet.Cells[1, 1], _sheet.Cells[1, cols]].Font.Bold = true;
            }
            catch { }
        }

        /// <summary>The sheet read back as a table of strings (row 1 = column names); trailing empty rows left out. Null when not ready.</summary>
        public DataTable GetDataTable()
        {
            if (!IsReady) return null;
            try
            {
                object[,] values = UsedValues();
                // The used range may not start at A1, and Excel's arrays are 1-based, so every
                // index is offset from the lower bounds r0 and c0.
                int r0 = values.GetLowerBound(0), c0 = values.GetLowerBound(1);
                int rows = values.GetLength(0), cols = values.GetLength(1);
                var table = new DataTable();
                var columnIndexes = new List<int>();
                for (int c = 0; c < cols; c++)
                {
                    string name = Convert.ToString(values[r0, c0 + c])?.Trim();
                    // Blank and repeated names are skipped, and columnIndexes records the source
                    // column of each table column: names A, blank, A, B give table columns A and B
                    // from source columns 0 and 3.
                    if (string.IsNullOrEmpty(name) || table.Columns.Contains(name)) continue;
                    table.Columns.Add(name, typeof(string));
                    columnIndexes.Add(c);
                }
                // lastRow is the last row with a non-blank value in a kept column; rows after it
                // are dropped, and blank rows before it stay as empty rows. With no data lastRow
                // is 0 and the table has no rows.
                int lastRow = 0;
                for (int r = 1; r < rows; r++)
                    foreach (int c in columnIndexes)
                        if (!string.IsNullOrWhiteSpace(Convert.ToString(values[r0 + r, c0 + c]))) { lastRow = r; break; }
                for (int r = 1; r <= lastRow; r++)
                {
                    var row = table.NewRow();
                    for (int i = 0; i < columnIndexes.Count; i++)
                        row[i] = Convert.ToString(values[r0 + r, c0 + columnIndexes[i]]) ?? "";
                    table.Rows.Add(row);
                }
                return table;
            }
            catch { return null; }
        }

        public void EnsureLogColumn()
        {
            AddColumnHeaders(new[] { "LOG", "LOG_TYPE" });
        }

        public void AddColumnHeader(string name)
        {
            AddColumnHeaders(new[] { name });
        }

        public void AddColumnHeaders(IEnumerable<string> names)
        {
            if (!IsReady || names == null) return;
            try
            {
                var headers = Headers();
                foreach (string name in names)
                {
                    // Names already present in any case, or added earlier in this call, are
                    // skipped; each new name goes right after the last counted header.
                    if (string.IsNullOrEmpty(name) || FindColumn(headers, name) > 0) continue;
                    var cell = _sheet.Cells[1, headers.Count + 1];
                    cell.Value2 = name;
                    cell.Font.Bold = true;
                    headers.Add(name);
                }
            }
            catch { }
        }

        public void RemoveColumn(string name)
        {
            if (!IsReady) return;
            try
            {
                int col = FindColumn(name);
                if (col < 0) return;
                // Deletes this column from row 1 down to the last used row and shifts the cells to
                // its right one column left.
                _sheet.Range[_sheet.Cells[1, col], _sheet.Cells[Math.Max(RowCount(), 1), col]].Delete(XlShiftToLeft);
            }
            catch { }
        }

        private static object LogColor(string type)
        {
            switch ((type ?? "").Trim().ToUpperInvariant())
            {
                case "E":
                case "A":
                case "W": return ColorTranslator.ToOle(Color.FromArgb(255, 220, 180));
                case "S": return ColorTranslator.ToOle(Color.FromArgb(200, 255, 200));
                case "I": return ColorTranslator.ToOle(Color.FromArgb(200, 240, 255));
                default: return null;
            }
        }

        private void WriteLog(int logCol, int typeCol, int rowIndex, string text, string type)
        {
            // rowIndex + 2 puts data row 0 on sheet row 2, under the header; a typeCol of -1
            // leaves LOG_TYPE unwritten.
            var logCell = _sheet.Cells[rowIndex + 2, logCol];
            logCell.Value2 = text ?? "";
            if (typeCol > 0) _sheet.Cells[rowIndex + 2, typeCol].Value2 = type ?? "";
            object color = LogColor(type);
            if (color != null) logCell.Interior.Color = color;
            else logCell.Interior.ColorIndex = XlNone;
        }

        /// <summary>LOG and LOG_TYPE of one data row (0-based), LOG coloured by type.</summary>
        public void WriteLogCell(int rowIndex, string text, string type)
        {
            if (!IsReady) return;
            try
            {
                // The columns are ensured on every call and the headers are read again afterwards
                // to find where they are.
                EnsureLogColumn();
                var headers = Headers();
                WriteLog(FindColumn(headers, "LOG"), FindColumn(headers, "LOG_TYPE"), rowIndex, text, type);
            }
            catch { }
        }

        public void WriteLogResults(DataTable table)
        {
            // Table row r is written to sheet row r + 2 by position; without a LOG_TYPE column the
            // type is empty, which clears the colour.
            if (!IsReady || table == null || !table.Columns.Contains("LOG")) return;
            try
            {
                EnsureLogColumn();
                var headers = Headers();
                int logCol = FindColumn(headers, "LOG"), typeCol = FindColumn(headers, "LOG_TYPE");
                bool hasType = table.Columns.Contains("LOG_TYPE");
                for (int r = 0; r < table.Rows.Count; r++)
                    WriteLog(logCol, typeCol, r, Convert.ToString(table.Rows[r]["LOG"]), hasType ? Convert.ToString(table.Rows[r]["LOG_TYPE"]) : "");
            }
            catch { }
        }

        private void ClearLogValues(int rowCount, bool resetColors)
        {
            if (!IsReady || rowCount <= 0) return;
            try
            {
                var headers = Headers();
                foreach (int col in new[] { FindColumn(headers, "LOG"), FindColumn(headers, "LOG_TYPE") })
                {
                    if (col < 0) continue;
                    // Rows 2 to rowCount + 1 cover the first rowCount data rows; a missing log
                    // column is skipped.
                    var range = _sheet.Range[_sheet.Cells[2, col], _sheet.Cells[rowCount + 1, col]];
                    range.ClearContents();
                    if (resetColors) range.Interior.ColorIndex = XlNone;
                }
            }
            catch { }
        }

        public void ClearLogValuesAndResetColors(int rowCount) => ClearLogValues(rowCount, true);

        public void ClearLogValuesOnly(int rowCount) => ClearLogValues(rowCount, false);

        /// <summary>Empties the data rows; the column names stay.</summary>
        public void Clear()
        {
            if (!IsReady) return;
            try
            {
                int rows = RowCount();
                if (rows > 1)
                    _sheet.Range[_sheet.Cells[2, 1], _sheet.Cells[rows, Math.Max(Headers().Count, 1)]].EntireRow.Delete();
            }
            catch { }
        }

        /// <summary>Deletes the data rows of the current selection; returns their 0-based indexes, highest first.</summary>
        public List<int> DeleteSelectedRows()
        {
            var deleted = new List<int>();
            if (!IsReady) return deleted;
            try
            {
                if (!(_excel.Selection is Excel.Range selection)) return deleted;
                // Row 1 is never deleted: selecting rows 1 to 4 deletes sheet rows 2 to 4 and
                // returns 2, 1, 0. Highest first lets a caller remove list entries without
                // shifting the ones still to be removed.
                int first = Math.Max(selection.Row, 2);
                int last = selection.Row + selection.Rows.Count - 1;
                if (last < first) return deleted;
                for (int r = last; r >= first; r--) deleted.Add(r - 2);
                _sheet.Range[_sheet.Cells[first, 1], _sheet.Cells[last, 1]].EntireRow.Delete();
            }
            catch { }
            return deleted;
        }

        /// <summary>Finds a value and selects its cell; returns false when it is not there.</summary>
        public bool Search(string value)
        {
            if (!IsReady || string.IsNullOrEmpty(value)) return false;
            try
            {
                var found = _sheet.UsedRange.Find(value);
                if (found == null) return false;
                found.Select();
                return true;
            }
            catch { return false; }
        }

        public void EnableExcelWindows() => SetInteractive(true);

        public void DisableExcelWindows() => SetInteractive(false);

        private void SetInteractive(bool enabled)
        {
            if (_excel == null) return;
            try
            {
                // Interactive blocks input inside Excel, and EnableWindow also disables the
                // embedded window itself.
                _excel.Interactive = enabled;
                if (_excelHwnd != IntPtr.Zero) EnableWindow(_excelHwnd, enabled);
            }
            catch { }
        }

        public void SetOverlayVisible(bool visible)
        {
            try
            {
                // 5 and 0 are the Win32 ShowWindow codes SW_SHOW and SW_HIDE.
                if (_excelHwnd != IntPtr.Zero) ShowWindow(_excelHwnd, visible ? 5 : 0);
            }
            catch { }
        }

        private void CloseWorkbook()
        {
            if (_workbook == null) return;
            // Close(false) discards unsaved changes. Each step is guarded on its own, so one COM
            // failure does not stop the rest, and the fields are cleared in every case.
            try { _workbook.Close(false); } catch { }
            try { Marshal.ReleaseComObject(_sheet); } catch { }
            try { Marshal.ReleaseComObject(_workbook); } catch { }
            _sheet = null;
            _workbook = null;
        }

        protected override void Dispose(bool disposing)
        {
            // Only on explicit disposal is the workbook closed, Excel told to quit and its COM
            // reference released.
            if (disposing && _excel != null)
            {
                CloseWorkbook();
                try { _excel.Quit(); } catch { }
                try { Marshal.ReleaseComObject(_excel); } catch { }
                _excel = null;
            }
            base.Dispose(disposing);
        }
    }
}
