/*
 * Declares local COM interfaces for Excel's workbook and worksheet objects, each with a subset of
 * their members. ComImport, Guid and TypeIdentifier let the runtime treat these interfaces as
 * equivalent to Excel's types with the same GUIDs. Each member carries its Excel dispatch ID, and
 * object arguments are marshaled as VARIANTs.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    [ComImport]
    [Guid("000208DA-0000-0000-C000-000000000046")]
    [TypeIdentifier]
    public interface _Workbook
    {
        /// <summary>
        /// LCIDConversion(3) makes the runtime pass the thread's locale ID as the fourth unmanaged
        /// argument, after the three optional VARIANTs. Omitted arguments reach Excel as missing
        /// values.
        /// </summary>
        [DispId(277)]
        [LCIDConversion(3)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void Close([In][Optional][MarshalAs(UnmanagedType.Struct)] object SaveChanges, [In][Optional][MarshalAs(UnmanagedType.Struct)] object Filename, [In][Optional][MarshalAs(UnmanagedType.Struct)] object RouteWorkbook);

        [DispId(494)]
        Sheets Worksheets
        {
            [DispId(494)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// The locale ID inserted by LCIDConversion(12) follows twelve arguments. Only AccessMode
        /// is a typed enum, and it falls back to xlNoChange when the caller leaves it out.
        /// </summary>
        [DispId(1925)]
        [LCIDConversion(12)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void SaveAs([In][Optional][MarshalAs(UnmanagedType.Struct)] object Filename, [In][Optional][MarshalAs(UnmanagedType.Struct)] object FileFormat, [In][Optional][MarshalAs(UnmanagedType.Struct)] object Password, [In][Optional][MarshalAs(UnmanagedType.Struct)] object WriteResPassword, [In][Optional][MarshalAs(UnmanagedType.Struct)] object ReadOnlyRecommended, [In][Optional][MarshalAs(UnmanagedType.Struct)] object CreateBackup, [In][Optional][DefaultParameterValue(XlSaveAsAccessMode.xlNoChange)] XlSaveAsAccessMode AccessMode, [In][Optional][MarshalAs(UnmanagedType.Struct)] object ConflictResolution, [In][Optional][MarshalAs(UnmanagedType.Struct)] object AddToMru, [Optional][In][MarshalAs(UnmanagedType.Struct)] object TextCodepage, [Optional][In][MarshalAs(UnmanagedType.Struct)] object TextVisualLayout, [In][Optional][MarshalAs(UnmanagedType.Struct)] object Local);
    }

    [ComImport]
    [Guid("000208D8-0000-0000-C000-000000000046")]
    [TypeIdentifier]
    public interface _Worksheet
    {
        [DispId(238)]
        Range Cells
        {
            [DispId(238)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        [DispId(241)]
        Range Columns
        {
            [DispId(241)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// IndexerName gives this indexer the property name Range, matching Excel's Range property.
        /// Cell2 is optional, so a single argument selects one cell or address.
        /// </summary>
        [DispId(197)]
        [IndexerName("Range")]
        Range this[[In][MarshalAs(UnmanagedType.Struct)] object Cell1, [In][Optional][MarshalAs(UnmanagedType.Struct)] object Cell2]
        {
            [DispId(197)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// With no parameters, LCIDConversion(0) puts the locale ID first in the unmanaged call.
        /// </summary>
        [DispId(412)]
        Range UsedRange
        {
            [DispId(412)]
            [LCIDConversion(0)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }
}
