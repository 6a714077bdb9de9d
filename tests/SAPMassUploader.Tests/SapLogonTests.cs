/*
 * Tests the SAP logon dialog. It reads systems from SAPUILandscape.xml under the test's appdata
 * folder, or from saplogon.ini where that file is absent. It lists only SAPGUI services, and a
 * system with an SNC name needs no password. Log-on refuses missing fields one at a time, can save
 * a profile to a JSON file that fills the fields the next time, and leaves a credentials file it
 * cannot read unchanged.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SAPMassUploader.Tests
{
    public class SapLogonTests
    {
        /// <summary>
        /// The HTTP service is not listed. PRD's sncname makes it need no password, and DEV,
        /// without one, needs a password.
        /// </summary>
        private const string Landscape =
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Landscape><Services>" +
            "<Service type=\"SAPGUI\" uuid=\"1\" name=\"DEV - Development\" systemid=\"DEV\" server=\"dev:3200\"/>" +
            "<Service type=\"SAPGUI\" uuid=\"2\" name=\"PRD - Production\" systemid=\"PRD\" server=\"prd:3200\" sncname=\"p:CN=PRD\" sncop=\"9\"/>" +
            "<Service type=\"HTTP\" uuid=\"3\" name=\"Portal\"/>" +
            "</Services></Landscape>";

        private static SAPLogonForm Open(TestFiles files, string landscapeFile = "SAPUILandscape.xml", string content = Landscape)
        {
            files.Write("appdata/SAP/Common/" + landscapeFile, content);
            var form = new SAPLogonForm();
            // Show rather than ShowDialog keeps the test thread free to set fields and click.
            form.Show();
            return form;
        }

        private static void Fill(SAPLogonForm form, int system, string client, string user, string password)
        {
            Ui.Get<ComboBox>(form, "cmbSystem").SelectedIndex = system;
            Ui.Get<TextBox>(form, "txtClient").Text = client;
            Ui.Get<TextBox>(form, "txtUser").Text = user;
            Ui.Get<TextBox>(form, "txtPassword").Text = password;
        }

        [Fact]
        public void LogOn_ListsTheLandscapeAndRefusesEachMissingFieldInOrder()
        {
            using (var files = new TestFiles())
            using (var form = Open(files))
            {
                // The combo's first entry is not an SAPSystemInfo, so OfType leaves only DEV and
                // PRD.
                var systems = Ui.Get<ComboBox>(form, "cmbSystem").Items.OfType<SAPSystemInfo>().ToList();
                Assert.Equal(new[] { "DEV", "PRD" }, systems.Select(s => s.Name));
                Assert.Equal(new[] { true, false }, systems.Select(s => s.RequiresPassword));

                // Each case leaves one field empty in the order system, client, user, password.
                // Each shows exactly one message and the form stays open.
                foreach (var (system, client, user, message) in new[] {
                    (0, "100", "USER", "MsgSelectSAPSystem"), (1, "", "USER", "MsgEnterClient"),
                    (1, "100", "", "MsgEnterUserName"), (1, "100", "USER", "MsgEnterPassword") })
                {
                    Fill(form, system, client, user, "");
                    var shown = Ui.Answering(() => Ui.Click(form, "BtnLogOn_Click"), Ui.Press("OK"));
                    Assert.Contains(Localization.Get(message), shown.Single());
                    Assert.True(form.Visible);
                }

                // PRD needs no password, so the empty one is accepted and the dialog closes with
                // OK without any message.
                Fill(form, 2, "200", "SSOUSER", "");
                Ui.Answering(() => Ui.Click(form, "BtnLogOn_Click"));
                Assert.Equal(DialogResult.OK, form.DialogResult);
                Assert.Equal(("PRD", "200", "SSOUSER", false), (form.SelectedSystem, form.Client, form.UserName, form.RequiresPassword));
            }
        }

        [Fact]
        public void LogOn_SavesTheProfileWhichThenFillsTheFields()
        {
            using (var files = new TestFiles())
            {
                using (var form = Open(files))
                {
                    Fill(form, 1, "100", "USER", "secret");
                    Ui.Get<CheckBox>(form, "chkSaveCredentials").Checked = true;
                    Ui.Answering(() => Ui.Click(form, "BtnLogOn_Click"));
                    Assert.Equal(DialogResult.OK, form.DialogResult);
                }
                using (var form = Open(files))
                {
                    var profiles = Ui.Get<ComboBox>(form, "cmbProfiles");
                    // The saved profile is the second of two entries, so selecting index 1 fills
                    // system, client, user and password from it.
                    Assert.Equal(2, profiles.Items.Count);
                    profiles.SelectedIndex = 1;

                    Assert.Equal(("DEV", "100", "USER", "secret"), (form.SelectedSystem, form.Client, form.UserName, form.Password));
                }

                // Truncated JSON in the credentials file: saving shows MsgErrorSave, yet the
                // log-on itself still succeeds.
                const string Malformed = "[{\"ProfileName\":";
                string credentials = files.Write("localappdata/SAPMassUploader/sap_credentials.json", Malformed);
                using (var form = Open(files))
                {
                    Fill(form, 1, "100", "USER", "secret");
                    Ui.Get<CheckBox>(form, "chkSaveCredentials").Checked = true;
                    var shown = Ui.Answering(() => Ui.Click(form, "BtnLogOn_Click"), Ui.Press("OK"));
                    Assert.Contains(Localization.Get("MsgErrorSave", ""), shown.Single());
                    Assert.Equal(DialogResult.OK, form.DialogResult);
                }
                Assert.Equal(Malformed, System.IO.File.ReadAllText(credentials)); // a file that can't be read is not overwritten
            }
        }

        [Fact]
        public void SapLogonIni_IsReadWhereNoLandscapeXmlExists()
        {
            using (var files = new TestFiles())
            using (var form = Open(files, "saplogon.ini",
                "[Description]\r\nItem1=QAS - Quality\r\nItem2=SSO - Single sign-on\r\n[Database]\r\nItem1=QAS\r\nItem2=SSO\r\n[SncName]\r\nItem1=\r\nItem2=p:CN=SSO\r\n"))
            {
                var systems = Ui.Get<ComboBox>(form, "cmbSystem").Items.OfType<SAPSystemInfo>().ToList();
                Assert.Equal(new[] { ("QAS", true), ("SSO", false) }, systems.Select(s => (s.Name, s.RequiresPassword)));
            }
        }
    }
}
