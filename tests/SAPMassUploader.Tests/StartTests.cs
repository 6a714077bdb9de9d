/*
 * Checks the start and licensing path: that Program.Main without a licence shows only the
 * activation form and that Cancel there closes it, plus the LicenseForm's empty-key message and
 * its proxy settings dialog. Each test runs inside a TestFiles folder, so any saved proxy settings
 * file lands under that folder's appdata directory. The Main test snapshots the process-wide
 * exception handlers before the call and removes only those Main added.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Extensions.Configuration;
using SAPMassUploader.Licensing;
using Xunit;

namespace SAPMassUploader.Tests
{
    public class StartTests
    {
        [Fact]
        public void Start_WithoutLicence_ShowsTheLicenceFormAndCancelEndsTheProgram()
        {
            using (new TestFiles())
            {
                // Main is static and non-public, so it is found and called through reflection.
                var main = typeof(MainForm).Assembly.GetType("SAPMassUploader.Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
                var before = Application.OpenForms.Count;
                // Snapshots taken before Main runs, so the cleanup removes only the handlers Main
                // added.
                var threadHandlers = Handlers(typeof(Application), null, "ThreadException");
                var domainHandlers = Handlers(typeof(AppDomain), AppDomain.CurrentDomain, "UnhandledException");

                List<string> shown;
                // The one dialog is answered with Cancel; Single then checks no other dialog
                // appeared.
                try { shown = Ui.Answering(() => main.Invoke(null, null), Ui.Press("Cancel")); }
                finally
                {
                    // Program.Main installs process-wide exception handlers with a message box of their own: no later test may meet them.
                    foreach (ThreadExceptionEventHandler handler in Handlers(typeof(Application), null, "ThreadException").Except(threadHandlers))
                        Application.ThreadException -= handler;
                    foreach (UnhandledExceptionEventHandler handler in Handlers(typeof(AppDomain), AppDomain.CurrentDomain, "UnhandledException").Except(domainHandlers))
                        AppDomain.CurrentDomain.UnhandledException -= handler;
                }

                Assert.Contains("License Activation", shown.Single());
                // The open-form count is back to its value before the call, and no MainForm
                // remains.
                Assert.Equal(before, Application.OpenForms.Count);
                Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f is MainForm);
            }
        }

        /// <summary>
        /// Reads an event's backing field by reflection (owner is null for the static Application
        /// event) and returns its subscribers, or an empty array when there are none.
        /// </summary>
        private static Delegate[] Handlers(Type type, object owner, string eventField) =>
            (type.GetField(eventField, BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner) as Delegate)?.GetInvocationList() ?? new Delegate[0];

        private static LicenseForm NewLicenseForm()
        {
            // Loads appsettings.json from the test output directory, as LicenseForm's constructor
            // takes a configuration.
            var config = new ConfigurationBuilder().SetBasePath(AppDomain.CurrentDomain.BaseDirectory).AddJsonFile("appsettings.json").Build();
            var form = new LicenseForm(config);
            // Shown so its controls are live when the handlers run.
            form.Show();
            return form;
        }

        [Fact]
        public void Activate_WithEmptyKey_AsksForAKey()
        {
            using (new TestFiles())
            using (var form = NewLicenseForm())
            {
                Ui.Click(form, "BtnValidate_Click");
                Assert.Equal("Please enter a license key.", Ui.Get<Label>(form, "lblStatus").Text);
            }
        }

        [Fact]
        public void ProxySettings_AreSavedShownAndReset()
        {
            using (var files = new TestFiles())
            using (var form = NewLicenseForm())
            {
                // The dialog's text boxes are used by position: host, port, user name, password.
                Ui.Answering(() => Ui.Click(form, "BtnProxySettings_Click"), dialog =>
                {
                    Ui.All<RadioButton>(dialog).First(r => r.Text == "Custom proxy").Checked = true;
                    var boxes = Ui.All<TextBox>(dialog).ToList();
                    boxes[0].Text = "proxy.local";
                    boxes[1].Text = "3128";
                    Ui.All<CheckBox>(dialog).First(c => c.Text == "Authentication required").Checked = true;
                    Ui.All<CheckBox>(dialog).First(c => c.Text == "Use default credentials").Checked = false;
                    boxes[2].Text = "proxyuser";
                    boxes[3].Text = "Secret-42";
                    Ui.Press("OK")(dialog);
                });

                var saved = LicenseProxySettingsStorage.Load();
                // Port is parsed from the text "3128" into a number.
                Assert.Equal((LicenseProxyMode.Custom, "proxy.local", 3128), (saved.Mode, saved.Host, saved.Port));
                Assert.Equal(("proxyuser", "Secret-42"), (saved.Username, saved.Password));
                string file = Path.Combine(files.Dir, "appdata", "SAPMassUploader", "proxy.settings.json");
                Assert.DoesNotContain("Secret-42", File.ReadAllText(file)); // the password is not kept readable
                // The form's label reflects the saved mode, host and port once the dialog closes.
                Assert.StartsWith("Mode: Custom proxy (proxy.local:3128)", Ui.Get<Label>(form, "lblProxyMode").Text);

                // Reset returns the label to the system proxy and removes the stored settings, so
                // Load gives null.
                Ui.Click(form, "BtnProxyReset_Click");
                Assert.Equal("Mode: System proxy", Ui.Get<Label>(form, "lblProxyMode").Text);
                Assert.Null(LicenseProxySettingsStorage.Load());
            }
        }
    }
}
