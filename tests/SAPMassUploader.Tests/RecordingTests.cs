/*
 * Tests recording from the main window. The transaction code is validated first. Then the program
 * opens the transaction in the connected session, asks for the Recorder executable, runs it, and
 * loads the script it returns after the actions that open the transaction. The Recorder copied
 * here reads its own exe.config to learn which recording to hand back and how many seconds to keep
 * running, so stopping it can be tested while it is still alive.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SapGuiStandIn;
using Xunit;

namespace SAPMassUploader.Tests
{
    public class RecordingTests
    {
        /// <summary>
        /// The header block yields no actions, so only the five findById statements reach the
        /// loaded action list.
        /// </summary>
        private const string Recording =
            "If Not IsObject(application) Then\r\n   Set SapGuiAuto  = GetObject(\"SAPGUI\")\r\nEnd If\r\n" +
            "session.findById(\"wnd[0]\").maximize\r\n" +
            "session.findById(\"wnd[0]/usr/ctxtRMMG1-MATNR\").text = \"M-01\"\r\n" +
            "session.findById(\"wnd[0]/usr/txtMAKT-MAKTX\").text = \"Bolt\"\r\n" +
            "session.findById(\"wnd[0]/tbar[0]/btn[11]\").press\r\n" +
            "session.findById(\"wnd[0]/tbar[0]/btn[3]\").press\r\n";

        /// <summary>The Recorder stand-in in a folder of its own, which the program asks for when it has none.</summary>
        private static string InstallRecorder(TestFiles files, int recordForSeconds = 0)
        {
            string dir = Path.Combine(files.Dir, "ScriptingTracker");
            Directory.CreateDirectory(dir);
            // The copy overwrites any earlier one. The config gets the recording path and
            // RecordForSeconds, which is 0 for the loading test and 60 for the stop test so the
            // process is still alive when Stop is clicked.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Recorder.exe"), Path.Combine(dir, "Recorder.exe"), true);
            File.WriteAllText(Path.Combine(dir, "Recorder.exe.config"),
                "<?xml version=\"1.0\"?><configuration><appSettings>" +
                "<add key=\"Recording\" value=\"" + files.Write("recording.vbs", Recording) + "\"/>" +
                "<add key=\"RecordForSeconds\" value=\"" + recordForSeconds + "\"/></appSettings></configuration>");
            return Path.Combine(dir, "Recorder.exe");
        }

        private static void WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            // DoEvents lets the form handle the recorder's completion while the test thread waits.
            // After 20 seconds the loop gives up without failing, leaving the assertion that
            // follows to report the timeout.
            while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(20))
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
        }

        [Fact]
        public void Record_RefusesAnEmptyOrNonLatinTransactionCode()
        {
            using (new TestFiles())
            using (var form = Ui.NewMainForm())
            {
                var code = Ui.Get<TextBox>(form, "txtRecordTransaction");
                // An empty code and a code written in non-Latin letters each raise their own
                // message, and the single dialog each shows is answered with OK.
                foreach (var (text, message) in new[] { ("", "MsgTransactionRequired"), ("ММ02", "MsgTransactionEnglishOnly") })
                {
                    code.Text = text;
                    var shown = Ui.Answering(() => Ui.Click(form, "btnRecordWithTracker_Click"), Ui.Press("OK"));
                    Assert.Contains(Localization.Get(message), shown.Single());
                }
            }
        }

        [Fact]
        public void Record_OpensTheTransactionRunsTheRecorderAndLoadsItsScriptBehindTheTransactionBlock()
        {
            using (var files = new TestFiles())
            {
                // QAS is registered first, so DEV's session sits at Item(1); this shows the
                // connection is chosen by system, not by position.
                var sap = SapGui.Register(("QAS", "200", "OTHER"), ("DEV", "100", "USER"));
                string recorder = InstallRecorder(files);
                using (var form = SapJobTests.Connected(files))
                {
                    Ui.Get<TextBox>(form, "txtRecordTransaction").Text = "mm02";
                    Ui.Answering(() => Ui.Click(form, "btnRecordWithTracker_Click"), Ui.ChooseFile(recorder));
                    // The recorder runs as a separate process and its script arrives later, so the
                    // test polls until actions appear in the form.
                    WaitFor(() => ScriptAndProjectTests.Actions(form).Count > 0);
                    var actions = ScriptAndProjectTests.Actions(form);

                    var session = (GuiSession)((GuiConnection)sap.Children.Item(1)).Children.Item(0);
                    // The code was typed as mm02 and is opened as MM02.
                    Assert.Equal("MM02", session.Info.Transaction);
                    Assert.Contains(Localization.Get("LogRecorderStart", 1, 0), Ui.Get<TextBox>(form, "txtLog").Text);
                    Assert.Equal("DEV (100/USER)", Ui.Get<Label>(form, "lblSAPStatus").Text);
                    // The first three actions (maximize, MM02 in the command field okcd, Enter as
                    // key 0) are added by the program to open the transaction. The recording's
                    // five statements follow them.
                    Assert.Equal(new[] { ("maximize", "wnd[0]", ""), ("set_value", "wnd[0]/tbar[0]/okcd", "MM02"), ("send_key", "wnd[0]", "0"),
                            ("set_value", "wnd[0]/usr/ctxtRMMG1-MATNR", "M-01"), ("set_value", "wnd[0]/usr/txtMAKT-MAKTX", "Bolt"),
                            ("press_button", "wnd[0]/tbar[0]/btn[11]", ""), ("press_button", "wnd[0]/tbar[0]/btn[3]", "") },
                        actions.Select(a => (a.Type, a.ElementId, a.Value)));
                }
            }
        }

        [Fact]
        public void StopRecording_EndsTheRunningRecorderAndLogsIt()
        {
            using (var files = new TestFiles())
            {
                SapGui.Register(("DEV", "100", "USER"));
                string recorder = InstallRecorder(files, recordForSeconds: 60);
                using (var form = SapJobTests.Connected(files))
                {
                    Ui.Get<TextBox>(form, "txtRecordTransaction").Text = "MM02";
                    Ui.Answering(() => Ui.Click(form, "btnRecordWithTracker_Click"), Ui.ChooseFile(recorder));
                    // The running process is read from the form's private field so the test can
                    // check that Stop really ends it.
                    var process = Ui.Get<Process>(form, "_recorderProcess");
                    Assert.False(process.HasExited);

                    Ui.Click(form, "btnStopRecording_Click");

                    Assert.True(process.WaitForExit(10000));
                    Assert.Contains(Localization.Get("LogRecordingStoppedByUser"), Ui.Get<TextBox>(form, "txtLog").Text);
                    // A recording stopped by the user loads no actions.
                    Assert.Empty(ScriptAndProjectTests.Actions(form));
                }
            }
        }
    }
}
