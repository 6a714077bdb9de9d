/*
 * A modal dialog that activates the license either from a typed key or as a trial, and lets the
 * user choose the proxy used for those requests. The constructor loads proxy settings, builds the
 * controls and can show an initial error. The Activate button, or Enter in the key box, calls
 * LicenseManager.ValidateAsync; Start Trial calls StartTrialAsync. Both calls use the shared
 * _proxySettings, which the proxy dialog and the reset paths replace and persist through
 * LicenseProxySettingsStorage. On success the dialog fills LicenseKey, sets DialogResultOK and
 * closes with DialogResult.OK; failures stay open and are shown in red in lblStatus.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Extensions.Configuration;

namespace SAPMassUploader.Licensing
{
    /// <summary>
    /// Callers read LicenseKey and DialogResultOK after the dialog closes. When the dialog is
    /// cancelled or closed without success, LicenseKey stays null and DialogResultOK stays false.
    /// </summary>
    public class LicenseForm : Form
    {
        /// <summary>
        /// Used as the fallback source of proxy settings, and handed to each new LicenseManager.
        /// </summary>
        private readonly IConfiguration _config;
        /// <summary>
        /// If this is not blank, the constructor shows it in the status label as soon as the form
        /// is built.
        /// </summary>
        private readonly string _initialError;

        private TextBox txtLicenseKey;
        private Button btnValidate;
        private Button btnStartTrial;
        private Button btnCancel;
        private Button btnProxySettings;
        private Button btnProxyReset;
        private Label lblLicenseKey;
        private Label lblStatus;
        private Label lblProxyMode;
        private ProgressBar progressBar;
        private Label lblHelpTitle;
        private Label lblHelpText;
        private LinkLabel lnkWebsite;
        private LinkLabel lnkSupportEmail;
        private Panel panelCard;
        private Label lblHeaderTitle;
        private Label lblHeaderSubtitle;
        /// <summary>
        /// May be null when neither storage nor configuration yields settings. Every reader in this
        /// form treats null as system-proxy mode, and it is passed as-is to the license calls.
        /// </summary>
        private LicenseProxySettings _proxySettings;

        /// <summary>
        /// Holds the trimmed key after a successful validation, or an empty string after a
        /// successful trial. It stays null otherwise.
        /// </summary>
        public string? LicenseKey { get; private set; }
        /// <summary>
        /// Becomes true only on the two success paths, just before DialogResult is set to OK.
        /// </summary>
        public bool DialogResultOK { get; private set; }

        public LicenseForm(IConfiguration config, string initialError = null)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _initialError = initialError;
            // Saved settings win, and the configuration is read only when storage returns null.
            _proxySettings = LicenseProxySettingsStorage.Load() ?? LicenseService.ReadProxySettings(_config);
            // Must run before RefreshProxySummary and ShowError, because both write to labels
            // created here.
            InitializeComponent();
            RefreshProxySummary();
            if (!string.IsNullOrWhiteSpace(_initialError))
            {
                ShowError(_initialError);
            }
        }

        /// <summary>
        /// Builds every control in code with fixed pixel positions: the header labels sit directly
        /// on the form and the rest inside panelCard. The background is rebuilt on each client-size
        /// change, and the old bitmap is disposed only after the new one is assigned, so the form
        /// never holds a disposed image. Activate and Start Trial use DialogResult.None, so
        /// clicking them does not close the form; their handlers decide. Cancel closes it through
        /// its DialogResult. AcceptButton and CancelButton bind Enter and Esc to these buttons.
        /// </summary>
        private void InitializeComponent()
        {
            Text = "License Activation";
            ClientSize = new Size(580, 410);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.FromArgb(8, 20, 44);
            Font = new Font("Segoe UI", 9F);
            BackgroundImage = BuildSapStyleBackground(Width, Height);
            BackgroundImageLayout = ImageLayout.Stretch;
            ClientSizeChanged += (s, e) =>
            {
                var old = BackgroundImage;
                BackgroundImage = BuildSapStyleBackground(Width, Height);
                old?.Dispose();
            };

            lblHeaderTitle = new Label
            {
                Text = "SAP Mass Uploader",
                Location = new Point(14, 12),
                Size = new Size(260, 24),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                BackColor = Color.Transparent
            };
            Controls.Add(lblHeaderTitle);

            lblHeaderSubtitle = new Label
            {
                Text = "License activation portal",
                Location = new Point(16, 38),
                Size = new Size(240, 18),
                ForeColor = Color.FromArgb(220, 236, 255),
                Font = new Font("Segoe UI", 8.5F),
                BackColor = Color.Transparent
            };
            Controls.Add(lblHeaderSubtitle);

            panelCard = new Panel
            {
                Location = new Point(12, 70),
                Size = new Size(548, 320),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.FromArgb(236, 243, 252)
            };
            Controls.Add(panelCard);

            lblLicenseKey = new Label
            {
                Text = "Enter License Key:",
                Location = new Point(14, 14),
                Size = new Size(200, 20)
            };
            panelCard.Controls.Add(lblLicenseKey);

            txtLicenseKey = new TextBox
            {
                Location = new Point(14, 38),
                Size = new Size(518, 23),
                UseSystemPasswordChar = false
            };
            txtLicenseKey.KeyDown += TxtLicenseKey_KeyDown;
            panelCard.Controls.Add(txtLicenseKey);

            btnProxySettings = new Button
            {
                Text = "Proxy Server Settings",
                Location = new Point(14, 66),
                Size = new Size(155, 24)
            };
            btnProxySettings.Click += BtnProxySettings_Click;
            panelCard.Controls.Add(btnProxySettings);

            btnProxyReset = new Button
            {
                Text = "Reset proxy",
                Location = new Point(176, 66),
                Size = new Size(86, 24)
            };
            btnProxyReset.Click += BtnProxyReset_Click;
            panelCard.Controls.Add(btnProxyReset);

            lblProxyMode = new Label
            {
                Text = "",
                Location = new Point(270, 70),
                Size = new Size(262, 18),
                ForeColor = Color.FromArgb(55, 70, 95)
            };
            panelCard.Controls.Add(lblProxyMode);

            lblStatus = new Label
            {
                Text = "",
                Location = new Point(14, 96),
                Size = new Size(518, 30),
                ForeColor = Color.Red,
                AutoSize = false
            };
            panelCard.Controls.Add(lblStatus);

            progressBar = new ProgressBar
            {
                Location = new Point(14, 126),
                Size = new Size(518, 16),
                Style = ProgressBarStyle.Marquee,
                Visible = false
            };
            panelCard.Controls.Add(progressBar);

            lblHelpTitle = new Label
            {
                Text = "Need help with activation?",
                Location = new Point(14, 154),
                Size = new Size(240, 20),
                Font = new Font("Segoe UI Semibold", 9F)
            };
            panelCard.Controls.Add(lblHelpTitle);

            lblHelpText = new Label
            {
                Text = "Contact support or open product website:",
                Location = new Point(14, 176),
                Size = new Size(320, 20),
                ForeColor = Color.FromArgb(85, 85, 85)
            };
            panelCard.Controls.Add(lblHelpText);

            lnkWebsite = new LinkLabel
            {
                Text = "product-site.example",
                Location = new Point(14, 198),
                Size = new Size(150, 20),
                LinkColor = Color.FromArgb(0, 102, 204),
                ActiveLinkColor = Color.FromArgb(0, 76, 153),
                VisitedLinkColor = Color.FromArgb(0, 102, 204)
            };
            lnkWebsite.LinkClicked += (s, e) => OpenExternal("https://product-site.example/");
            panelCard.Controls.Add(lnkWebsite);

            lnkSupportEmail = new LinkLabel
            {
                Text = "support@product-site.example",
                Location = new Point(172, 198),
                Size = new Size(190, 20),
                LinkColor = Color.FromArgb(0, 102, 204),
                ActiveLinkColor = Color.FromArgb(0, 76, 153),
                VisitedLinkColor = Color.FromArgb(0, 102, 204)
            };
            lnkSupportEmail.LinkClicked += (s, e) => OpenExternal("mailto:support@product-site.example");
            panelCard.Controls.Add(lnkSupportEmail);

            btnValidate = new Button
            {
                Text = "Activate",
                Location = new Point(292, 280),
                Size = new Size(76, 30),
                DialogResult = DialogResult.None
            };
            btnValidate.Click += BtnValidate_Click;
            panelCard.Controls.Add(btnValidate);

            btnStartTrial = new Button
            {
                Text = "Start Trial",
                Location = new Point(374, 280),
                Size = new Size(76, 30),
                DialogResult = DialogResult.None
            };
            btnStartTrial.Click += BtnStartTrial_Click;
            panelCard.Controls.Add(btnStartTrial);

            btnCancel = new Button
            {
                Text = "Cancel",
                Location = new Point(456, 280),
                Size = new Size(76, 30),
                DialogResult = DialogResult.Cancel
            };
            panelCard.Controls.Add(btnCancel);

            AcceptButton = btnValidate;
            CancelButton = btnCancel;
        }

        /// <summary>
        /// Paints the background in layers: a gradient base, then three translucent glows, then
        /// arcs and lines. Every shape is placed as a fraction of the size, so the picture scales
        /// in proportion. For example, with width 596 the first glow starts at x = (int)(596 *
        /// 0.56) = 333. The caller owns the returned bitmap and must dispose it.
        /// </summary>
        private static Bitmap BuildSapStyleBackground(int width, int height)
        {
            // Clamping to at least 1 matters because the Bitmap constructor throws for a zero or
            // negative size.
            var w = Math.Max(width, 1);
            var h = Math.Max(height, 1);
            var bmp = new Bitmap(w, h);
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;

                // The gradient runs at 28 degrees across the whole bitmap and goes from the darker
                // color to the lighter one.
                using (var baseBrush = new LinearGradientBrush(
                    new Rectangle(0, 0, w, h),
                    Color.FromArgb(5, 18, 40),
                    Color.FromArgb(8, 52, 104),
                    28f))
                {
                    g.FillRectangle(baseBrush, 0, 0, w, h);
                }

                // The first FromArgb argument is alpha, so the glows get weaker (125, 95, 70).
                // Each is painted over the previous ones.
                DrawGlow(g, new Rectangle((int)(w * 0.56), (int)(h * 0.02), (int)(w * 0.58), (int)(h * 0.7)), Color.FromArgb(125, 90, 205, 255));
                // A negative fraction starts the ellipse left of the bitmap, so only its right
                // part is drawn.
                DrawGlow(g, new Rectangle((int)(w * -0.2), (int)(h * 0.40), (int)(w * 0.78), (int)(h * 0.62)), Color.FromArgb(95, 42, 165, 250));
                DrawGlow(g, new Rectangle((int)(w * 0.18), (int)(h * 0.68), (int)(w * 0.50), (int)(h * 0.42)), Color.FromArgb(70, 28, 130, 235));

                using (var arcPen = new Pen(Color.FromArgb(110, 150, 225, 255), 2.4f))
                using (var arc2Pen = new Pen(Color.FromArgb(85, 120, 205, 255), 1.4f))
                {
                    // In GDI+ the start angle and sweep are in degrees, measured clockwise from
                    // the positive x-axis.
                    g.DrawArc(arcPen, (int)(w * 0.58), (int)(h * 0.10), (int)(w * 0.42), (int)(h * 0.60), 210, 170);
                    g.DrawArc(arc2Pen, (int)(w * 0.55), (int)(h * 0.14), (int)(w * 0.48), (int)(h * 0.56), 210, 165);
                    g.DrawLine(arc2Pen, (int)(w * 0.58), (int)(h * 0.24), (int)(w * 0.82), (int)(h * 0.24));
                    g.DrawLine(arc2Pen, (int)(w * 0.64), (int)(h * 0.31), (int)(w * 0.87), (int)(h * 0.31));
                }

                // These top arcs use thicker, more opaque pens. A negative y fraction pushes the
                // ellipse top above the bitmap.
                using (var topArcPen = new Pen(Color.FromArgb(165, 165, 235, 255), 3.2f))
                using (var topArc2Pen = new Pen(Color.FromArgb(120, 120, 210, 255), 2.0f))
                {
                    g.DrawArc(topArcPen, (int)(w * 0.72), (int)(h * -0.06), (int)(w * 0.34), (int)(h * 0.34), 185, 150);
                    g.DrawArc(topArc2Pen, (int)(w * 0.68), (int)(h * -0.02), (int)(w * 0.40), (int)(h * 0.40), 188, 146);
                    g.DrawArc(topArcPen, (int)(w * -0.22), (int)(h * 0.34), (int)(w * 0.34), (int)(h * 0.50), 280, 120);
                    g.DrawArc(topArc2Pen, (int)(w * -0.18), (int)(h * 0.30), (int)(w * 0.30), (int)(h * 0.56), 278, 126);
                }
            }

            return bmp;
        }

        /// <summary>
        /// Fills an ellipse whose center is centerColor and which fades to the same color at alpha
        /// 0 at the edge. The single surround color applies to the whole boundary.
        /// </summary>
        private static void DrawGlow(Graphics g, Rectangle rect, Color centerColor)
        {
            using (var path = new GraphicsPath())
            {
                path.AddEllipse(rect);
                using (var brush = new PathGradientBrush(path))
                {
                    brush.CenterColor = centerColor;
                    brush.SurroundColors = new[] { Color.FromArgb(0, centerColor) };
                    g.FillPath(brush, path);
                }
            }
        }

        /// <summary>
        /// UseShellExecute lets the operating system open a URL or mailto target with its default
        /// handler. Without it, .NET Core would try to run the string as an executable. Any failure
        /// is swallowed, so the dialog gives no feedback when nothing opens.
        /// </summary>
        private static void OpenExternal(string target)
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = target, UseShellExecute = true });
            }
            catch
            {
                // Ignore shell open errors.
            }
        }

        /// <summary>
        /// Enter in the key box runs the same handler as the Activate button. SuppressKeyPress
        /// keeps the key from reaching the text box.
        /// </summary>
        private void TxtLicenseKey_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                e.SuppressKeyPress = true;
                BtnValidate_Click(sender, e);
            }
        }

        /// <summary>
        /// An async void event handler, so every exception is caught here; otherwise it would
        /// surface on the UI thread unhandled. The text is trimmed, so "  ABC  " is validated and
        /// stored as "ABC".
        /// </summary>
        private async void BtnValidate_Click(object? sender, EventArgs e)
        {
            var licenseKey = txtLicenseKey.Text?.Trim();

            // Whitespace-only input is empty after Trim and is rejected here without calling
            // LicenseManager.
            if (string.IsNullOrEmpty(licenseKey))
            {
                ShowError("Please enter a license key.");
                return;
            }

            // Show progress
            progressBar.Visible = true;
            // Inputs are locked so a second click or Enter cannot start an overlapping request.
            // The Cancel button stays enabled.
            btnValidate.Enabled = false;
            btnStartTrial.Enabled = false;
            txtLicenseKey.Enabled = false;
            lblStatus.Text = "Validating license...";
            lblStatus.ForeColor = Color.Blue;

            try
            {
                // A new LicenseManager is created for each attempt, so nothing carries over
                // between attempts on this form.
                var license = new LicenseManager(_config);
                // Uses the current _proxySettings, so changes made in the proxy dialog apply to
                // the next attempt.
                var (isValid, errorMessage) = await license.ValidateAsync(licenseKey, _proxySettings);

                if (isValid)
                {
                    LicenseKey = licenseKey;
                    DialogResultOK = true;
                    lblStatus.Text = "License validated successfully!";
                    lblStatus.ForeColor = Color.Green;
                    await Task.Delay(500); // Brief pause to show success
                    DialogResult = DialogResult.OK;
                    Close();
                }
                else
                {
                    // Only a null or empty message falls back to the generic text.
                    var message = string.IsNullOrEmpty(errorMessage)
                        ? "Invalid license key or license expired."
                        : errorMessage;
                    ShowError(message);
                    // Re-enabling the inputs lets the user correct the key and try again.
                    btnValidate.Enabled = true;
                    btnStartTrial.Enabled = true;
                    txtLicenseKey.Enabled = true;
                }
            }
            catch (Exception)
            {
                // The exception details are dropped and only a generic message is shown.
                ShowError("An unexpected error occurred. Please contact support.");
                btnValidate.Enabled = true;
                btnStartTrial.Enabled = true;
                txtLicenseKey.Enabled = true;
            }
            finally
            {
                // Runs on every path, including after a successful Close.
                progressBar.Visible = false;
            }
        }

        /// <summary>
        /// Needs no key input and follows the same lock, call, unlock pattern as validation, using
        /// StartTrialAsync with the current proxy settings.
        /// </summary>
        private async void BtnStartTrial_Click(object? sender, EventArgs e)
        {
            progressBar.Visible = true;
            btnValidate.Enabled = false;
            btnStartTrial.Enabled = false;
            txtLicenseKey.Enabled = false;
            lblStatus.Text = "Starting trial...";
            lblStatus.ForeColor = Color.Blue;

            try
            {
                var license = new LicenseManager(_config);
                var (isValid, errorMessage) = await license.StartTrialAsync(_proxySettings);

                if (isValid)
                {
                    // Setting an empty string, not null, lets callers tell a trial success apart
                    // from no success.
                    LicenseKey = string.Empty; // Trial has no explicit key
                    DialogResultOK = true;
                    lblStatus.Text = "Trial activated successfully!";
                    lblStatus.ForeColor = Color.Green;
                    await Task.Delay(500);
                    DialogResult = DialogResult.OK;
                    Close();
                }
                else
                {
                    // Here a whitespace-only message also falls back to the generic text.
                    ShowError(string.IsNullOrWhiteSpace(errorMessage)
                        ? "Trial activation failed. Please contact support."
                        : errorMessage);
                    btnValidate.Enabled = true;
                    btnStartTrial.Enabled = true;
                    txtLicenseKey.Enabled = true;
                }
            }
            catch
            {
                ShowError("An unexpected error occurred. Please contact support.");
                btnValidate.Enabled = true;
                btnStartTrial.Enabled = true;
                txtLicenseKey.Enabled = true;
            }
            finally
            {
                progressBar.Visible = false;
            }
        }

        /// <summary>
        /// Builds a throwaway proxy dialog in code each time and disposes it on return. Fields are
        /// prefilled from _proxySettings; when it is null the defaults are system mode, port 8080
        /// and default credentials checked. Field edits are applied only on OK, but Reset persists
        /// immediately, even if the dialog is then cancelled.
        /// </summary>
        private void BtnProxySettings_Click(object? sender, EventArgs e)
        {
            using var proxyForm = new Form
            {
                Text = "Proxy Server Settings",
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                ClientSize = new Size(430, 320)
            };

            // A null setting counts as system mode, so exactly one radio button starts checked.
            var rbSystem = new RadioButton
            {
                Text = "Use system proxy",
                Location = new Point(16, 16),
                Size = new Size(180, 20),
                Checked = _proxySettings == null || _proxySettings.Mode == LicenseProxyMode.System
            };

            var rbCustom = new RadioButton
            {
                Text = "Custom proxy",
                Location = new Point(16, 42),
                Size = new Size(180, 20),
                Checked = _proxySettings != null && _proxySettings.Mode == LicenseProxyMode.Custom
            };

            var lblHost = new Label
            {
                Text = "Host:",
                Location = new Point(16, 74),
                Size = new Size(70, 20)
            };
            var txtHost = new TextBox
            {
                Location = new Point(90, 72),
                Size = new Size(230, 23),
                Text = _proxySettings?.Host ?? ""
            };

            var lblPort = new Label
            {
                Text = "Port:",
                Location = new Point(326, 74),
                Size = new Size(40, 20)
            };
            var txtPort = new TextBox
            {
                Location = new Point(362, 72),
                Size = new Size(52, 23),
                Text = (_proxySettings?.Port ?? 8080).ToString()
            };

            var chkAuth = new CheckBox
            {
                Text = "Authentication required",
                Location = new Point(16, 108),
                Size = new Size(180, 22),
                Checked = _proxySettings != null && _proxySettings.AuthenticationRequired
            };

            // Starts checked when no settings exist, which matches the reset defaults.
            var chkDefaultCreds = new CheckBox
            {
                Text = "Use default credentials",
                Location = new Point(32, 134),
                Size = new Size(200, 22),
                Checked = _proxySettings == null || _proxySettings.UseDefaultCredentials
            };

            var lblUser = new Label
            {
                Text = "Username:",
                Location = new Point(32, 164),
                Size = new Size(70, 20)
            };
            var txtUser = new TextBox
            {
                Location = new Point(108, 162),
                Size = new Size(210, 23),
                Text = _proxySettings?.Username ?? ""
            };

            var lblPass = new Label
            {
                Text = "Password:",
                Location = new Point(32, 192),
                Size = new Size(70, 20)
            };
            var txtPass = new TextBox
            {
                Location = new Point(108, 190),
                Size = new Size(210, 23),
                Text = _proxySettings?.Password ?? "",
                UseSystemPasswordChar = true
            };

            // DialogResult.None keeps the dialog open after Reset so the cleared fields stay
            // visible.
            var btnReset = new Button
            {
                Text = "Reset",
                Location = new Point(176, 270),
                Size = new Size(74, 30),
                DialogResult = DialogResult.None
            };
            // The button's DialogResult.OK closes the dialog and makes ShowDialog return OK.
            var btnOk = new Button
            {
                Text = "OK",
                Location = new Point(258, 270),
                Size = new Size(74, 30),
                DialogResult = DialogResult.OK
            };
            var btnCancelProxy = new Button
            {
                Text = "Cancel",
                Location = new Point(340, 270),
                Size = new Size(74, 30),
                DialogResult = DialogResult.Cancel
            };
            proxyForm.AcceptButton = btnOk;
            proxyForm.CancelButton = btnCancelProxy;

            // Enables controls along a chain: custom mode enables host, port and auth; auth
            // enables default credentials; default credentials off enables username and password.
            // For example, custom on, auth on and defaults off enables the credential boxes;
            // checking defaults disables them. Disabled boxes keep their text, and that text is
            // still saved on OK.
            Action refreshState = () =>
            {
                var customMode = rbCustom.Checked;
                var authEnabled = chkAuth.Checked;

                lblHost.Enabled = customMode;
                txtHost.Enabled = customMode;
                lblPort.Enabled = customMode;
                txtPort.Enabled = customMode;
                chkAuth.Enabled = customMode;
                chkDefaultCreds.Enabled = customMode && authEnabled;
                lblUser.Enabled = customMode && authEnabled && !chkDefaultCreds.Checked;
                txtUser.Enabled = customMode && authEnabled && !chkDefaultCreds.Checked;
                lblPass.Enabled = customMode && authEnabled && !chkDefaultCreds.Checked;
                txtPass.Enabled = customMode && authEnabled && !chkDefaultCreds.Checked;
            };

            // Switching radio buttons raises CheckedChanged on both, so the state refreshes twice;
            // the outcome is the same.
            rbSystem.CheckedChanged += (s, _) => refreshState();
            rbCustom.CheckedChanged += (s, _) => refreshState();
            chkAuth.CheckedChanged += (s, _) => refreshState();
            chkDefaultCreds.CheckedChanged += (s, _) => refreshState();
            // Sets the enabled states from the prefilled values before the dialog is shown.
            refreshState();

            // Persists system mode through ResetProxyToSystem first, then makes the fields match
            // the reset settings.
            btnReset.Click += (s, _) =>
            {
                ResetProxyToSystem();
                rbSystem.Checked = true;
                txtHost.Text = string.Empty;
                txtPort.Text = "8080";
                chkAuth.Checked = false;
                chkDefaultCreds.Checked = true;
                txtUser.Text = string.Empty;
                txtPass.Text = string.Empty;
                refreshState();
            };

            proxyForm.Controls.Add(rbSystem);
            proxyForm.Controls.Add(rbCustom);
            proxyForm.Controls.Add(lblHost);
            proxyForm.Controls.Add(txtHost);
            proxyForm.Controls.Add(lblPort);
            proxyForm.Controls.Add(txtPort);
            proxyForm.Controls.Add(chkAuth);
            proxyForm.Controls.Add(chkDefaultCreds);
            proxyForm.Controls.Add(lblUser);
            proxyForm.Controls.Add(txtUser);
            proxyForm.Controls.Add(lblPass);
            proxyForm.Controls.Add(txtPass);
            proxyForm.Controls.Add(btnReset);
            proxyForm.Controls.Add(btnOk);
            proxyForm.Controls.Add(btnCancelProxy);

            // Modal with this form as owner; Cancel or closing the dialog leaves _proxySettings
            // unchanged.
            if (proxyForm.ShowDialog(this) == DialogResult.OK)
            {
                // A non-numeric port falls back to 8080. So does a parsed value outside 1–65535:
                // "abc", "0" and "70000" all end up as 8080.
                if (!int.TryParse(txtPort.Text.Trim(), out var parsedPort))
                {
                    parsedPort = 8080;
                }
                if (parsedPort <= 0 || parsedPort > 65535)
                {
                    parsedPort = 8080;
                }

                // Host, username and password are stored even in system mode.
                // AuthenticationRequired is forced false unless custom mode is selected. The
                // password is kept untrimmed.
                _proxySettings = new LicenseProxySettings
                {
                    Mode = rbCustom.Checked ? LicenseProxyMode.Custom : LicenseProxyMode.System,
                    Host = txtHost.Text.Trim(),
                    Port = parsedPort,
                    AuthenticationRequired = chkAuth.Checked && rbCustom.Checked,
                    UseDefaultCredentials = chkDefaultCreds.Checked,
                    Username = txtUser.Text.Trim(),
                    Password = txtPass.Text
                };
                // Persisted so that a later LicenseForm picks it up through Load in the
                // constructor.
                LicenseProxySettingsStorage.Save(_proxySettings);
                RefreshProxySummary();
            }
        }

        private void BtnProxyReset_Click(object? sender, EventArgs e)
        {
            ResetProxyToSystem();
        }

        /// <summary>
        /// The in-memory settings switch to system mode whether or not the saved file was removed.
        /// When removal fails, a later form may load the old saved settings again. The bool result
        /// only chooses which status message is shown.
        /// </summary>
        private void ResetProxyToSystem()
        {
            var reset = LicenseProxySettingsStorage.ResetToSystemProxy();
            _proxySettings = new LicenseProxySettings
            {
                Mode = LicenseProxyMode.System,
                Host = string.Empty,
                Port = 8080,
                AuthenticationRequired = false,
                UseDefaultCredentials = true,
                Username = string.Empty,
                Password = string.Empty
            };
            RefreshProxySummary();
            if (reset)
            {
                // Shown in blue rather than red because the reset succeeded.
                lblStatus.Text = "Proxy settings reset to system proxy.";
                lblStatus.ForeColor = Color.FromArgb(24, 92, 173);
            }
            else
            {
                ShowError("Proxy settings reset requested, but saved file could not be removed.");
            }
        }

        /// <summary>
        /// Writes a one-line summary of _proxySettings; null or system mode shows the plain system
        /// label. For example, custom mode with Host "px", Port 3128 and auth with default
        /// credentials gives "Mode: Custom proxy (px:3128) | Auth: default credentials".
        /// </summary>
        private void RefreshProxySummary()
        {
            // Guards against a call made before InitializeComponent has created the label.
            if (lblProxyMode == null)
            {
                return;
            }

            if (_proxySettings == null || _proxySettings.Mode == LicenseProxyMode.System)
            {
                lblProxyMode.Text = "Mode: System proxy";
                return;
            }

            var auth = _proxySettings.AuthenticationRequired
                ? (_proxySettings.UseDefaultCredentials ? "Auth: default credentials" : "Auth: custom credentials")
                : "Auth: none";
            lblProxyMode.Text = $"Mode: Custom proxy ({_proxySettings.Host}:{_proxySettings.Port}) | {auth}";
        }

        /// <summary>
        /// Writes the message in red to the shared status label. The next status update from any
        /// path overwrites it.
        /// </summary>
        private void ShowError(string message)
        {
            lblStatus.Text = message;
            lblStatus.ForeColor = Color.Red;
        }
    }
}
