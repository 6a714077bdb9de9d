// Stand-in for Microsoft Excel, which this machine lacks: a plain in-memory spreadsheet that implements
// the Excel interop interfaces the program calls (stubs/Microsoft.Office.Interop.Excel), with real cells,
// rows and columns and no window. Register() puts its factory into the AppDomain under "Excel.Application",
// where OleExcelHost looks when Excel can't be started through COM. Opening .csv is its own code;
// .xlsx/.xls are read with the ExcelDataReader package; SaveAs writes the cell values (no formatting)
// to an .xlsx with the MiniExcel package.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ExcelDataReader;
using MiniExcelLibs;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelStandIn
{
    public static class ExcelStandIn
    {
        public static void Register()
        {
            AppDomain.CurrentDomain.SetData("Excel.Application", new Func<object>(() => new Application()));
        }
    }

    public class Application : Excel.Application, Excel.Workbooks
    {
        public bool Visible { get; set; }
        public bool DisplayAlerts { get; set; } = true;
        public bool ScreenUpdating { get; set; } = true;
        public bool Interactive { get; set; } = true;
        /// <summary>
        /// Hwnd is always 0 in this stub, unlike Excel, which returns its main window handle, so
        /// the host never embeds, moves or shows a window.
        /// </summary>
        public int Hwnd => 0; // no window
        public Excel.Workbooks Workbooks => this;
        /// <summary>
        /// Selection is null until Select is called in this stub, unlike Excel, where a sheet
        /// always has a selected cell.
        /// </summary>
        public object Selection { get; internal set; }
        /// <summary>
        /// Quit does nothing in this stub, unlike Excel, which closes the application.
        /// </summary>
        public void Quit() { }

        public Excel.Workbook Add(object Template) => new Workbook(this);

        public Excel.Workbook Open(string Filename)
        {
            var book = new Workbook(this);
            var sheet = book.First;
            int row = 1;
            foreach (var values in Path.GetExtension(Filename).Equals(".csv", StringComparison.OrdinalIgnoreCase) ? ReadCsv(Filename) : ReadWorkbook(Filename))
            {
                for (int c = 0; c < values.Count; c++)
                    if (values[c] != null && values[c].ToString().Length > 0) sheet.Set(row, c + 1, values[c]);
                row++;
            }
            return book;
        }

        private static IEnumerable<List<object>> ReadWorkbook(string path)
        {
            using (var stream = File.OpenRead(path))
            using (var reader = ExcelReaderFactory.CreateReader(stream))
            {
                while (reader.Read())
                {
                    var values = new List<object>();
                    for (int c = 0; c < reader.FieldCount; c++) values.Add(reader.GetValue(c));
                    yield return values;
                }
            }
        }

        // RFC 4180 text: comma or semicolon separated (the first line decides), quoted fields with "" escapes.
        private static IEnumerable<List<object>> ReadCsv(string path)
        {
            string text = File.ReadAllText(path, Encoding.UTF8);
            string firstLine = text.Split('\n')[0];
            char sep = firstLine.Count(ch => ch == ';') > firstLine.Count(ch => ch == ',') ? ';' : ',';
            var row = new List<object>();
            var field = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (quoted)
                {
                    if (ch == '"' && i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                    else if (ch == '"') quoted = false;
                    else field.Append(ch);
                }
                else if (ch == '"') quoted = true;
                else if (ch == sep) { row.Add(field.ToString()); field.Clear(); }
                else if (ch == '\n')
                {
                    row.Add(field.ToString().TrimEnd('\r')); field.Clear();
                    yield return row;
                    row = new List<object>();
                }
                else field.Append(ch);
            }
            if (field.Length > 0 || row.Count > 0) { row.Add(field.ToString()); yield return row; }
        }
    }

    public class Workbook : Excel.Workbook, Excel.Sheets
    {
        private readonly List<Worksheet> _sheets = new List<Worksheet>();

        internal Workbook(Application app) { _sheets.Add(new Worksheet(app)); }

        internal Worksheet First => _sheets[0];
        public Excel.Sheets Worksheets => this;
        public object this[object Index] => _sheets[Convert.ToInt32(Index) - 1];

        /// <summary>
        /// FileFormat and the other arguments are ignored in this stub, so the file is always
        /// .xlsx, unlike Excel, which writes the requested format.
        /// </summary>
        public void SaveAs(object Filename, object FileFormat, object Password, object WriteResPassword, object ReadOnlyRecommended,
            object CreateBackup, Excel.XlSaveAsAccessMode AccessMode, object ConflictResolution, object AddToMru,
            object TextCodepage, object TextVisualLayout, object Local)
        {
            int rows = First.MaxRow, cols = First.MaxCol;
            var values = Enumerable.Range(1, rows).Select(r => Enumerable.Range(1, cols).ToDictionary(c => c.ToString(), c => First.Get(r, c, false)?.Value));
            MiniExcel.SaveAs(Convert.ToString(Filename), values, printHeader: false, overwriteFile: true);
        }

        /// <summary>
        /// Close does nothing and ignores SaveChanges in this stub, unlike Excel, which closes the
        /// workbook.
        /// </summary>
        public void Close(object SaveChanges, object Filename, object RouteWorkbook) { }
    }

    internal class Cell
    {
        public object Value;
        public object Bold = false;
        public object Color;
    }

    public class Worksheet : Excel.Worksheet
    {
        internal readonly Application App;
        internal Dictionary<(int Row, int Col), Cell> Cells = new Dictionary<(int, int), Cell>();

        internal Worksheet(Application app) { App = app; }

        internal Cell Get(int row, int col, bool create)
        {
            if (!Cells.TryGetValue((row, col), out Cell cell) && create)
                Cells[(row, col)] = cell = new Cell();
            return cell;
        }

        internal void Set(int row, int col, object value) => Get(row, col, true).Value = value;

        internal int MaxRow => Cells.Where(kv => !IsEmpty(kv.Value.Value)).Select(kv => kv.Key.Row).DefaultIfEmpty(1).Max();
        internal int MaxCol => Cells.Where(kv => !IsEmpty(kv.Value.Value)).Select(kv => kv.Key.Col).DefaultIfEmpty(1).Max();

        internal static bool IsEmpty(object value) => value == null || value.ToString().Length == 0;

        private Range Whole => new Range(this, 1, 1, 1048576, 16384);
        Excel.Range Excel.Worksheet.Cells => Whole;
        public Excel.Range Columns => Whole;
        public Excel.Range Rows => Whole;
        public Excel.Range Range => Whole;
        /// <summary>
        /// UsedRange always starts at A1 in this stub and counts only cells with values, unlike
        /// Excel, whose used range starts at the first used cell and also counts formatted cells.
        /// </summary>
        public Excel.Range UsedRange => new Range(this, 1, 1, MaxRow, MaxCol);

        /// <summary>Removes the cells of rows r1..r2 in columns c1..c2 and moves what lies right of them (left) or below them (up).</summary>
        internal void DeleteCells(int r1, int c1, int r2, int c2, bool shiftLeft)
        {
            var moved = new Dictionary<(int, int), Cell>();
            foreach (var kv in Cells)
            {
                int r = kv.Key.Row, c = kv.Key.Col;
                bool inRows = r >= r1 && r <= r2, inCols = c >= c1 && c <= c2;
                if (inRows && inCols) continue;
                if (shiftLeft && inRows && c > c2) c -= c2 - c1 + 1;
                else if (!shiftLeft && inCols && r > r2) r -= r2 - r1 + 1;
                moved[(r, c)] = kv.Value;
            }
            Cells = moved;
        }
    }

    public class Range : Excel.Range, Excel.Font, Excel.Interior
    {
        private readonly Worksheet _sheet;
        private readonly int _r1, _c1, _r2, _c2;
        private readonly char _countBy;

        internal Range(Worksheet sheet, int r1, int c1, int r2, int c2, char countBy = 'c')
        {
            _sheet = sheet; _r1 = r1; _c1 = c1; _r2 = r2; _c2 = c2; _countBy = countBy;
        }

        private IEnumerable<(int Row, int Col)> Addresses()
        {
            int lastRow = Math.Min(_r2, _sheet.MaxRow), lastCol = Math.Min(_c2, _sheet.MaxCol);
            for (int r = _r1; r <= lastRow; r++)
                for (int c = _c1; c <= lastCol; c++)
                    yield return (r, c);
        }

        public Excel.Range this[object RowIndex, object ColumnIndex]
        {
            get
            {
                if (RowIndex is Range a && ColumnIndex is Range b)
                    return new Range(_sheet, Math.Min(a._r1, b._r1), Math.Min(a._c1, b._c1), Math.Max(a._r2, b._r2), Math.Max(a._c2, b._c2));
                int r = _r1 + Convert.ToInt32(RowIndex) - 1, c = _c1 + Convert.ToInt32(ColumnIndex) - 1;
                return new Range(_sheet, r, c, r, c);
            }
        }

        public object Value2
        {
            get
            {
                if (_r1 == _r2 && _c1 == _c2) return _sheet.Get(_r1, _c1, false)?.Value;
                var values = (object[,])Array.CreateInstance(typeof(object), new[] { _r2 - _r1 + 1, _c2 - _c1 + 1 }, new[] { 1, 1 });
                for (int r = _r1; r <= _r2; r++)
                    for (int c = _c1; c <= _c2; c++)
                        values[r - _r1 + 1, c - _c1 + 1] = _sheet.Get(r, c, false)?.Value;
                return values;
            }
            set
            {
                if (value is object[,] array)
                {
                    int lr = array.GetLowerBound(0), lc = array.GetLowerBound(1);
                    for (int i = 0; i < array.GetLength(0) && _r1 + i <= _r2; i++)
                        for (int j = 0; j < array.GetLength(1) && _c1 + j <= _c2; j++)
                            _sheet.Set(_r1 + i, _c1 + j, array[lr + i, lc + j]);
                }
                else
                {
                    for (int r = _r1; r <= _r2; r++)
                        for (int c = _c1; c <= _c2; c++)
                            _sheet.Set(r, c, value);
                }
            }
        }

        /// <summary>
        /// NumberFormat is only stored in this stub and does not change how values are kept, unlike
        /// Excel, where "@" keeps entries as text.
        /// </summary>
        public object NumberFormat { get; set; }
        public Excel.Font Font => this;
        public Excel.Interior Interior => this;
        public Excel.Range Columns => new Range(_sheet, _r1, _c1, _r2, _c2, 'x');
        public Excel.Range Rows => new Range(_sheet, _r1, _c1, _r2, _c2, 'y');
        public Excel.Range EntireRow => new Range(_sheet, _r1, 1, _r2, 16384, 'y');
        public int Row => _r1;
        public int Column => _c1;
        public int Count => _countBy == 'y' ? _r2 - _r1 + 1 : _countBy == 'x' ? _c2 - _c1 + 1 : (_r2 - _r1 + 1) * (_c2 - _c1 + 1);

        public object AutoFit() => true; // no window: widths are not kept

        public object Delete(object Shift)
        {
            bool entireRow = _c1 == 1 && _c2 == 16384;
            // With Shift omitted, this stub shifts cells up, unlike Excel, which picks the
            // direction from the shape of the range.
            bool shiftLeft = !entireRow && Shift != null && Shift != Type.Missing && Convert.ToInt32(Shift) == -4159;
            _sheet.DeleteCells(_r1, _c1, _r2, _c2, shiftLeft);
            return true;
        }

        public object Select()
        {
            _sheet.App.Selection = this;
            return true;
        }

        public object ClearContents()
        {
            foreach (var a in Addresses())
            {
                var cell = _sheet.Get(a.Row, a.Col, false);
                if (cell != null) cell.Value = null;
            }
            return true;
        }

        /// <summary>The first cell, row by row, whose text contains the value (case-insensitive), or null.</summary>
        public Excel.Range Find(object What)
        {
            string what = Convert.ToString(What);
            foreach (var a in Addresses())
            {
                string text = Convert.ToString(_sheet.Get(a.Row, a.Col, false)?.Value);
                if (!string.IsNullOrEmpty(text) && text.IndexOf(what, StringComparison.OrdinalIgnoreCase) >= 0)
                    return new Range(_sheet, a.Row, a.Col, a.Row, a.Col);
            }
            return null;
        }

        object Excel.Font.Bold
        {
            get => _sheet.Get(_r1, _c1, false)?.Bold ?? false;
            set { foreach (var a in Block()) _sheet.Get(a.Row, a.Col, true).Bold = value; }
        }

        object Excel.Interior.Color
        {
            get => _sheet.Get(_r1, _c1, false)?.Color;
            set { foreach (var a in Block()) _sheet.Get(a.Row, a.Col, true).Color = value; }
        }

        object Excel.Interior.ColorIndex
        {
            get => _sheet.Get(_r1, _c1, false)?.Color == null ? -4142 : 0;
            // Setting ColorIndex clears the colour whatever value is given in this stub, unlike
            // Excel, which applies that palette index.
            set { foreach (var a in Block()) _sheet.Get(a.Row, a.Col, true).Color = null; }
        }

        // Formatting applies to the cells of a block that fits the sheet in use (whole rows and columns are cut to it).
        private IEnumerable<(int Row, int Col)> Block()
        {
            int lastRow = Math.Min(_r2, Math.Max(_sheet.MaxRow, _r1)), lastCol = Math.Min(_c2, Math.Max(_sheet.MaxCol, _c1));
            for (int r = _r1; r <= lastRow; r++)
                for (int c = _c1; c <= lastCol; c++)
                    yield return (r, c);
        }
    }
}
