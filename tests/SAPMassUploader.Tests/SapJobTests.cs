/*
 * Tests whole runs against a registered SAP GUI session and Excel host. It covers connecting
 * through the logon dialog, disconnecting, and logging on to a system that has no session. It
 * covers running a project up to its first empty row, the ten-row test run and the retry of error
 * rows, stopping between rows, running without mapping, and playing a batch-input recording over
 * two rows. Results land in the LOG and LOG_TYPE columns of the data table and the sheet. They are
 * cross-checked against the session's count of saved documents.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using SAPMassUploader.ExcelHost;
using SapGuiStandIn;
using Xunit;
using static SAPMassUploader.Tests.ScriptAndProjectTests;

namespace SAPMassUploader.Tests
{
    public class SapJobTests
    {
        /// <summary>
        /// Lists DEV only, so DEV is index 1 of the system combo; index 0 is the entry the logon
        /// form refuses as no system chosen.
        /// </summary>
        private const string Landscape =
            "<Landscape><Services><Service type=\"SAPGUI\" uuid=\"1\" name=\"DEV - Development\" systemid=\"DEV\"/></Services></Landscape>";

        /// <summary>
        /// Fills every field, password included, because DEV has no sncname and so requires one,
        /// then presses the localized log-on button.
        /// </summary>
        private static Action<Form> LogOnToDev => dialog =>
        {
            Ui.Get<ComboBox>(dialog, "cmbSystem").SelectedIndex = 1;
            Ui.Get<TextBox>(dialog, "txtClient").Text = "100";
            Ui.Get<TextBox>(dialog, "txtUser").Text = "USER";
            Ui.Get<TextBox>(dialog, "txtPassword").Text = "pw";
            Ui.Press(Localization.Get("BtnLogOn"))(dialog);
        };

        /// <summary>The main window (with a project when given), connected to the stand-in's DEV session through Connect.</summary>
        internal static MainForm Connected(TestFiles files, string project = null)
        {
            files.Write("appdata/SAP/Common/SAPUILandscape.xml", Landscape);
            ExcelStandIn.ExcelStandIn.Register();
            var form = Ui.NewMainForm(project);
            Ui.Answering(() => Ui.Click(form, "btnConnect_Click"), LogOnToDev);
            return form;
        }

        private static string Project(TestFiles files, params (string Matnr, string Maktx)[] rows)
        {
            // Each project row gets MATNR, MAKTX and empty LOG and LOG_TYPE. The mapping ties
            // action indexes 3 and 4 of the parsed Script to the MATNR and MAKTX columns.
            string table = string.Join(",", rows.Select(r => "[\"" + r.Matnr + "\",\"" + r.Maktx + "\",\"\",\"\"]"));
            string actions = string.Join(",", VBSParser.ParseVBS(files.Write("mm02.vbs", Script))
                .Select(a => "{\"Type\":\"" + a.Type + "\",\"ElementId\":\"" + a.ElementId + "\",\"Value\":\"" + a.Value.Replace("/n", "") + "\",\"Enabled\":true}"));
            return files.Write("mm02.sapflow", "{\"ScriptType\":\"GUI\",\"Mapping\":{\"3\":\"MATNR\",\"4\":\"MAKTX\"},\"Actions\":[" + actions + "]," +
                "\"DataTableColumns\":[\"MATNR\",\"MAKTX\",\"LOG\",\"LOG_TYPE\"],\"DataTableRows\":[" + table + "]}");
        }

        /// <summary>
        /// Returns one string per table row, taken from LOG_TYPE unless another column is named.
        /// </summary>
        private static string[] Logs(DataTable t, string column = "LOG_TYPE") => t.Rows.Cast<DataRow>().Select(r => r[column].ToString()).ToArray();

        [Fact]
        public void Connect_AttachesTheSessionOfTheChosenSystem_AndDisconnectDropsIt()
        {
            using (var files = new TestFiles())
            {
                SapGui.Register(("QAS", "200", "OTHER"), ("DEV", "100", "USER"));
                using (var form = Connected(files))
                {
                    // The status label shows system, then client and user in brackets, and the
                    // connect button now offers Disconnect.
                    Assert.Equal("DEV (100/USER)", Ui.Get<Label>(form, "lblSAPStatus").Text);
                    Assert.Contains(Localization.Get("BtnDisconnect"), Ui.Get<Button>(form, "btnConnect").Text);

                    // A second click on the same button disconnects and restores the Connect
                    // caption.
                    Ui.Click(form, "btnConnect_Click");
                    Assert.Equal(Localization.Get("LblSAPNotConnected"), Ui.Get<Label>(form, "lblSAPStatus").Text);
                    Assert.Contains(Localization.Get("BtnConnect"), Ui.Get<Button>(form, "btnConnect").Text);
                }
            }
        }

        [Fact]
        public void Connect_WithoutASessionOfThatSystem_GoesToSapshcutWhichIsMissing()
        {
            using (var files = new TestFiles())
            {
                files.Write("appdata/SAP/Common/SAPUILandscape.xml", Landscape);
                // Only a QAS session exists, so logging on to DEV leads to sapshcut. Its not-found
                // error is the last dialog shown, and the form stays disconnected.
                SapGui.Register(("QAS", "200", "OTHER"));
                using (var form = Ui.NewMainForm())
                {
                    var shown = Ui.Answering(() => Ui.Click(form, "btnConnect_Click"), LogOnToDev, Ui.Press("OK"));
                    Assert.Contains(Localization.Get("ErrSapShcutNotFound"), shown.Last());
                    Assert.Equal(Localization.Get("LblSAPNotConnected"), Ui.Get<Label>(form, "lblSAPStatus").Text);
                }
            }
        }

        [Fact]
        public void Run_PlaysEveryRowUpToTheFirstEmptyOneAndWritesTheStatusBarIntoTableAndSheet()
        {
            using (var files = new TestFiles())
            {
                var sap = SapGui.Register(("DEV", "100", "USER"));
                // The second row has no MAKTX and the fourth row is empty, so the run stops there
                // and the fifth row is never played although it has data.
                using (var form = Connected(files, Project(files, ("M-01", "Bolt"), ("M-02", ""), ("M-03", "Washer"), ("", ""), ("M-05", "Nut"))))
                {
                    var shown = Ui.Answering(() => Ui.Click(form, "btnRun_Click"), Ui.Press(Localization.Get("BtnYes")), Ui.Press("OK"));

                    // The row without MAKTX gets E with the required-fields text, and the rows
                    // after the stop keep an empty type.
                    Assert.Equal(new[] { "S", "E", "S", "", "" }, Logs(Table(form)));
                    Assert.StartsWith("Document ", Table(form).Rows[0]["LOG"].ToString());
                    Assert.StartsWith("Fill in all required entry fields", Table(form).Rows[1]["LOG"].ToString());
                    Assert.Equal(Logs(Table(form), "LOG"), Logs(Sheet(form), "LOG"));
                    // The final dialog has a line starting with OK, which must start with the
                    // first line of the done message built with 2 and 1.
                    Assert.StartsWith(Localization.Get("MsgDoneResult", 2, 1, "").Split('\n')[0], shown.Last().Split('\n').First(l => l.StartsWith("OK")));
                    Assert.Equal(2, ((GuiSession)((GuiConnection)sap.Children.Item(0)).Children.Item(0)).DocumentsSaved);
                }
            }
        }

        [Fact]
        public void Test_PlaysTenRows_AndRetryPlaysOnlyTheErrorRows()
        {
            using (var files = new TestFiles())
            {
                SapGui.Register(("DEV", "100", "USER"));
                // Twelve rows, of which rows 4 and 6 lack a description.
                var rows = Enumerable.Range(1, 12).Select(i => ("M-" + i, i == 4 || i == 6 ? "" : "Text " + i)).ToArray();
                using (var form = Connected(files, Project(files, rows)))
                {
                    // Test plays only the first ten rows, so rows 11 and 12 keep an empty type.
                    Ui.Answering(() => Ui.Click(form, "btnTest_Click"), Ui.Press("OK"));
                    var types = Logs(Table(form));
                    Assert.Equal(Enumerable.Range(1, 10).Select(i => i == 4 || i == 6 ? "E" : "S").Concat(new[] { "", "" }), types);

                    string betweenLog = Table(form).Rows[4]["LOG"].ToString();
                    // After rows 4 and 6 get a description, retry plays them again and turns both
                    // into S, while row 11 is still not played.
                    Table(form).Rows[3]["MAKTX"] = "Nut";
                    Table(form).Rows[5]["MAKTX"] = "Washer";
                    Ui.Answering(() => Ui.Click(form, "btnRetryErrors_Click"), Ui.Press("OK"));

                    Assert.Equal(new[] { "S", "S" }, new[] { Table(form).Rows[3]["LOG_TYPE"], Table(form).Rows[5]["LOG_TYPE"] });
                    Assert.Equal(betweenLog, Table(form).Rows[4]["LOG"]); // a row between retried rows keeps its own result
                    Assert.Equal("", Table(form).Rows[10]["LOG_TYPE"]);
                }
            }
        }

        [Fact]
        public void Stop_EndsTheRunBetweenRows()
        {
            using (var files = new TestFiles())
            {
                SapGui.Register(("DEV", "100", "USER"));
                var rows = Enumerable.Range(1, 60).Select(i => ("M-" + i, "Text " + i)).ToArray();
                using (var form = Connected(files, Project(files, rows)))
                {
                    // Stop is pressed as a user presses it, while the run lets the window work: here once the first row has its answer.
                    DataColumnChangeEventHandler stopAfterFirstRow = null;
                    // The handler removes itself so Stop is clicked only once. BeginInvoke queues
                    // the click, so it runs when the run next lets window messages through rather
                    // than inside the table event.
                    stopAfterFirstRow = (s, e) =>
                    {
                        if (e.Column.ColumnName != "LOG_TYPE" || string.IsNullOrEmpty(e.ProposedValue as string)) return;
                        ((DataTable)s).ColumnChanged -= stopAfterFirstRow;
                        form.BeginInvoke(new Action(() => Ui.Click(form, "btnStop_Click")));
                    };
                    // The handler is attached while the first confirmation is being answered, so
                    // only this run is watched; the dialogs that follow are answered Yes and OK.
                    Ui.Answering(() => Ui.Click(form, "btnRun_Click"),
                        dialog => { Table(form).ColumnChanged += stopAfterFirstRow; Ui.Press(Localization.Get("BtnYes"))(dialog); },
                        Ui.Press(Localization.Get("BtnYes")), Ui.Press("OK"));

                    int played = Logs(Table(form)).Count(t => t != "");
                    // The exact count depends on timing: at least the first row has a result and
                    // not all 60 were played.
                    Assert.InRange(played, 1, 59);
                    Assert.Contains(Localization.Get("LogProcessingCancelled"), Ui.Get<TextBox>(form, "txtLog").Text);
                }
            }
        }

        [Fact]
        public void Run_WithoutMapping_PlaysTheScriptOnceAfterItsQuestion()
        {
            using (var files = new TestFiles())
            {
                var sap = SapGui.Register(("DEV", "100", "USER"));
                using (var form = Connected(files))
                {
                    // Loading the script sets up a mapping that the next click removes. Run then
                    // asks whether to play the script once, and a single document gets saved.
                    Ui.Answering(() => Ui.Click(form, "btnLoadVBS_Click"), Ui.ChooseFile(files.Write("mm02.vbs", Script)));
                    Ui.Click(form, "btnRemoveAutoMapping_Click");

                    var shown = Ui.Answering(() => Ui.Click(form, "btnRun_Click"), Ui.Press(Localization.Get("BtnYes")), Ui.Press("OK"));

                    Assert.Contains(Localization.Get("MsgNoMappingRunDefault"), shown[0]);
                    Assert.Equal(1, ((GuiSession)((GuiConnection)sap.Children.Item(0)).Children.Item(0)).DocumentsSaved);
                }
            }
        }

        [Fact]
        public void BatchInput_LoadedFromAnShdbExport_IsPlayedOverTwoRows()
        {
            using (var files = new TestFiles())
            {
                var sap = SapGui.Register(("DEV", "100", "USER"));
                using (var form = Connected(files))
                {
                    Ui.Answering(() => Ui.Click(form, "btnLoadVBS_Click"), Ui.ChooseFile(files.Write("va01.txt", ParserTests.BatchRecording)));
                    Ui.Get<CheckBox>(form, "chkExpertMode").Checked = true; // batch-input fields are mapped by hand
                    var grid = Ui.Get<DataGridView>(form, "dgvActions");
                    // Clicking the add-to-Excel cell of action 0 maps it to a column, and the two
                    // new rows put ZOR and ZRE into that column.
                    Ui.Call(form, "dgvActions_CellContentClick", grid, new DataGridViewCellEventArgs(grid.Columns["colAddToExcel"].Index, 0));
                    foreach (string orderType in new[] { "ZOR", "ZRE" })
                    {
                        var row = Table(form).NewRow();
                        row[Mapping(form)[0]] = orderType;
                        Table(form).Rows.Add(row);
                    }
                    Ui.Get<OleExcelHost>(form, "oleExcelHost").WriteDataTable(Table(form)); // as typed into the sheet

                    Ui.Answering(() => Ui.Click(form, "btnRun_Click"), Ui.Press(Localization.Get("BtnYes")), Ui.Press("OK"));

                    var session = (GuiSession)((GuiConnection)sap.Children.Item(0)).Children.Item(0);
                    Assert.Equal("VA01", session.Info.Transaction);
                    // The field holds ZRE from the second row. KUNNR, which was not mapped, gets
                    // 4711 from the recording on every row.
                    Assert.Equal("ZRE", ((GuiField)session.FindById("wnd[0]/usr/ctxtVBAK-AUART")).Text);
                    Assert.Equal("4711", ((GuiField)session.FindById("wnd[0]/usr/ctxtKUAGV-KUNNR")).Text);
                    Assert.Equal(new[] { "S", "S" }, Logs(Table(form)));

                    var missing = Actions(form)[1]; // a field that this screen does not have, and no field name to look for
                    (missing.ElementId, missing.FieldName) = ("wnd[0]/usr/subDETAIL/ctxtVBAK-VKORG", "");
                    Ui.Answering(() => Ui.Click(form, "btnRun_Click"), Ui.Press(Localization.Get("BtnYes")), Ui.Press("OK"));
                    // With an element id that is not on the screen and no field name to search
                    // for, both rows end as errors.
                    Assert.Equal(new[] { "E", "E" }, Logs(Table(form)));
                }
            }
        }
    }
}
