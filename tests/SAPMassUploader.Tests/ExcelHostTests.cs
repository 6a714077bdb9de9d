/*
 * Checks OleExcelHost: a DataTable written to the sheet and read back, columns added and removed,
 * log cells, an .xlsx file opened, and a host without Excel doing nothing. Tables are built and
 * compared as string arrays whose first row holds the column names.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using SAPMassUploader.ExcelHost;
using Xunit;

namespace SAPMassUploader.Tests
{
    public class ExcelHostTests
    {
        private static DataTable Table(params string[][] rows)
        {
            // The first array names the columns, all typed string; each further array becomes one
            // row, in order.
            var table = new DataTable();
            foreach (string column in rows[0]) table.Columns.Add(column, typeof(string));
            foreach (var row in rows.Skip(1)) table.Rows.Add(row.Cast<object>().ToArray());
            return table;
        }

        /// <summary>
        /// The reverse of Table: the header row, then each row's values as strings, so results
        /// compare as nested arrays.
        /// </summary>
        private static string[][] Rows(DataTable t) =>
            new[] { t.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray() }
                .Concat(t.Rows.Cast<DataRow>().Select(r => r.ItemArray.Select(v => v.ToString()).ToArray())).ToArray();

        private static OleExcelHost NewHost()
        {
            // Registration comes before the host is built; each test then starts from CreateEmpty
            // and stops unless the host is ready.
            ExcelStandIn.ExcelStandIn.Register();
            var host = new OleExcelHost();
            host.CreateEmpty();
            Assert.True(host.IsReady);
            return host;
        }

        [Fact]
        public void Sheet_TableRoundTripsAndColumnsAreAddedAndRemoved()
        {
            using (var host = NewHost())
            {
                host.WriteDataTable(Table(new[] { "MATNR", "WERKS" }, new[] { "M-01", "1000" }, new[] { "M-02", "" }, new[] { "", "" }));
                // As the expected result shows, MATNR is not added twice, MEINS and LGORT go to
                // the end, and the all-empty third row is not read back.
                host.AddColumnHeaders(new[] { "MEINS", "MATNR" });
                host.AddColumnHeader("LGORT");
                host.RemoveColumn("WERKS");

                Assert.Equal(new[] { new[] { "MATNR", "MEINS", "LGORT" }, new[] { "M-01", "", "" }, new[] { "M-02", "", "" } }, Rows(host.GetDataTable()));
            }
        }

        [Fact]
        public void Sheet_LogCellsAreWrittenPerRowAndAllAtOnceThenCleared()
        {
            using (var host = NewHost())
            {
                var table = Table(new[] { "MATNR" }, new[] { "M-01" }, new[] { "M-02" }, new[] { "M-03" });
                host.WriteDataTable(table);
                host.EnsureLogColumn();
                // Row index 1 is the second data row, so only M-02 gets the text.
                host.WriteLogCell(1, "Document 4711 saved", "S");
                Assert.Equal(new[] { "", "Document 4711 saved", "" }, host.GetDataTable().Rows.Cast<DataRow>().Select(r => r["LOG"].ToString()));

                // LOG and LOG_TYPE cells left unset come back from the sheet as empty strings,
                // hence the middle "".
                table.Columns.Add("LOG"); table.Columns.Add("LOG_TYPE");
                table.Rows[0]["LOG"] = "Field missing"; table.Rows[0]["LOG_TYPE"] = "E";
                table.Rows[2]["LOG"] = "Saved"; table.Rows[2]["LOG_TYPE"] = "S";
                host.WriteLogResults(table);
                Assert.Equal(new[] { "E", "", "S" }, host.GetDataTable().Rows.Cast<DataRow>().Select(r => r["LOG_TYPE"].ToString()));

                // Clears the log columns of three rows while the MATNR values remain.
                host.ClearLogValuesAndResetColors(3);
                var cleared = host.GetDataTable();
                Assert.Equal(new[] { "M-01", "M-02", "M-03" }, cleared.Rows.Cast<DataRow>().Select(r => r["MATNR"].ToString()));
                Assert.All(cleared.Rows.Cast<DataRow>(), r => Assert.Equal("", r["LOG"].ToString() + r["LOG_TYPE"]));
            }
        }

        [Fact]
        public void Sheet_OpensAnXlsxFile()
        {
            using (var host = NewHost())
            {
                // The workbook is looked up in a data folder beside the test assembly.
                host.LoadFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "table.xlsx"));
                Assert.Equal(new[] { new[] { "MATNR", "WERKS" }, new[] { "M-01", "1000" }, new[] { "M-02", "2000" } }, Rows(host.GetDataTable()));
            }
        }

        [Fact]
        public void WithoutExcel_HostIsNotReadyAndLeavesTheTableAlone()
        {
            // A host built without calling Register and with the AppDomain entry Excel.Application
            // set to null. Every call below must leave the passed table unchanged.
            AppDomain.CurrentDomain.SetData("Excel.Application", null);
            using (var host = new OleExcelHost())
            {
                var table = Table(new[] { "MATNR" }, new[] { "M-01" });
                host.CreateEmpty();
                host.WriteDataTable(table);
                host.EnsureLogColumn();
                host.WriteLogCell(0, "x", "E");
                host.WriteLogResults(table);

                Assert.False(host.IsReady);
                Assert.Null(host.GetDataTable());
                Assert.False(host.Search("M-01"));
                Assert.Empty(host.DeleteSelectedRows());
                Assert.Equal(new[] { new[] { "MATNR" }, new[] { "M-01" } }, Rows(table));
            }
        }
    }
}
