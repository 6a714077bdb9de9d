// Stand-in for Microsoft's Excel interop assembly (Microsoft.Office.Interop.Excel), which no package
// registry serves. It declares, as COM interfaces, only the members that SAP Mass Uploader calls
// (SaveToExcel, ComInterfaces.cs and OleExcelHost). Real Excel implements them through COM;
// stubs/ExcelStandIn implements them in memory where Excel is not installed.
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlSaveAsAccessMode
    {
        xlExclusive = 3,
        xlNoChange = 1,
        xlShared = 2
    }

    [ComImport]
    [Guid("000208D5-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Application
    {
        [DispId(558)] bool Visible { get; set; }
        [DispId(343)] bool DisplayAlerts { get; set; }
        [DispId(382)] bool ScreenUpdating { get; set; }
        [DispId(1385)] bool Interactive { get; set; }
        [DispId(1845)] int Hwnd { get; }
        [DispId(572)] Workbooks Workbooks { get; }
        [DispId(147)] object Selection { get; }
        [DispId(302)] void Quit();
    }

    [ComImport]
    [Guid("000208DB-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Workbooks
    {
        [DispId(181)] Workbook Add([Optional] object Template);
        /// <summary>
        /// Only Filename is declared; Excel's Workbooks.Open also takes optional arguments such as
        /// ReadOnly and Password, which calls through this interface cannot pass.
        /// </summary>
        [DispId(1923)] Workbook Open(string Filename);
    }

    [ComImport]
    [Guid("000208DA-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Workbook
    {
        [DispId(494)] Sheets Worksheets { get; }

        [DispId(1925)]
        void SaveAs([Optional] object Filename, [Optional] object FileFormat, [Optional] object Password, [Optional] object WriteResPassword,
            [Optional] object ReadOnlyRecommended, [Optional] object CreateBackup, [Optional] XlSaveAsAccessMode AccessMode,
            [Optional] object ConflictResolution, [Optional] object AddToMru, [Optional] object TextCodepage,
            [Optional] object TextVisualLayout, [Optional] object Local);

        [DispId(277)] void Close([Optional] object SaveChanges, [Optional] object Filename, [Optional] object RouteWorkbook);
    }

    [ComImport]
    [Guid("000208D7-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Sheets
    {
        [DispId(0)] object this[object Index] { get; }
    }

    [ComImport]
    [Guid("000208D8-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Worksheet
    {
        [DispId(238)] Range Cells { get; }
        [DispId(241)] Range Columns { get; }
        [DispId(258)] Range Rows { get; }
        /// <summary>Excel's indexed property Range[Cell1, Cell2]: the indexer of the returned Range takes the two corners.</summary>
        [DispId(197)] Range Range { get; }
        [DispId(412)] Range UsedRange { get; }
    }

    [ComImport]
    [Guid("00020846-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Range
    {
        /// <summary>The cell at [row, column] of this range, or the block between two corner ranges.</summary>
        [DispId(0)] Range this[object RowIndex, [Optional] object ColumnIndex] { get; }
        [DispId(1388)] object Value2 { get; set; }
        [DispId(193)] object NumberFormat { get; set; }
        [DispId(146)] Font Font { get; }
        [DispId(129)] Interior Interior { get; }
        [DispId(241)] Range Columns { get; }
        [DispId(258)] Range Rows { get; }
        [DispId(246)] Range EntireRow { get; }
        [DispId(257)] int Row { get; }
        [DispId(240)] int Column { get; }
        [DispId(118)] int Count { get; }
        [DispId(237)] object AutoFit();
        [DispId(117)] object Delete([Optional] object Shift);
        [DispId(235)] object Select();
        [DispId(111)] object ClearContents();
        /// <summary>
        /// Only What is declared; Excel's Range.Find also takes optional arguments such as After,
        /// LookIn, LookAt and MatchCase, which calls through this interface cannot pass.
        /// </summary>
        [DispId(398)] Range Find(object What);
    }

    [ComImport]
    [Guid("0002084D-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Font
    {
        [DispId(96)] object Bold { get; set; }
    }

    [ComImport]
    [Guid("00020870-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Interior
    {
        [DispId(99)] object Color { get; set; }
        [DispId(97)] object ColorIndex { get; set; }
    }
}
