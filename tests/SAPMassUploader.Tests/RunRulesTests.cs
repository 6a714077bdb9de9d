/*
 * Tests private rules of the main window through reflection. It checks which actions count as save
 * or exit and which result rows count as errors. It checks how element ids, values and method
 * arguments are prepared for COM calls. It also checks how a field that is not found under its
 * recorded id is still reached: on the other window, by its short path, or with Latin letters in
 * place of look-alike Cyrillic ones.
 */
using System.Data;
using SapGuiStandIn;
using Xunit;

namespace SAPMassUploader.Tests
{
    public class RunRulesTests
    {
        /// <summary>
        /// Builds an action that is enabled unless told otherwise; PropertyName only matters here
        /// for invoke_method, where it names the method.
        /// </summary>
        private static VBSAction A(string type, string element, string value = "", string property = null, bool enabled = true) =>
            new VBSAction { Type = type, ElementId = element, Value = value, PropertyName = property, Enabled = enabled };

        [Fact]
        public void SaveAndExitTriggers_AreRecognisedFromKeysButtonsAndCommandField()
        {
            using (var form = Ui.NewMainForm())
            {
                bool Save(VBSAction a) => (bool)Ui.Call(form, "IsSaveTriggerAction", a);
                bool Exit(VBSAction a) => (bool)Ui.Call(form, "IsExitTriggerAction", a);

                // Save is F11, given as send_key 11, as toolbar button btn[11] even behind a full
                // /app/con/ses prefix, or as a sendVKey call with argument 11. Key 0 is not a
                // save, and a disabled action never counts.
                Assert.True(Save(A("send_key", "wnd[0]", "11")));
                Assert.True(Save(A("press_button", "/app/con[0]/ses[0]/wnd[0]/tbar[0]/btn[11]")));
                Assert.True(Save(A("invoke_method", "wnd[0]", "11", "sendVKey")));
                Assert.False(Save(A("send_key", "wnd[0]", "0")));
                Assert.False(Save(A("send_key", "wnd[0]", "11", enabled: false)));

                // Exit is key 3, toolbar button btn[3], or /n typed into the command field okcd;
                // any other set_value does not count.
                Assert.True(Exit(A("send_key", "wnd[0]", "3")));
                Assert.True(Exit(A("press_button", "wnd[0]/tbar[0]/btn[3]")));
                Assert.True(Exit(A("set_value", "wnd[0]/tbar[0]/okcd", "/n")));
                Assert.False(Exit(A("set_value", "wnd[0]/usr/txtMAKT-MAKTX", "Bolt")));
            }
        }

        [Fact]
        public void ErrorRows_AreRecognisedByTypeOrErrorText()
        {
            using (var form = Ui.NewMainForm())
            {
                var table = new DataTable();
                table.Columns.Add("LOG"); table.Columns.Add("LOG_TYPE");
                // Each call adds a fresh row to the same table and passes it with true and "Error"
                // as the remaining arguments.
                bool IsError(string log, string type) => (bool)Ui.Call(form, "IsRowErrorResult", table.Rows.Add(log, type), true, "Error");

                // Types E, A and W count as errors. With no type, the text decides: the locked
                // message and the Russian error text count as errors. A saved-document row of type
                // S does not count, and neither does an empty row.
                Assert.True(IsError("Field is required", "E"));
                Assert.True(IsError("Cancelled", "A"));
                Assert.True(IsError("Check your entry", "W"));
                Assert.True(IsError("Material M-01 is locked by user SMITH", ""));
                Assert.True(IsError("Ошибка: поле", ""));
                Assert.False(IsError("Document 4500000001 has been saved", "S"));
                Assert.False(IsError("", ""));
            }
        }

        [Fact]
        public void ElementIdsAndScriptValues_AreNormalisedForCom()
        {
            using (var form = Ui.NewMainForm())
            {
                // The /app/con[n]/ses[n]/ prefix and surrounding spaces are stripped, so ids
                // recorded either way resolve from the session.
                Assert.Equal("wnd[0]/usr/txtX", Ui.Call(form, "NormalizeElementId", "/app/con[0]/ses[1]/wnd[0]/usr/txtX"));
                Assert.Equal("wnd[0]/usr/txtX", Ui.Call(form, "NormalizeElementId", " wnd[0]/usr/txtX "));

                // True becomes a bool and 42 an int. 9999999999 exceeds int and becomes a long,
                // while 000123 stays a string so its leading zeros survive.
                Assert.Equal(true, Ui.Call(form, "ConvertValueForCom", "True"));
                Assert.Equal(42, Ui.Call(form, "ConvertValueForCom", "42"));
                Assert.Equal(9999999999L, Ui.Call(form, "ConvertValueForCom", "9999999999"));
                Assert.Equal("000123", Ui.Call(form, "ConvertValueForCom", "000123"));

                // Arguments split at commas outside quotes, numbers become int and doubled quotes
                // are undone; blank text gives null, not an empty array.
                Assert.Equal(new object[] { 5 }, (object[])Ui.Call(form, "ParseVbsMethodArgs", "5"));
                Assert.Equal(new object[] { "a \"b\"" }, (object[])Ui.Call(form, "ParseVbsMethodArgs", "\"a \"\"b\"\"\""));
                Assert.Equal(new object[] { 1, "MATNR" }, (object[])Ui.Call(form, "ParseVbsMethodArgs", "1, \"MATNR\""));
                Assert.Equal(new object[] { "a \"b\"", 1 }, (object[])Ui.Call(form, "ParseVbsMethodArgs", "\"a \"\"b\"\"\", 1"));
                Assert.Null(Ui.Call(form, "ParseVbsMethodArgs", " "));
            }
        }

        [Fact]
        public void ElementLookup_FallsBackToShortPathLatinLettersAndTheOtherWindow()
        {
            using (var files = new TestFiles())
            {
                var sap = SapGui.Register(("DEV", "100", "USER"));
                var session = (GuiSession)((GuiConnection)sap.Children.Item(0)).Children.Item(0);
                using (var form = Ui.NewMainForm())
                {
                    // Each action needs a different way to reach its field. The wnd[1] command
                    // field is only found on wnd[0], and the MAKTX path through the subscreen is
                    // not the field's own path. The remaining ids contain Cyrillic letters where
                    // the session's field ids have Latin ones.
                    Ui.Get<System.Collections.Generic.List<VBSAction>>(form, "actions").AddRange(new[]
                    {
                        A("set_value", "wnd[1]/tbar[0]/okcd", "mm02"),
                        A("send_key", "wnd[0]", "0"),
                        A("set_value", "wnd[0]/usr/ctxtRMMG1-MАТNR", "M-01"),          // Cyrillic А and Т
                        A("set_value", "wnd[0]/usr/subSUB:SAPLMGMM:2000/usr/txtMAKT-MAKTX", "Bolt"),
                        A("set_value", "wnd[0]/usr/ctxtMARC-РRCTR", "P-01"),                // Cyrillic Р alone
                        A("set_value", "wnd[0]/usr/txtMARA-ТУP", "T1"),                       // Cyrillic Т and У
                    });
                    // Creates the single data row that a run without mapping plays. The session is
                    // then written straight into the private field, which skips the logon dialog.
                    Ui.Call(form, "EnsureSingleRowForDefaultRun");
                    form.GetType().GetField("sapSession", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(form, session);

                    // ProcessRows is called with 0 and 0, and the dialog it shows is answered with
                    // OK.
                    Ui.Answering(() => Ui.Call(form, "ProcessRows", 0, 0), Ui.Press("OK"));

                    Assert.Equal("MM02", session.Info.Transaction);
                    Assert.Equal("M-01", ((GuiField)session.FindById("wnd[0]/usr/ctxtRMMG1-MATNR")).Text);
                    Assert.Equal("Bolt", ((GuiField)session.FindById("wnd[0]/usr/txtMAKT-MAKTX")).Text);
                    Assert.Equal("P-01", ((GuiField)session.FindById("wnd[0]/usr/ctxtMARC-PRCTR")).Text);
                    // For MARA-TYP only the log line naming the Latin path txtMARA-TYP is checked,
                    // not a field value.
                    Assert.Contains(Localization.Get("LogFoundByLatinPath", "txtMARA-TYP"), Ui.Get<System.Windows.Forms.TextBox>(form, "txtLog").Text);
                }
            }
        }
    }
}
