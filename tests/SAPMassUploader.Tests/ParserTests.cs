/*
 * Tests the two script readers. VBSParser turns a recorded SAP GUI script into one action per
 * statement. BatchInputParser recognises a tab-separated batch-input export and turns each field
 * line into a field action tagged with its screen. A plain text file is reported as GUI script,
 * yields no VBS actions and makes batch parsing throw.
 */
using System.Linq;
using Xunit;

namespace SAPMassUploader.Tests
{
    public class ParserTests
    {
        /// <summary>
        /// The opening If block and the comment line yield no actions, so the twelve statements
        /// after them map one to one onto the expected types. The doubled quotes in the AUART value
        /// check that VBScript escaping is undone.
        /// </summary>
        private const string RecordedScript =
            "If Not IsObject(application) Then\r\n" +
            "   Set SapGuiAuto  = GetObject(\"SAPGUI\")\r\n" +
            "   Set application = SapGuiAuto.GetScriptingEngine\r\n" +
            "End If\r\n" +
            "' comment line\r\n" +
            "session.findById(\"wnd[0]\").maximize\r\n" +
            "session.findById(\"wnd[0]/tbar[0]/okcd\").text = \"/nva01\"\r\n" +
            "session.findById(\"wnd[0]\").sendVKey 0\r\n" +
            "session.findById(\"wnd[0]/usr/ctxtVBAK-AUART\").text = \"OR \"\"A\"\"\"\r\n" +
            "session.findById(\"wnd[0]/usr/ctxtVBAK-AUART\").caretPosition = 2\r\n" +
            "session.findById(\"wnd[0]/usr/ctxtVBAK-AUART\").setFocus\r\n" +
            "session.findById(\"wnd[0]/usr/chkFLAG\").selected = true\r\n" +
            "session.findById(\"wnd[0]/usr/tblT\").verticalScrollbar.position = 5\r\n" +
            "session.findById(\"wnd[0]/usr/cmbLANG\").key = \"EN\"\r\n" +
            "session.findById(\"wnd[0]/usr/cntlGRID/shellcont/shell\").pressToolbarContextButton \"&MB_EXPORT\"\r\n" +
            "session.findById(\"wnd[0]/usr/cntlGRID/shellcont/shell\").setCurrentCell 1,\"MATNR\"\r\n" +
            "session.findById(\"wnd[0]/tbar[0]/btn[11]\").press\r\n";

        [Fact]
        public void ParseVBS_TurnsEachStatementIntoThePlayedActionType()
        {
            using (var files = new TestFiles())
            {
                var actions = VBSParser.ParseVBS(files.Write("rec.vbs", RecordedScript));

                // In this script, text becomes set_value, caretPosition becomes set_caret and
                // setFocus becomes focus. The scrollbar position and the combo key become
                // set_property, while pressToolbarContextButton and setCurrentCell become
                // invoke_method.
                Assert.Equal(new[] { "maximize", "set_value", "send_key", "set_value", "set_caret", "focus", "set_checkbox",
                    "set_property", "set_property", "invoke_method", "invoke_method", "press_button" }, actions.Select(a => a.Type));
                Assert.All(actions, a => { Assert.True(a.Enabled); Assert.Equal("GUI", a.ScriptType); });
                Assert.Equal("/nva01", actions[1].Value);
                Assert.Equal("0", actions[2].Value);
                Assert.Equal("wnd[0]/usr/ctxtVBAK-AUART", actions[3].ElementId);
                Assert.Equal("OR \"A\"", actions[3].Value);
                Assert.Equal("2", actions[4].Value);
                // A selected = true line is stored as the checkbox value X, not as the word true.
                Assert.Equal("X", actions[6].Value);
                Assert.Equal(new[] { "verticalScrollbar.position", "5" }, new[] { actions[7].PropertyName, actions[7].Value });
                Assert.Equal(new[] { "key", "EN" }, new[] { actions[8].PropertyName, actions[8].Value });
                // Method arguments are kept as written, quotes and commas included, with the
                // method name in PropertyName.
                Assert.Equal(new[] { "pressToolbarContextButton", "\"&MB_EXPORT\"" }, new[] { actions[9].PropertyName, actions[9].Value });
                Assert.Equal(new[] { "setCurrentCell", "1,\"MATNR\"" }, new[] { actions[10].PropertyName, actions[10].Value });
                Assert.Equal("wnd[0]/tbar[0]/btn[11]", actions[11].ElementId);
            }
        }

        /// <summary>
        /// The header line names the columns and the T line carries the transaction code VA01. Each
        /// line with X under DYNBEGIN opens a screen, and the field lines below it hold a field
        /// name and its value.
        /// </summary>
        internal const string BatchRecording =
            "PROGRAM\tDYNPRO\tDYNBEGIN\tFNAM\tFVAL\r\n" +
            "\t0000\tT\tVA01\tBS AA X   F\r\n" +
            "SAPMV45A\t0101\tX\t\t\r\n" +
            "\t\t\tVBAK-AUART\tOR\r\n" +
            "\t\t\tVBAK-VKORG\t1000\r\n" +
            "SAPMV45A\t4001\tX\t\t\r\n" +
            "\t\t\tKUAGV-KUNNR\t4711\r\n";

        [Fact]
        public void BatchInput_IsDetectedAndGivesOneFieldActionPerFieldWithScreenOrder()
        {
            using (var files = new TestFiles())
            {
                string path = files.Write("va01.txt", BatchRecording);
                Assert.Equal("TRANSACTION", BatchInputParser.DetectScriptType(path));
                Assert.Equal("GUI", BatchInputParser.DetectScriptType(files.Write("rec.vbs", RecordedScript)));

                var actions = BatchInputParser.ParseBatchInput(path);

                Assert.Equal(new[] { "VBAK-AUART", "VBAK-VKORG", "KUAGV-KUNNR" }, actions.Select(a => a.FieldName));
                Assert.Equal(new[] { "OR", "1000", "4711" }, actions.Select(a => a.Value));
                // ScreenNumber counts screen-start lines from 1, so both fields under 0101 get 1
                // and the field under 4001 gets 2. Dynpro keeps the screen's own number.
                Assert.Equal(new[] { 1, 1, 2 }, actions.Select(a => a.ScreenNumber));
                Assert.Equal(new[] { "0101", "0101", "4001" }, actions.Select(a => a.Dynpro));
                // Every field action carries the transaction code from the T line as Program, not
                // the module pool SAPMV45A.
                Assert.All(actions, a => Assert.Equal(("bdc_field", "TRANSACTION", "VA01"), (a.Type, a.ScriptType, a.Program)));
            }
        }

        [Fact]
        public void BatchInput_FileThatIsNeitherRaisesTheParseMessage()
        {
            using (var files = new TestFiles())
            {
                string path = files.Write("plain.txt", "just some text\r\nnothing else\r\n");
                // Text without the batch-input header is detected as GUI, yet it has no findById
                // statements, so the VBS parser returns nothing.
                Assert.Equal("GUI", BatchInputParser.DetectScriptType(path));
                Assert.Empty(VBSParser.ParseVBS(path));
                var ex = Assert.ThrowsAny<System.Exception>(() => BatchInputParser.ParseBatchInput(path));
                // The message is built with an empty argument and trimmed, so only its leading
                // fixed text is compared with the start of the exception message.
                Assert.StartsWith(Localization.Get("ErrBatchInputParse", "").Trim(), ex.Message);
            }
        }
    }
}
