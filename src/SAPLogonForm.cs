/*
 * Collects the data for an SAP logon, which the caller reads from the public properties after the
 * dialog closes with OK. The constructor builds the controls. It then fills the system list from
 * the first landscape source that yields systems: the file named in the registry, then
 * SAPUILandscape.xml, then saplogon.ini. The profile list comes from SAPCredentialsManager.
 * Picking a profile copies its values into the fields. Picking a system enables the password box
 * only for a system without an SNC name. Log On checks the fields in a fixed order, optionally
 * saves a profile and closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Win32;

namespace SAPMassUploader
{
    /// <summary>
    /// Вход в SAP: система из SAP Logon (SAPUILandscape.xml / saplogon.ini), мандант, пользователь, пароль, язык,
    /// сохранённые профили SAPCredentialsManager.
    /// </summary>
    public class SAPLogonForm : Form
    {
        private ComboBox cmbProfiles;
        private Button btnDeleteProfile;
        private ComboBox cmbSystem;
        private TextBox txtClient;
        private TextBox txtUser;
        private TextBox txtPassword;
        private TextBox txtLanguage;
        private CheckBox chkSaveCredentials;
        private Button btnLogOn;
        private Button btnCancel;
        private readonly List<string> _checkedPaths = new List<string>();
        private string _registryPath;

        /// <summary>
        /// Null while the placeholder string at index 0 is selected, because the as-cast fails on
        /// it; BtnLogOn_Click reads that as no system chosen.
        /// </summary>
        public string SelectedSystem => (cmbSystem.SelectedItem as SAPSystemInfo)?.Name;
        public string Client => txtClient.Text.Trim();
        public string UserName => txtUser.Text.Trim();
        public string Password => txtPassword.Text;
        public string Language => txtLanguage.Text.Trim();
        /// <summary>
        /// Defaults to true when no system is selected, so the password box stays enabled and the
        /// password stays mandatory.
        /// </summary>
        public bool RequiresPassword => (cmbSystem.SelectedItem as SAPSystemInfo)?.RequiresPassword ?? true;

        public SAPLogonForm()
        {
            // The controls must exist before the lists are filled. Systems come before profiles,
            // so a chosen profile can find its system among the items.
            InitializeComponent();
            LoadSystems();
            LoadProfiles();
        }

        /// <summary>
        /// Rows go top-down through AddRow, which adds 34 to y after each row: profiles at 14,
        /// system 48, client 82, user 116, password 150 and language 184, which leaves the checkbox
        /// at 218. The buttons sit at a fixed 258.
        /// </summary>
        private void InitializeComponent()
        {
            Text = Localization.Get("SapLogonTitle");
            ClientSize = new Size(460, 300);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.FromArgb(236, 243, 252);
            Font = new Font("Segoe UI", 9F);

            int y = 14;
            cmbProfiles = new ComboBox { Location = new Point(150, y), Size = new Size(200, 23), DropDownStyle = ComboBoxStyle.DropDownList };
            cmbProfiles.SelectedIndexChanged += CmbProfiles_SelectedIndexChanged;
            btnDeleteProfile = new Button { Text = Localization.Get("BtnDeleteProfile"), Location = new Point(358, y - 1), Size = new Size(88, 25) };
            btnDeleteProfile.Click += BtnDeleteProfile_Click;
            AddRow("LblSavedProfiles", ref y, cmbProfiles, btnDeleteProfile);

            cmbSystem = new ComboBox { Location = new Point(150, y), Size = new Size(296, 23), DropDownStyle = ComboBoxStyle.DropDownList };
            cmbSystem.SelectedIndexChanged += (s, e) => txtPassword.Enabled = RequiresPassword;
            AddRow("LblSAPSystem", ref y, cmbSystem);
            txtClient = new TextBox { Location = new Point(150, y), Size = new Size(80, 23), MaxLength = 3 };
            AddRow("LblClient", ref y, txtClient);
            txtUser = new TextBox { Location = new Point(150, y), Size = new Size(200, 23) };
            AddRow("LblUserName", ref y, txtUser);
            txtPassword = new TextBox { Location = new Point(150, y), Size = new Size(200, 23), UseSystemPasswordChar = true };
            AddRow("LblPassword", ref y, txtPassword);
            txtLanguage = new TextBox { Location = new Point(150, y), Size = new Size(50, 23), MaxLength = 2, Text = Localization.IsRussian ? "RU" : "EN" };
            AddRow("LblLanguage", ref y, txtLanguage);

            chkSaveCredentials = new CheckBox { Text = Localization.Get("ChkSaveCredentials"), Location = new Point(150, y), Size = new Size(250, 22) };
            Controls.Add(chkSaveCredentials);

            btnLogOn = new Button { Text = Localization.Get("BtnLogOn"), Location = new Point(262, 258), Size = new Size(90, 28) };
            btnLogOn.Click += BtnLogOn_Click;
            btnCancel = new Button { Text = Localization.Get("BtnCancel"), Location = new Point(356, 258), Size = new Size(90, 28), DialogResult = DialogResult.Cancel };
            Controls.Add(btnLogOn);
            Controls.Add(btnCancel);
            AcceptButton = btnLogOn;
            CancelButton = btnCancel;
        }

        private void AddRow(string labelKey, ref int y, params Control[] controls)
        {
            // The caller must create each control at the current y before this call, since y is
            // advanced here; the label sits 3 pixels below the row's y.
            Controls.Add(new Label { Text = Localization.Get(labelKey), Location = new Point(14, y + 3), Size = new Size(132, 20) });
            Controls.AddRange(controls);
            y += 34;
        }

        #region Системы SAP Logon

        private void LoadSystems()
        {
            cmbSystem.Items.Clear();
            cmbSystem.Items.Add(Localization.Get("SapLogonSelectSystem"));
            foreach (var system in ReadLandscape())
                cmbSystem.Items.Add(system);
            cmbSystem.SelectedIndex = 0;
            // Only the placeholder is left, so no source gave a system. The diagnostic lists every
            // checked path and, when set, the raw registry path; it is shown on Shown, because the
            // constructor runs before the form is visible.
            if (cmbSystem.Items.Count == 1)
            {
                string diag = Localization.Get("SapLogonDiagNoSystems") + string.Join("\n", _checkedPaths);
                if (!string.IsNullOrEmpty(_registryPath))
                    diag += Localization.Get("SapLogonDiagRegistryPath", _registryPath);
                System.Diagnostics.Debug.WriteLine(diag);
                Shown += (s, e) => MessageBox.Show(this, diag, Localization.Get("SapLogonDiagTitle"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>Systems of the current user's SAP Logon: SAPUILandscape.xml, else saplogon.ini; the landscape path from SAP Logon's registry setting first.</summary>
        private List<SAPSystemInfo> ReadLandscape()
        {
            string common = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SAP", "Common");
            var candidates = new List<string>();
            try
            {
                // A missing key gives null through ?.; any exception while reading is swallowed
                // and also gives null, so the file candidates are still tried.
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\SAP\SAPLogon\Options"))
                    _registryPath = key?.GetValue("LandscapeFileOnServer") as string;
            }
            catch { _registryPath = null; }
            if (!string.IsNullOrEmpty(_registryPath)) candidates.Add(Environment.ExpandEnvironmentVariables(_registryPath));
            candidates.Add(Path.Combine(common, "SAPUILandscape.xml"));
            candidates.Add(Path.Combine(common, "saplogon.ini"));

            foreach (string path in candidates)
            {
                bool exists = File.Exists(path);
                _checkedPaths.Add(path + " — " + Localization.Get(exists ? "SapLogonDiagFound" : "SapLogonDiagNotFound"));
                if (!exists) continue;
                try
                {
                    // The reader is chosen by extension alone: .ini in any case goes to the INI
                    // reader, and everything else, the registry file included, goes to the XML
                    // reader.
                    var systems = path.EndsWith(".ini", StringComparison.OrdinalIgnoreCase) ? ReadSapLogonIni(path) : ReadLandscapeXml(path);
                    // An empty result, or a parse error that is only written to debug output,
                    // falls through to the next candidate. If none yields a system, the result is
                    // empty.
                    if (systems.Count > 0) return systems;
                }
                catch (Exception ex) { System.Diagnostics.Debug.WriteLine(path + ": " + ex.Message); }
            }
            return new List<SAPSystemInfo>();
        }

        private static List<SAPSystemInfo> ReadLandscapeXml(string path)
        {
            // Example: <Service type="SAPGUI" name="Production" systemid="PRD"/> gives Name PRD,
            // Description Production and RequiresPassword true. A non-empty sncname makes it
            // false, and an entry with neither systemid nor name is dropped.
            return XDocument.Load(path).Descendants("Service")
                .Where(s => string.Equals((string)s.Attribute("type"), "SAPGUI", StringComparison.OrdinalIgnoreCase))
                .Select(s => new SAPSystemInfo
                {
                    Name = (string)s.Attribute("systemid") ?? (string)s.Attribute("name"),
                    Description = (string)s.Attribute("name") ?? "",
                    RequiresPassword = string.IsNullOrEmpty((string)s.Attribute("sncname"))
                })
                .Where(s => !string.IsNullOrEmpty(s.Name))
                .ToList();
        }

        private static List<SAPSystemInfo> ReadSapLogonIni(string path)
        {
            // Section and key lookups ignore case; a repeated section header replaces the earlier
            // section, and a repeated key keeps its last value.
            var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> current = null;
            foreach (string raw in File.ReadAllLines(path, System.Text.Encoding.Default))
            {
                string line = raw.Trim();
                // Lines before the first header and lines without '=' are ignored. The split is at
                // the first '=', so "A=b=c" gives key A and value b=c.
                if (line.StartsWith("[") && line.EndsWith("]"))
                    sections[line.Substring(1, line.Length - 2)] = current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                else if (current != null && line.Contains("="))
                    current[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
            string Get(string section, string item) => sections.TryGetValue(section, out var s) && s.TryGetValue(item, out var v) ? v : "";
            var result = new List<SAPSystemInfo>();
            // [Description] drives the list: each key is looked up in [Database] for the system ID
            // and in [SncName]. Example: Item3=Test system with [Database] Item3=TST gives Name
            // TST and Description Test system. An item without a Database value is skipped.
            if (!sections.TryGetValue("Description", out var descriptions)) return result;
            foreach (var item in descriptions)
            {
                string sid = Get("Database", item.Key);
                if (string.IsNullOrEmpty(sid)) continue;
                result.Add(new SAPSystemInfo { Name = sid, Description = item.Value, RequiresPassword = string.IsNullOrEmpty(Get("SncName", item.Key)) });
            }
            return result;
        }

        #endregion

        #region Профили

        private void LoadProfiles()
        {
            cmbProfiles.Items.Clear();
            cmbProfiles.Items.Add(Localization.Get("NewProfile"));
            foreach (var profile in SAPCredentialsManager.LoadCredentials())
                cmbProfiles.Items.Add(profile);
            cmbProfiles.SelectedIndex = 0;
        }

        private void CmbProfiles_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The placeholder is a string, so selecting it, including the SelectedIndex = 0 set by
            // LoadProfiles, leaves the fields alone.
            if (!(cmbProfiles.SelectedItem is SAPCredentialProfile profile)) return;
            // The loop does not stop at a match, so the last name-equal system, ignoring case, is
            // selected. With no match the current system stays. Selecting it re-runs the
            // password-enable handler.
            foreach (var item in cmbSystem.Items)
                if (item is SAPSystemInfo system && string.Equals(system.Name, profile.System, StringComparison.OrdinalIgnoreCase))
                    cmbSystem.SelectedItem = item;
            txtClient.Text = profile.Client ?? "";
            txtUser.Text = profile.UserName ?? "";
            txtPassword.Text = profile.GetPassword() ?? "";
            if (!string.IsNullOrEmpty(profile.Language)) txtLanguage.Text = profile.Language;
            // Checked so that logging on with a loaded profile saves it again with any edited
            // values.
            chkSaveCredentials.Checked = true;
        }

        private void BtnDeleteProfile_Click(object sender, EventArgs e)
        {
            if (!(cmbProfiles.SelectedItem is SAPCredentialProfile profile)) return;
            if (MessageBox.Show(this, Localization.Get("MsgConfirmDeleteProfile", profile.ProfileName), Text,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            try
            {
                SAPCredentialsManager.DeleteProfile(profile.ProfileName);
                LoadProfiles();
                MessageBox.Show(this, Localization.Get("MsgProfileDeleted"), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, Localization.Get("MsgDeleteProfileError", ex.Message), Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        #endregion

        private void BtnLogOn_Click(object sender, EventArgs e)
        {
            // Only the first missing item is reported, in this order: system, client, user name,
            // then the password, but only when the system requires one.
            string missing = SelectedSystem == null ? "MsgSelectSAPSystem"
                : Client.Length == 0 ? "MsgEnterClient"
                : UserName.Length == 0 ? "MsgEnterUserName"
                : RequiresPassword && Password.Length == 0 ? "MsgEnterPassword"
                : null;
            if (missing != null)
            {
                MessageBox.Show(this, Localization.Get(missing), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (chkSaveCredentials.Checked)
            {
                var profile = new SAPCredentialProfile { System = SelectedSystem, Client = Client, UserName = UserName, Language = Language };
                // A system that needs no password gets an empty stored password, even if the box
                // holds text.
                profile.SetPassword(RequiresPassword ? Password : "");
                // A failed save is reported but does not stop the logon; the dialog still closes
                // with OK.
                try { SAPCredentialsManager.SaveProfile(profile); }
                catch (Exception ex) { MessageBox.Show(this, Localization.Get("MsgErrorSave", ex.Message), Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
