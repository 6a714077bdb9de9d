/*
 * Keeps the main window's license status current and sets up its background, buttons and data
 * grids. A timer tick reloads the stored license file and validates it online. A failed result is
 * turned into a readable message and shown in a modal license dialog, which either reactivates the
 * license or exits the application. UpdateLicenseStatus reads the key and expiry from the token
 * payload to text and color the status label. The rest builds a cached background bitmap that
 * resizing resets, styles buttons, and wires the grids for log coloring, paste, clear, delete and
 * column selection, all working on the shared dataTable.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Linq;
using System.Data;
using DataTable = System.Data.DataTable;
using DataColumn = System.Data.DataColumn;
using System.Threading.Tasks;

using System.Text.Json.Nodes;
using System.Collections.Generic;
using System.Text.Json;
using System.Net.Http;
using SAPMassUploader.Licensing;

namespace SAPMassUploader
{
public partial class MainForm : Form
{
    /// <summary>
    /// Runs on the UI thread, and the timer stays stopped for the whole check so a slow online
    /// validation cannot overlap the next tick. A missing file or a failed validation goes to the
    /// license dialog; success only refreshes the label.
    /// </summary>
    private async void LicenseRevalidationTimer_Tick(object sender, EventArgs e)
    {
        _licenseRevalidationTimer.Stop();
        try
        {
            if (!LicenseFileStorage.TryLoad(out var file))
            {
                ShowLicenseExpiredAndClose("License file not found. Please enter a valid license key.");
                return;
            }
            var policy = new LicensePolicy(Program.Configuration);
            // ConfigureAwait(true) resumes on the UI thread, which the label update and the modal
            // dialog after the await both need.
            var onlineResult = await policy.ValidateOnlineAsync(file).ConfigureAwait(true);
            if (!onlineResult.Success)
            {
                string friendlyMessage = GetFriendlyLicenseError(onlineResult.Message);
                ShowLicenseExpiredAndClose(friendlyMessage);
                return;
            }
            UpdateLicenseStatus(); // refresh status bar quietly
        }
        catch { }
        finally
        {
            // The timer restarts after every outcome, including an exception, but only while the
            // form still exists and is shown.
            if (!IsDisposed && Visible)
                _licenseRevalidationTimer.Start();
        }
    }

    /// <summary>
    /// The timer is stopped again here because this is also reachable outside the tick. Activation
    /// counts only when the dialog returns OK and the form also reports DialogResultOK. An
    /// exception while showing it is treated as not activated, so the application exits.
    /// </summary>
    private void ShowLicenseExpiredAndClose(string message)
    {
        _licenseRevalidationTimer?.Stop();
        bool activated = false;
        try
        {
            using (var form = new LicenseForm(Program.Configuration, message))
            {
                // The using block disposes the dialog before the result is acted on, so only the
                // captured flag is used afterwards.
                activated = (ShowModalInLeftPanel(form) == DialogResult.OK) && form.DialogResultOK;
            }
        }
        catch { activated = false; }

        if (activated)
        {
            UpdateLicenseStatus();
            return; // back in business
        }
        Application.Exit(); // no key entered — shutdown
    }

    /// <summary>
    /// Matching is case-insensitive and the first rule that matches wins. For example "Device
    /// license EXPIRED" lowers to text containing both "expired" and "device", and returns the
    /// expiry message because that check comes first. Null, empty or unmatched text gets the
    /// generic message.
    /// </summary>
    private static string GetFriendlyLicenseError(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return "License validation failed. Please enter a valid license key.";
        var lower = raw.ToLowerInvariant();
        if (lower.Contains("revoked")) return "Your license has been revoked. Please contact support.";
        if (lower.Contains("expired")) return "Your license has expired. Please enter a new key or contact support.";
        if (lower.Contains("device")) return "This license is registered to a different device. Please enter a valid key.";
        if (lower.Contains("connect") || lower.Contains("network") || lower.Contains("timeout"))
            return "Cannot connect to the license server. Check internet and try again.";
        return "License validation failed. Please enter a valid license key.";
    }

    private void InitLicenseStatusBar()
    {
        UpdateLicenseStatus();
    }

    /// <summary>
    /// Does nothing if the label is not created yet. A missing file, token or payload shows the red
    /// "not activated" text.
    /// </summary>
    private void UpdateLicenseStatus()
    {
        if (_lblLicenseInfo == null) return;
        try
        {
            if (!LicenseFileStorage.TryLoad(out var file)
                || file?.Token?.Payload == null)
            {
                _lblLicenseInfo.Text = "License: not activated";
                _lblLicenseInfo.ForeColor = Color.FromArgb(255, 140, 140);
                return;
            }
            JsonObject payload = file.Token.Payload;

            // LicenseKey
            string key = payload["licenseKey"]?.GetValue<string>()
                      ?? payload["LicenseKey"]?.GetValue<string>();
            // The key is taken from either the camelCase or the PascalCase property, whichever is
            // present first, and only its masked form reaches the label.
            string licenseKey = MaskLicenseKeyForUi(key);

            // Expiration
            DateTime expires = DateTime.MinValue;
            // Tries the four property names in this order and stops at the first one that yields a
            // DateTime or a string that parses with round-trip kind. A result that is not already
            // UTC is relabeled as UTC without shifting its clock value. If nothing matches,
            // expires stays MinValue, which later means "unknown".
            foreach (string candidate in new[] { "expiresAt", "ExpiresAt", "Expiration", "expiration" })
            {
                var node = payload[candidate];
                if (node == null) continue;
                if (node is JsonValue jv)
                {
                    if (jv.TryGetValue<DateTime>(out DateTime dtVal))
                    { expires = dtVal.Kind == DateTimeKind.Utc ? dtVal : DateTime.SpecifyKind(dtVal, DateTimeKind.Utc); break; }
                    else if (jv.TryGetValue<string>(out string dtStr) && DateTime.TryParse(dtStr, null, System.Globalization.DateTimeStyles.RoundtripKind, out var parsed))
                    { expires = parsed.Kind == DateTimeKind.Utc ? parsed : DateTime.SpecifyKind(parsed, DateTimeKind.Utc); break; }
                }
            }
            // A missing expiry (MinValue) never counts as expired, and it displays as "unknown".
            bool isExpired = expires != DateTime.MinValue && expires < DateTime.UtcNow;
            string expiresStr = expires != DateTime.MinValue
                ? expires.ToLocalTime().ToString("dd.MM.yyyy")
                : "unknown";

            string warningSuffix = "";
            if (!isExpired && expires != DateTime.MinValue)
            {
                // Counts whole calendar days in local time, so the time of day is ignored. For
                // example, an expiry on 10.06 seen on 01.06 gives 9, shown as "  (9d left)". On
                // the expiry day itself, before the exact moment, it gives 0.
                int daysLeft = (int)(expires.ToLocalTime().Date - DateTime.Now.Date).TotalDays;
                if (daysLeft <= 30)
                    warningSuffix = $"  ({daysLeft}d left)";
            }

            if (isExpired)
            {
                _lblLicenseInfo.Text = "License expired: " + expiresStr + "  |  Key: " + licenseKey;
                _lblLicenseInfo.ForeColor = Color.FromArgb(255, 140, 140);
            }
            else
            {
                _lblLicenseInfo.Text = "License: Active  |  Key: " + licenseKey + "  |  Expires: " + expiresStr + warningSuffix;
                _lblLicenseInfo.ForeColor = Color.FromArgb(160, 255, 160);
            }
        }
        catch
        {
            // Any exception while reading the payload leaves a gray "unknown" label instead of a
            // stale one.
            _lblLicenseInfo.Text = "License: unknown";
            _lblLicenseInfo.ForeColor = Color.FromArgb(180, 180, 180);
        }
    }

    /// <summary>
    /// A blank key shows "unknown". Trimmed keys of 8 characters or fewer are shown whole. Longer
    /// keys keep the first and last four, so "ABCD-1234-EFGH" becomes "ABCD....EFGH".
    /// </summary>
    private static string MaskLicenseKeyForUi(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return "unknown";
        key = key.Trim();
        if (key.Length <= 8) return key;
        return key.Substring(0, 4) + "...." + key.Substring(key.Length - 4);
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        base.OnPaintBackground(e);
    }

    /// <summary>
    /// Clearing the cached size makes the next EnsureBackgroundCache call rebuild the bitmap even
    /// if the size has not changed. While minimized, only the state is recorded. Returning from
    /// minimized goes through ScheduleRestoreRedraw. Any other resize repaints the form itself but
    /// not its children.
    /// </summary>
    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        _backgroundCacheSize = Size.Empty;
        if (this.WindowState == FormWindowState.Minimized)
        {
            _lastWindowState = this.WindowState;
            return;
        }

        bool restoredFromMinimize =
            _lastWindowState == FormWindowState.Minimized &&
            this.WindowState != FormWindowState.Minimized;

        _lastWindowState = this.WindowState;

        if (restoredFromMinimize)
        {
            ScheduleRestoreRedraw();
        }
        else
        {
            this.Invalidate(invalidateChildren: false);
        }
    }

    /// <summary>
    /// The cached bitmap is released whenever the window handle goes away. Errors during disposal
    /// are ignored so the base handler always runs.
    /// </summary>
    protected override void OnHandleDestroyed(EventArgs e)
    {
        try
        {
            _backgroundCache?.Dispose();
            _backgroundCache = null;
        }
        catch
        {
        }
        base.OnHandleDestroyed(e);
    }

    /// <summary>
    /// A zero or negative size returns without touching the existing cache, and an unchanged size
    /// reuses it. Otherwise the old bitmap is disposed and a premultiplied-ARGB bitmap is drawn: a
    /// vertical blue gradient, three soft glows, then five highlighted arcs.
    /// </summary>
    private void EnsureBackgroundCache(int width, int height, float dpiX)
    {
        if (width <= 0 || height <= 0) return;
        var desiredSize = new Size(width, height);
        if (_backgroundCache != null && _backgroundCacheSize == desiredSize) return;

        _backgroundCache?.Dispose();
        _backgroundCache = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        _backgroundCacheSize = desiredSize;

        using (Graphics g = Graphics.FromImage(_backgroundCache))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

            // Line widths scale with DPI but never below 96 DPI. At 144 DPI the scale is 1.5, so
            // the first arc's core is 1.9 × 1.5 = 2.85 pixels.
            float scale = Math.Max(1f, dpiX / 96f);
            var bounds = new Rectangle(0, 0, width, height);

            using (var baseBrush = new System.Drawing.Drawing2D.LinearGradientBrush(
                bounds,
                Color.FromArgb(22, 76, 140),
                Color.FromArgb(8, 34, 74),
                90f))
            {
                g.FillRectangle(baseBrush, bounds);
            }

            // Positions are fractions of the bitmap size, so the layout stretches with the window.
            // Negative offsets put part of an ellipse off the edge, so only part of that glow
            // shows.
            DrawGlow(g, new RectangleF(width * 0.54f, height * -0.10f, width * 0.55f, height * 0.46f), Color.FromArgb(115, 120, 210, 255));
            DrawGlow(g, new RectangleF(width * 0.10f, height * -0.08f, width * 0.45f, height * 0.34f), Color.FromArgb(70, 95, 185, 245));
            DrawGlow(g, new RectangleF(width * -0.24f, height * 0.42f, width * 0.56f, height * 0.44f), Color.FromArgb(62, 48, 155, 230));

            // Angles are in degrees clockwise from the x-axis. Each arc is drawn from the start
            // angle across its sweep within its own fractional rectangle.
            DrawArcHiQ(g, new RectangleF(width * 0.66f, height * -0.08f, width * 0.36f, height * 0.28f), 188f, 154f,
                Color.FromArgb(105, 190, 235, 255), Color.FromArgb(210, 235, 255), 1.9f * scale);
            DrawArcHiQ(g, new RectangleF(width * 0.62f, height * -0.02f, width * 0.42f, height * 0.34f), 192f, 146f,
                Color.FromArgb(90, 170, 225, 255), Color.FromArgb(185, 225, 255), 1.5f * scale);
            DrawArcHiQ(g, new RectangleF(width * 0.40f, height * -0.04f, width * 0.42f, height * 0.30f), 202f, 130f,
                Color.FromArgb(78, 152, 215, 255), Color.FromArgb(170, 215, 252), 1.2f * scale);
            DrawArcHiQ(g, new RectangleF(width * 0.34f, height * 0.02f, width * 0.48f, height * 0.34f), 208f, 122f,
                Color.FromArgb(68, 142, 208, 255), Color.FromArgb(156, 206, 248), 1.15f * scale);
            DrawArcHiQ(g, new RectangleF(width * -0.18f, height * 0.30f, width * 0.34f, height * 0.34f), 286f, 118f,
                Color.FromArgb(80, 165, 225, 255), Color.FromArgb(176, 222, 255), 1.4f * scale);
        }
    }

    /// <summary>
    /// The path gradient fades from the center color to a fully transparent version of the same
    /// color at the ellipse edge, giving a soft spot with no hard border.
    /// </summary>
    private static void DrawGlow(Graphics g, RectangleF rect, Color centerColor)
    {
        using (var path = new System.Drawing.Drawing2D.GraphicsPath())
        {
            path.AddEllipse(rect);
            using (var brush = new System.Drawing.Drawing2D.PathGradientBrush(path))
            {
                brush.CenterColor = centerColor;
                brush.SurroundColors = new[] { Color.FromArgb(0, centerColor) };
                g.FillPath(brush, path);
            }
        }
    }

    /// <summary>
    /// The wide, translucent glow pen (2.3 times the core width) is drawn first and the solid core
    /// over it. Round caps soften the arc ends.
    /// </summary>
    private static void DrawArcHiQ(Graphics g, RectangleF rect, float startAngle, float sweepAngle, Color glowColor, Color coreColor, float coreWidth)
    {
        using (var glow = new Pen(glowColor, coreWidth * 2.3f))
        using (var core = new Pen(coreColor, coreWidth))
        {
            glow.StartCap = System.Drawing.Drawing2D.LineCap.Round;
            glow.EndCap = System.Drawing.Drawing2D.LineCap.Round;
            core.StartCap = System.Drawing.Drawing2D.LineCap.Round;
            core.EndCap = System.Drawing.Drawing2D.LineCap.Round;

            g.DrawArc(glow, rect, startAngle, sweepAngle);
            g.DrawArc(core, rect, startAngle, sweepAngle);
        }
    }

    /// <summary>
    /// Clearing Region removes any custom button shape. Each call attaches new hover handlers, so
    /// styling the same button twice adds them twice. The hover color is the base color lightened
    /// by 0.2, and leaving restores the exact base color.
    /// </summary>
    private void StyleButton(Button btn, Color color)
    {
        if (btn == null) return;
        btn.Region = null;
        btn.FlatStyle = FlatStyle.Flat;
        btn.FlatAppearance.BorderSize = 0;
        btn.BackColor = color;
        btn.ForeColor = Color.White;
        btn.Cursor = Cursors.Hand;
        btn.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        btn.MouseEnter += (s, e) => { btn.BackColor = ControlPaint.Light(color, 0.2f); };
        btn.MouseLeave += (s, e) => { btn.BackColor = color; };
    }

    /// <summary>
    /// Same pattern as StyleButton, but with a white face, a gray one-pixel border and a pale gray
    /// hover.
    /// </summary>
    private void StyleButtonSecondary(Button btn)
    {
        if (btn == null) return;
        btn.Region = null;
        btn.FlatStyle = FlatStyle.Flat;
        btn.FlatAppearance.BorderSize = 1;
        btn.FlatAppearance.BorderColor = Color.FromArgb(160, 160, 160);
        btn.BackColor = Color.White;
        btn.ForeColor = Color.Black;
        btn.Cursor = Cursors.Hand;
        btn.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);
        btn.MouseEnter += (s, e) => { btn.BackColor = Color.FromArgb(248, 248, 248); };
        btn.MouseLeave += (s, e) => { btn.BackColor = Color.White; };
    }

    /// <summary>
    /// Replaces dataTable with a fresh table that has only the LOG and LOG_TYPE columns. Grid
    /// styling and the template rows run only when dgvActions exists, and the log line is written
    /// either way.
    /// </summary>
    private void InitializeDataGrid()
    {
        dataTable = new DataTable();
        dataTable.Columns.Add("LOG", typeof(string));
        dataTable.Columns.Add("LOG_TYPE", typeof(string));

        if (dgvActions != null)
        {
            EnableDoubleBuffering(dgvActions);

            dgvActions.BackColor = Color.White;
            dgvActions.BackgroundColor = Color.White;
            dgvActions.DefaultCellStyle.Font = new Font("Segoe UI", 9.5f);
            dgvActions.DefaultCellStyle.BackColor = Color.White;
            dgvActions.AlternatingRowsDefaultCellStyle.BackColor = Color.White;
            dgvActions.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            dgvActions.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(220, 235, 252);
            dgvActions.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(30, 60, 120);
            dgvActions.EnableHeadersVisualStyles = false;
            dgvActions.GridColor = Color.FromArgb(223, 223, 223);
            dgvActions.BorderStyle = BorderStyle.FixedSingle;
            dgvActions.CellBorderStyle = DataGridViewCellBorderStyle.Single;
            dgvActions.RowHeadersDefaultCellStyle.BackColor = Color.FromArgb(248, 252, 255);

            dgvActions.RowHeadersVisible = false;
            dgvActions.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            dgvActions.ColumnHeadersHeight = 24;
            dgvActions.RowTemplate.Height = 22;
            dgvActions.AllowUserToResizeRows = false;

            // The CellPainting handler is attached on each call, so calling this method more than
            // once attaches it more than once.
            dgvActions.CellPainting += dgvActions_CellPainting;

            // Existing rows are cleared first so that the template rows start from an empty grid.
            dgvActions.Rows.Clear();
            AddEmptyVbsTemplateRows();
            UpdateActionsGridLayoutForContent(false);
        }

        AddLog(Localization.Get("LogTableReady") ?? "Table ready.");
    }
    /// <summary>
    /// DoubleBuffered is a protected property, so it is set through reflection. If that fails, the
    /// control keeps its default painting.
    /// </summary>
    private static void EnableDoubleBuffering(Control control)
    {
        if (control == null) return;
        try
        {
            typeof(Control).InvokeMember(
                "DoubleBuffered",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.SetProperty,
                null,
                control,
                new object[] { true });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Stops header clicks from sorting, so grid row indexes keep matching dataTable row indexes.
    /// The handlers below rely on that match.
    /// </summary>
    private void DisableDataGridSorting()
    {
        if (dgvExcel == null)
            return;

        foreach (DataGridViewColumn col in dgvExcel.Columns)
        {
            col.SortMode = DataGridViewColumnSortMode.NotSortable;
        }
    }

    /// <summary>
    /// Grows dataTable with blank rows until the edited index exists. For example, editing row 5 of
    /// a 3-row table adds rows 3, 4 and 5.
    /// </summary>
    private void dgvExcel_CellValueChanged(object sender, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0 || e.ColumnIndex < 0 || dataTable == null)
            return;

        while (e.RowIndex >= dataTable.Rows.Count)
        {
            var newRow = dataTable.NewRow();
            dataTable.Rows.Add(newRow);
        }
    }

    /// <summary>
    /// The scroll position is captured before invalidating. It is restored through BeginInvoke so
    /// this runs after the grid finishes its own end-edit handling. The delegate checks again for
    /// disposal and row count, because the grid may change before it runs.
    /// </summary>
    private void dgvExcel_CellEndEdit(object sender, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0 || e.ColumnIndex < 0 || dgvExcel == null)
            return;

        int firstDisplayedRow = dgvExcel.FirstDisplayedScrollingRowIndex;
        
        if (e.RowIndex < dgvExcel.Rows.Count && e.ColumnIndex < dgvExcel.Columns.Count)
        {
            dgvExcel.InvalidateCell(e.ColumnIndex, e.RowIndex);
        }
        
        if (firstDisplayedRow >= 0 && firstDisplayedRow < dgvExcel.Rows.Count)
        {
            this.BeginInvoke(new System.Action(() => 
            {
                if (dgvExcel != null && !dgvExcel.IsDisposed && firstDisplayedRow < dgvExcel.Rows.Count)
                {
                    dgvExcel.FirstDisplayedScrollingRowIndex = firstDisplayedRow;
                }
            }));
        }
    }

    private void dgvExcel_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
    {
        if (dgvExcel.Columns[e.ColumnIndex].Name != "LOG")
            return;

        if (dataTable == null || e.RowIndex < 0 || e.RowIndex >= dataTable.Rows.Count)
            return;

        string logType = "";
        if (dataTable.Columns.Contains("LOG_TYPE"))
            logType = dataTable.Rows[e.RowIndex]["LOG_TYPE"]?.ToString() ?? "";
        string cellValue = (dataTable.Rows[e.RowIndex]["LOG"]?.ToString() ?? "").Trim();

        if (logType == "E" || logType == "A")
        {
            e.CellStyle.BackColor = Color.FromArgb(255, 220, 180);
            return;
        }
        if (logType == "S")
        {
            e.CellStyle.BackColor = Color.FromArgb(200, 255, 200);
            return;
        }
        if (logType == "W")
        {
            e.CellStyle.BackColor = Color.FromArgb(255, 220, 180);
            return;
        }
        if (logType == "I")
        {
            e.CellStyle.BackColor = Color.FromArgb(200, 240, 255);
            return;
        }

        // The text counts as an error if it equals the localized error word, starts with the
        // localized prefix, or starts with one of the fixed markers. Error text is orange and any
        // other non-empty text is green.
        if (!string.IsNullOrEmpty(cellValue))
        {
            string uiErrorWord = (Localization.Get("LogError") ?? "Error").Trim();
            string uiErrorPrefix = (Localization.Get("LogErrorPrefix") ?? "Error: ").Trim();
            if (string.IsNullOrEmpty(uiErrorWord)) uiErrorWord = "Error";

            bool isError =
                cellValue.Equals(uiErrorWord, StringComparison.OrdinalIgnoreCase) ||
                cellValue.StartsWith(uiErrorPrefix, StringComparison.OrdinalIgnoreCase) ||
                cellValue.StartsWith("Error", StringComparison.OrdinalIgnoreCase) ||
                cellValue.StartsWith("Ошибка", StringComparison.OrdinalIgnoreCase) ||
                cellValue.StartsWith("❌", StringComparison.Ordinal);
            if (isError)
            {
                e.CellStyle.BackColor = Color.FromArgb(255, 220, 180);
            }
            else
            {
                e.CellStyle.BackColor = Color.FromArgb(200, 255, 200);
            }
        }
    }

    /// <summary>
    /// Needs a window handle because measuring uses CreateGraphics. The LOG column is set to the
    /// larger of 200 and the text width. Other columns get a minimum width of 80 and are only
    /// widened, up to 280. For example, header text 50 pixels wide gives 66 with padding, so the
    /// width becomes max(current, 66).
    /// </summary>
    private void FitDataGridColumnHeadersToText(System.Windows.Forms.DataGridView dgv)
    {
        if (dgv == null || dgv.Columns.Count == 0)
            return;
        if (!dgv.IsHandleCreated)
            return;

        try
        {
            using (var g = dgv.CreateGraphics())
            {
                // Prefer header font; fallback to default font if null.
                var font = dgv.ColumnHeadersDefaultCellStyle?.Font ?? dgv.Font;
                if (font == null)
                    return;

                foreach (DataGridViewColumn col in dgv.Columns)
                {
                    string headerText = col.HeaderText ?? col.Name ?? "";
                    if (string.IsNullOrEmpty(headerText)) continue;

                    int textWidth = (int)Math.Ceiling(g.MeasureString(headerText, font).Width);
                    int minWidth = textWidth + 16; // padding

                    if (col.Name == "LOG")
                    {
                        col.Width = Math.Max(200, minWidth);
                        continue;
                    }

                    col.MinimumWidth = 80;
                    col.Width = Math.Max(col.Width, Math.Min(minWidth, 280));
                }
            }
        }
        catch (InvalidOperationException)
        {
            // WinForms can throw "Error creating window handle" under some environments.
            // Ignore — header sizing is cosmetic.
        }
        catch (NullReferenceException)
        {
            // Ignore — some environments can throw NRE inside measurement helpers.
        }
    }

    /// <summary>
    /// Ctrl+V pastes tab-separated text starting at the current cell, or at (0,0) if there is none.
    /// Trailing line breaks are trimmed so no empty last row is added. Lines split on CRLF or LF
    /// and cells on tabs, the table grows as needed, and cells past the last column are dropped.
    /// For example, "a\tb\nc" pasted at (2,1) fills row 2 columns 1–2 and row 3 column 1.
    /// </summary>
    private void dgvExcel_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Control && e.KeyCode == Keys.V)
        {
            try
            {
                string clipboardText = Clipboard.GetText();
                if (string.IsNullOrEmpty(clipboardText))
                    return;

                string[] rows = clipboardText.TrimEnd('\r', '\n').Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                int startRow = dgvExcel.CurrentCell != null ? dgvExcel.CurrentCell.RowIndex : 0;
                int startCol = dgvExcel.CurrentCell != null ? dgvExcel.CurrentCell.ColumnIndex : 0;

                for (int i = 0; i < rows.Length; i++)
                {
                    string[] cells = rows[i].Split('\t');
                    while (startRow + i >= dataTable.Rows.Count)
                        dataTable.Rows.Add(dataTable.NewRow());
                    for (int j = 0; j < cells.Length && (startCol + j) < dataTable.Columns.Count; j++)
                    {
                        dataTable.Rows[startRow + i][startCol + j] = cells[j];
                    }
                }

                // The count logged is the number of pasted lines, including lines that were only
                // partly written because of the column limit.
                AddLog(Localization.Get("LogPastedRows", rows.Length));
            }
            catch (Exception ex)
            {
                // Any failure while pasting, such as a clipboard error, is shown in a message box
                // and rows already written stay in the table.
                ShowOwnedMessageBox(Localization.Get("MsgPasteError", ex.Message), Localization.Get("MsgError"), MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
            }
        }
        else if (e.KeyCode == Keys.Delete || e.KeyCode == Keys.Back)
        {
            // With any cell selected, Delete or Backspace only blanks those cells. Whole rows are
            // removed only when no cells are selected. Marking the key as handled stops the grid's
            // default handling.
            if (dgvExcel.SelectedCells.Count > 0)
            {
                ClearSelectedCells();
            }
            else
            {
                DeleteSelectedDataRows();
            }
            e.Handled = true;
        }
    }

    /// <summary>
    /// Selects every cell of the clicked column, skipping the new-row placeholder, after clearing
    /// the previous selection.
    /// </summary>
    private void dgvExcel_ColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
    {
        if (dgvExcel == null || dataTable == null || e.ColumnIndex < 0)
            return;

        dgvExcel.ClearSelection();
        for (int i = 0; i < dgvExcel.Rows.Count; i++)
        {
            if (!dgvExcel.Rows[i].IsNewRow && e.ColumnIndex < dgvExcel.Columns.Count)
            {
                dgvExcel.Rows[i].Cells[e.ColumnIndex].Selected = true;
            }
        }
    }

    /// <summary>
    /// Writes an empty string into the table, not DBNull, and only for cells inside the table's
    /// bounds. The grid is repainted and the log written only if at least one cell was cleared.
    /// </summary>
    private void ClearSelectedCells()
    {
        if (dataTable == null || dgvExcel == null)
            return;

        int clearedCount = 0;
        foreach (DataGridViewCell cell in dgvExcel.SelectedCells)
        {
            if (cell.RowIndex >= 0 && cell.RowIndex < dataTable.Rows.Count &&
                cell.ColumnIndex >= 0 && cell.ColumnIndex < dataTable.Columns.Count)
            {
                dataTable.Rows[cell.RowIndex][cell.ColumnIndex] = "";
                clearedCount++;
            }
        }
        
        if (clearedCount > 0)
        {
            dgvExcel.Invalidate();
            AddLog(Localization.Get("LogCellsCleared", clearedCount));
        }
    }

    /// <summary>
    /// Uses the selected rows, or the current row if none is selected, and always skips the new-row
    /// placeholder.
    /// </summary>
    private void DeleteSelectedDataRows()
    {
        if (dataTable == null || dgvExcel == null)
            return;

        var rowIndicesToDelete = new List<int>();

        foreach (DataGridViewRow row in dgvExcel.SelectedRows)
        {
            if (!row.IsNewRow && row.Index >= 0 && row.Index < dataTable.Rows.Count)
                rowIndicesToDelete.Add(row.Index);
        }

        if (rowIndicesToDelete.Count == 0)
        {
            var current = dgvExcel.CurrentRow;
            if (current != null && !current.IsNewRow && current.Index >= 0 && current.Index < dataTable.Rows.Count)
                rowIndicesToDelete.Add(current.Index);
        }

        if (rowIndicesToDelete.Count == 0)
            return;

        // Sorting in descending order removes higher indexes first, so earlier removals do not
        // shift the rows still to be removed. For example, [2, 5] removes 5 and then 2.
        rowIndicesToDelete.Sort((a, b) => b.CompareTo(a));

        dgvExcel?.SuspendLayout();
        // Loading mode is turned on for the removals. The finally block ends it and resumes grid
        // layout even if a removal throws.
        dataTable.BeginLoadData();
        try
        {
            foreach (int idx in rowIndicesToDelete)
            {
                if (idx >= 0 && idx < dataTable.Rows.Count)
                    dataTable.Rows.RemoveAt(idx);
            }
        }
        finally
        {
            dataTable.EndLoadData();
            dgvExcel?.ResumeLayout(true);
        }

        AddLog(Localization.Get("LogRowsDeleted", rowIndicesToDelete.Count));
    }

    #region SAP Connection

    /// <summary>
    /// Only clears the known sessions and shows a red "not connected" status.
    /// </summary>
    private void LoadSAPSystems()
    {
        availableSessions.Clear();
        SetStatusText(Localization.Get("LblSAPNotConnected"), Color.Red);
    }

    #endregion
}
}
