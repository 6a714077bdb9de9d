/*
 * Drives the main form as a user would, through the Ui helpers: load a recorded VBS script, edit
 * its actions and their Excel mapping, save and reopen scripts and projects, and work on the data
 * table. Every test starts from FormWithScript or Ui.NewMainForm, then reads the form's private
 * actions, mapping and dataTable fields and the sheet held by its OleExcelHost. Ui.Answering runs
 * a click and answers each dialog it opens in turn, returning the texts shown. Each test owns a
 * TestFiles folder, so script, project and Excel files land in a fresh directory.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SAPMassUploader.ExcelHost;
using Xunit;

namespace SAPMassUploader.Tests
{
    public class ScriptAndProjectTests
    {
        /// <summary>
        /// After the If block come seven session lines. The three that set a field value are
        /// actions 3, 4 and 5 (0-based), the ones the load is expected to map to columns.
        /// </summary>
        internal const string Script =
            "If Not IsObject(application) Then\r\n" +
            "   Set SapGuiAuto  = GetObject(\"SAPGUI\")\r\n" +
            "   Set application = SapGuiAuto.GetScriptingEngine\r\n" +
            "End If\r\n" +
            "session.findById(\"wnd[0]\").maximize\r\n" +
            "session.findById(\"wnd[0]/tbar[0]/okcd\").text = \"/nmm02\"\r\n" +
            "session.findById(\"wnd[0]\").sendVKey 0\r\n" +
            "session.findById(\"wnd[0]/usr/ctxtRMMG1-MATNR\").text = \"M-01\"\r\n" +
            "session.findById(\"wnd[0]/usr/txtMAKT-MAKTX\").text = \"Bolt\"\r\n" +
            "session.findById(\"wnd[0]/usr/chkMARA-KZKFG\").selected = true\r\n" +
            "session.findById(\"wnd[0]/tbar[0]/btn[11]\").press\r\n";

        /// <summary>
        /// The three field ids of Script without their ctxt, txt and chk prefixes; the tests expect
        /// these as the mapped column names, in action order.
        /// </summary>
        internal static readonly string[] MappedColumns = { "RMMG1-MATNR", "MAKT-MAKTX", "MARA-KZKFG" };

        /// <summary>
        /// Writes the script as mm02.vbs in the test folder and loads it through the Load VBS
        /// button's file dialog. The optional script lets a test append lines to Script.
        /// </summary>
        internal static MainForm FormWithScript(TestFiles files, string script = Script)
        {
            // Registered before the form is built; the Sheet checks later read the form's
            // OleExcelHost.
            ExcelStandIn.ExcelStandIn.Register();
            var form = Ui.NewMainForm();
            Ui.Answering(() => Ui.Click(form, "btnLoadVBS_Click"), Ui.ChooseFile(files.Write("mm02.vbs", script)));
            return form;
        }

        internal static List<VBSAction> Actions(MainForm form) => Ui.Get<List<VBSAction>>(form, "actions");
        internal static Dictionary<int, string> Mapping(MainForm form) => Ui.Get<Dictionary<int, string>>(form, "mapping");
        internal static DataTable Table(MainForm form) => Ui.Get<DataTable>(form, "dataTable");
        /// <summary>
        /// Unlike Table, this reads what the Excel host holds now, so it shows whether form edits
        /// reached the sheet.
        /// </summary>
        internal static DataTable Sheet(MainForm form) => Ui.Get<OleExcelHost>(form, "oleExcelHost").GetDataTable();
        private static string[] Columns(DataTable t) => t.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray();

        [Fact]
        public void LoadVbs_FillsTheActionsAndAutoMapsDataColumnsIntoTableAndSheet()
        {
            using (var files = new TestFiles())
            using (var form = FormWithScript(files))
            {
                // The If/End If block gives no actions; each of the seven session lines gives one.
                Assert.Equal(7, Actions(form).Count);
                // Action 1 is the okcd line, whose recorded "/nmm02" is held as "mm02".
                Assert.Equal("mm02", Actions(form)[1].Value);
                // Only the three field-setting lines are mapped, keyed by action index. Maximize,
                // okcd, sendVKey and the button press get no column.
                Assert.Equal(new Dictionary<int, string> { [3] = MappedColumns[0], [4] = MappedColumns[1], [5] = MappedColumns[2] }, Mapping(form));
                // Subset: the table may hold more columns than the mapped ones.
                Assert.Subset(new HashSet<string>(Columns(Table(form))), new HashSet<string>(MappedColumns));
                // The sheet holds exactly the mapped columns plus LOG and LOG_TYPE.
                Assert.Equal(new HashSet<string>(MappedColumns.Concat(new[] { "LOG", "LOG_TYPE" })), new HashSet<string>(Columns(Sheet(form))));
            }
        }

        [Fact]
        public void SaveVbs_WritesAScriptThatLoadsBackToTheSameActions()
        {
            // The appended combo line becomes an eighth action, with the value "0010" recorded as
            // text.
            using (var files = new TestFiles())
            using (var form = FormWithScript(files, Script + "session.findById(\"wnd[0]/usr/cmbRMMG1-VKORG\").key = \"0010\"\r\n"))
            {
                string path = Path.Combine(files.Dir, "saved.vbs");
                // The dialogs come in order: the save file chooser, then a message answered with
                // OK.
                Ui.Answering(() => Ui.Click(form, "btnSaveVBS_Click"), Ui.ChooseFile(path), Ui.Press("OK"));

                // Round trip: type, element id and value of each action must match in order after
                // reparsing the saved file.
                Assert.Equal(Actions(form).Select(a => (a.Type, a.ElementId, a.Value)), VBSParser.ParseVBS(path).Select(a => (a.Type, a.ElementId, a.Value)));
                Assert.Contains(".key = \"0010\"", File.ReadAllText(path)); // a recorded key stays a string, not the number 10
            }
        }

        [Fact]
        public void ClearVbs_EmptiesActionsAndMapping()
        {
            using (var files = new TestFiles())
            using (var form = FormWithScript(files))
            {
                Ui.Click(form, "btnClearVBS_Click");
                Assert.Empty(Actions(form));
                Assert.Empty(Mapping(form));
            }
        }

        [Fact]
        public void EditActions_ExpertModeToExcelRemoveAndEnabledChangeActionsAndColumns()
        {
            using (var files = new TestFiles())
            using (var form = FormWithScript(files))
            {
                // Standard mode shows fewer rows than there are actions; expert mode shows all
                // seven.
                var grid = Ui.Get<DataGridView>(form, "dgvActions");
                int standardRows = grid.Rows.Count;
                Ui.Get<CheckBox>(form, "chkExpertMode").Checked = true;
                Assert.Equal(7, grid.Rows.Count);
                Assert.True(standardRows < 7);

                // Rows are found by their Tag, which holds the action index, not by row position.
                var row = grid.Rows.Cast<DataGridViewRow>().First(r => (int)r.Tag == 3);
                var toExcel = new DataGridViewCellEventArgs(grid.Columns["colAddToExcel"].Index, row.Index);
                // Action 3 is already mapped, so this first click on its Add to Excel cell unmaps
                // it and drops its column from both the table and the sheet.
                Ui.Call(form, "dgvActions_CellContentClick", grid, toExcel);
                Assert.False(Mapping(form).ContainsKey(3));
                Assert.DoesNotContain(MappedColumns[0], Columns(Table(form)));
                Assert.DoesNotContain(MappedColumns[0], Columns(Sheet(form)));

                // A second click maps it again. The column name is read back from the mapping
                // rather than assumed.
                Ui.Call(form, "dgvActions_CellContentClick", grid, toExcel);
                Assert.Contains(Mapping(form)[3], Columns(Table(form)));
                Assert.Contains(Mapping(form)[3], Columns(Sheet(form)));

                // Editing the first cell in the grid is enough to change the action's Enabled
                // flag.
                row.Cells[0].Value = false;
                Assert.False(Actions(form)[3].Enabled);

                // With the script's mapping gone, the sheet keeps only LOG and LOG_TYPE, in that
                // order.
                Ui.Click(form, "btnRemoveAutoMapping_Click");
                Assert.Empty(Mapping(form));
                Assert.Equal(new[] { "LOG", "LOG_TYPE" }, Columns(Sheet(form)));
            }
        }

        [Fact]
        public void Project_SavedThenOpenedFromTheLaunchPathRestoresActionsMappingAndTable()
        {
            using (var files = new TestFiles())
            {
                string path = Path.Combine(files.Dir, "mm02.sapflow");
                using (var form = FormWithScript(files))
                {
                    var table = Table(form);
                    // A data row is added before saving so the test can check the project stores
                    // table contents as well as actions and mapping.
                    var row = table.NewRow();
                    row[MappedColumns[0]] = "M-07";
                    row[MappedColumns[1]] = "Washer";
                    table.Rows.Add(row);
                    Ui.Answering(() => Ui.Click(form, "btnSaveProject_Click"), Ui.ChooseFile(path), Ui.Press("OK"));
                }

                // Passing the path opens the project as a launch argument would.
                using (var reopened = Ui.NewMainForm(path))
                {
                    Assert.Equal(7, Actions(reopened).Count);
                    Assert.Equal(MappedColumns[1], Mapping(reopened)[4]);
                    Assert.Equal("Washer", Table(reopened).Rows[0][MappedColumns[1]]);
                    // The sheet is refilled from the project's table, not just the in-memory
                    // DataTable.
                    Assert.Equal("M-07", Sheet(reopened).Rows[0][MappedColumns[0]]);

                    Ui.Click(reopened, "btnLanguage_Click"); // to Russian and back: the header keeps the project's name
                    Ui.Click(reopened, "btnLanguage_Click");
                    Assert.Contains("mm02", Ui.Get<Label>(reopened, "lblTitle").Text);

                    // Truncated JSON, so the load must fail.
                    string broken = files.Write("broken.sapflow", "{\"Actions\":[");
                    // The first prompt is answered No, then the broken file is chosen, then the
                    // error message is closed with OK.
                    var shown = Ui.Answering(() => Ui.Click(reopened, "btnLoadProject_Click"),
                        Ui.Press(Localization.Get("BtnNo")), Ui.ChooseFile(broken), Ui.Press("OK"));
                    Assert.Contains(Localization.Get("MsgLoadProjectError", ""), shown.Last());
                    Assert.EndsWith("mm02.sapflow", reopened.Text); // the failed file does not become the open project
                }
            }
        }

        [Fact]
        public void DataTable_FromTheProjectsExcelFile_SearchDeleteClearAndSave()
        {
            using (var files = new TestFiles())
            {
                // The project's ExcelPath is the bare name orders.csv, which is found in the
                // project's own folder. The mapping ties action 0 to the first CSV column.
                files.Write("orders.csv", "RMMG1-MATNR,MAKT-MAKTX\r\nM-01,Bolt\r\nM-02,Nut\r\nM-03,Washer\r\n");
                string project = files.Write("orders.sapflow", "{\"ExcelPath\":\"orders.csv\",\"ScriptType\":\"GUI\",\"Mapping\":{\"0\":\"RMMG1-MATNR\"}," +
                    "\"Actions\":[{\"Type\":\"set_value\",\"ElementId\":\"wnd[0]/usr/ctxtRMMG1-MATNR\",\"Value\":\"M-01\",\"Enabled\":true}]}");
                ExcelStandIn.ExcelStandIn.Register();
                using (var form = Ui.NewMainForm(project))
                {
                    // The rows come from the CSV in file order.
                    Assert.Equal(new[] { "M-01", "M-02", "M-03" }, Table(form).Rows.Cast<DataRow>().Select(r => r["RMMG1-MATNR"]));

                    // The search for "Nut" selects M-02, and Delete removes it from both the table
                    // and the sheet.
                    Ui.Answering(() => Ui.Click(form, "btnSearchData_Click"), Ui.Type("Nut"));
                    Ui.Click(form, "btnDeleteRows_Click");
                    Assert.Equal(new[] { "M-01", "M-03" }, Table(form).Rows.Cast<DataRow>().Select(r => r["RMMG1-MATNR"]));
                    Assert.Equal(new[] { "M-01", "M-03" }, Sheet(form).Rows.Cast<DataRow>().Select(r => r["RMMG1-MATNR"]));

                    // A term that matches no row shows the not-found message, closed with OK.
                    var notFound = Ui.Answering(() => Ui.Click(form, "btnSearchData_Click"), Ui.Type("Screw"), Ui.Press("OK"));
                    Assert.Contains(Localization.Get("MsgSearchNotFound"), notFound.Last());

                    string xlsx = Path.Combine(files.Dir, "out.xlsx");
                    var saved = Ui.Answering(() => Ui.Click(form, "btnSaveExcel_Click"), Ui.ChooseFile(xlsx), Ui.Press("OK"));
                    Assert.Contains(Localization.Get("MsgSavedFile", xlsx), saved.Last());
                    var written = new List<string>();
                    // Reads the saved workbook back, one pipe-joined line per row, header
                    // included.
                    using (var reader = ExcelDataReader.ExcelReaderFactory.CreateReader(File.OpenRead(xlsx)))
                        while (reader.Read()) written.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue)));
                    // LOG and LOG_TYPE are written as empty columns after the data.
                    Assert.Equal(new[] { "RMMG1-MATNR|MAKT-MAKTX|LOG|LOG_TYPE", "M-01|Bolt||", "M-03|Washer||" }, written);

                    Ui.Click(form, "btnRemoveAutoMapping_Click"); // the mapped column came with the file: its data stays
                    Assert.Empty(Mapping(form));
                    Assert.Equal(new[] { "M-01", "M-03" }, Sheet(form).Rows.Cast<DataRow>().Select(r => r["RMMG1-MATNR"]));

                    // Clearing asks for confirmation. It empties the rows of the table and sheet
                    // but keeps the columns.
                    Ui.Answering(() => Ui.Click(form, "btnClearTable_Click"), Ui.Press(Localization.Get("BtnYes")));
                    Assert.Empty(Table(form).Rows);
                    Assert.Contains("MAKT-MAKTX", Columns(Table(form)));
                    Assert.Empty(Sheet(form).Rows);
                }
            }
        }

        [Fact]
        public void Tabs_RunTestAndRetryAreEnabledOnlyOnTheProcessingTab()
        {
            using (new TestFiles())
            using (var form = Ui.NewMainForm())
            {
                // Run, Test and Retry follow the selected tab: off on the recording page, on for
                // processing.
                var tabs = Ui.Get<TabControl>(form, "tabControl");
                var buttons = new[] { "btnRun", "btnTest", "btnRetryErrors" }.Select(n => Ui.Get<Button>(form, n)).ToList();

                tabs.SelectedTab = Ui.Get<TabPage>(form, "tabPageRecord");
                Assert.All(buttons, b => Assert.False(b.Enabled));
                tabs.SelectedTab = Ui.Get<TabPage>(form, "tabPageProcess");
                Assert.All(buttons, b => Assert.True(b.Enabled));
            }
        }
    }
}
