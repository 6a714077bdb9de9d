/*
 * Builds the main window's look and language, places dialogs over the left panel, and keeps the
 * connection status label current. ShowModalInLeftPanel and ShowFileDialogInLeftPanel both aim at
 * the screen rectangle of splitContainer1.Panel1, or the whole client area when that panel is 20
 * px wide or less. CenterDialogInLeftPanel does the sizing and clamping for both paths.
 * ApplyLocalization rewrites every caption from Localization, then rebuilds the title and the flag
 * icon; btnLanguage_Click flips the language, saves it to the exe config and reapplies it.
 * StatusCheckTimer_Tick polls the session held in sapSession through late-bound property reads and
 * falls back to _savedSapStatusText when that fails.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SAPMassUploader
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Shows a form modally with this window as owner, positioned over the left panel. A null
        /// dialog yields Cancel without showing anything.
        /// </summary>
        private DialogResult ShowModalInLeftPanel(Form dialog)
        {
            if (dialog == null)
            {
                return DialogResult.Cancel;
            }

            // A minimized window has no usable panel rectangle on screen, so it is restored before
            // the dialog's position is computed.
            if (WindowState == FormWindowState.Minimized)
            {
                WindowState = FormWindowState.Normal;
            }

            // Manual start position stops WinForms from overriding the location set by
            // CenterDialogInLeftPanel.
            dialog.StartPosition = FormStartPosition.Manual;
            CenterDialogInLeftPanel(dialog);

            // Placement runs again on Shown so it uses the dialog's size at display time; the
            // first call covers the initial location before the window appears.
            dialog.Shown += (s, e) => CenterDialogInLeftPanel(dialog);
            // Bringing the main form forward first keeps the modal dialog above the rest of the
            // desktop and not behind another application.
            BringToFront();
            Activate();
            return dialog.ShowDialog(this);
        }

        /// <summary>
        /// Native file dialogs cannot be positioned directly, so they are given a tiny invisible
        /// owner form placed at the centre of the target area. A null dialog returns Cancel.
        /// </summary>
        private DialogResult ShowFileDialogInLeftPanel(FileDialog dialog)
        {
            if (dialog == null)
            {
                return DialogResult.Cancel;
            }

            // Center the hidden owner in the left panel so the native dialog appears there.
            Rectangle ownerBounds;
            // The 20 px threshold matches CenterDialogInLeftPanel, so a collapsed left panel sends
            // both helpers to the full client area.
            if (splitContainer1 != null && splitContainer1.Panel1 != null && splitContainer1.Panel1.Width > 20)
            {
                ownerBounds = splitContainer1.Panel1.RectangleToScreen(splitContainer1.Panel1.ClientRectangle);
            }
            else
            {
                // Fallback: use form's client area
                ownerBounds = RectangleToScreen(ClientRectangle);
            }

            // A 2x2, fully transparent, borderless, topmost form outside the taskbar. Its location
            // is the centre of ownerBounds; for example, a panel at (100,50) that is 600x400 puts
            // it at (400,250).
            var owner = new Form
            {
                ShowInTaskbar = false,
                FormBorderStyle = FormBorderStyle.None,
                StartPosition = FormStartPosition.Manual,
                Size = new Size(2, 2),
                Location = new Point(
                    ownerBounds.Left + Math.Max(0, ownerBounds.Width / 2),
                    ownerBounds.Top + Math.Max(0, ownerBounds.Height / 2)),
                Opacity = 0.0,
                TopMost = true
            };

            // The finally block closes and disposes the temporary owner whether the dialog returns
            // normally or throws.
            try
            {
                // Ensure the native dialog picks up the active visual style
                if (dialog is OpenFileDialog ofdStyle) ofdStyle.AutoUpgradeEnabled = true;
                if (dialog is SaveFileDialog sfdStyle) sfdStyle.AutoUpgradeEnabled = true;

                // The owner copies the main form's caption and icon; a failure to copy the icon is
                // ignored.
                owner.Text = Text;
                try { owner.Icon = Icon; } catch { }
                // Shown with the main form as its own owner, so the chain goes main form → hidden
                // owner → file dialog.
                owner.Show(this);
                owner.BringToFront();

                // Modal dialog will be centered in the left area by the hidden owner
                return dialog.ShowDialog(owner);
            }
            finally
            {
                // Each cleanup step is guarded separately, so a failing Close still lets Dispose
                // run.
                try { owner.Close(); } catch { }
                try { owner.Dispose(); } catch { }
            }
        }

        // Strongly styled unified modal shell: same background/border/button style
        // for all app dialogs (info, warning, error, confirmation).
        private Form CreateUnifiedModalShell(
            string windowTitle,
            string primaryText,
            DialogResult primaryResult,
            string secondaryText,
            DialogResult secondaryResult,
            out Panel card,
            out Button primaryButton,
            out Button secondaryButton)
        {
            // Fixed 450x185 client area. The label, card and buttons below are placed with
            // absolute coordinates that assume this size. An empty title falls back to "Dialog".
            var dlg = new Form
            {
                Text = string.IsNullOrWhiteSpace(windowTitle) ? "Dialog" : windowTitle,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.Manual,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = false,
                TopMost = false,
                ClientSize = new Size(450, 185),
                Font = this.Font,
                BackgroundImageLayout = ImageLayout.Stretch
            };

            // Holds the current gradient bitmap so each rebuild and the FormClosed handler can
            // dispose the previous one.
            Bitmap bg = null;
            Action rebuildBg = () =>
            {
                try { bg?.Dispose(); } catch { }
                // Width and height are kept at least 1 because a Bitmap cannot be created with a
                // zero dimension.
                int w = Math.Max(1, dlg.ClientSize.Width);
                int h = Math.Max(1, dlg.ClientSize.Height);
                bg = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
                using (var gBg = Graphics.FromImage(bg))
                {
                    gBg.SmoothingMode = SmoothingMode.AntiAlias;
                    // The gradient runs at 95 degrees, close to vertical, from the lighter blue to
                    // the darker one across the whole client area.
                    using (var bgBrush = new LinearGradientBrush(new Rectangle(0, 0, w, h), Color.FromArgb(22, 78, 146), Color.FromArgb(10, 40, 86), 95f))
                    {
                        gBg.FillRectangle(bgBrush, 0, 0, w, h);
                    }
                }
                // With ImageLayout.Stretch a bitmap of the exact client size is drawn unscaled.
                dlg.BackgroundImage = bg;
            };

            rebuildBg();
            // The background is redrawn whenever the client size changes, for example after
            // CenterDialogInLeftPanel shrinks the dialog.
            dlg.ClientSizeChanged += (s, e) => rebuildBg();
            // BackgroundImage is detached before the bitmap is disposed, so the form never paints
            // a disposed image.
            dlg.FormClosed += (s, e) => { dlg.BackgroundImage = null; try { bg?.Dispose(); } catch { } };

            var lblEmbeddedLeft = new Label
            {
                AutoSize = false,
                Text = "SAP Mass Uploader",
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                Location = new Point(12, 8),
                Size = new Size(300, 22)
            };

            // The card spans x 12..438, leaving a 12 px margin on both sides of the 450 px client
            // area, and ends at y 129. It is returned through an out parameter so the caller can
            // fill it with its own content.
            card = new Panel
            {
                Location = new Point(12, 34),
                Size = new Size(426, 95),
                BackColor = Color.FromArgb(236, 243, 252),
                BorderStyle = BorderStyle.FixedSingle
            };

            // The button row sits at y 143..171, 14 px below the card and 14 px above the client
            // bottom. Blank text falls back to "OK".
            primaryButton = new Button
            {
                Text = string.IsNullOrWhiteSpace(primaryText) ? "OK" : primaryText,
                DialogResult = primaryResult,
                Location = new Point(286, 143),
                Size = new Size(70, 28),
                BackColor = Color.FromArgb(45, 170, 72),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            // A zero border keeps the flat buttons as solid colour blocks over the gradient.
            primaryButton.FlatAppearance.BorderSize = 0;

            // The right edge is 364+74=438, aligned with the card's right edge. Blank text uses
            // the localized BtnCancel string, or "Cancel" when that lookup returns null.
            secondaryButton = new Button
            {
                Text = string.IsNullOrWhiteSpace(secondaryText) ? (Localization.Get("BtnCancel") ?? "Cancel") : secondaryText,
                DialogResult = secondaryResult,
                Location = new Point(364, 143),
                Size = new Size(74, 28),
                FlatStyle = FlatStyle.Flat
            };
            secondaryButton.FlatAppearance.BorderSize = 0;

            // The buttons carry DialogResult values, so clicking one closes the modal shell with
            // that result without any click handlers.
            dlg.Controls.Add(lblEmbeddedLeft);
            dlg.Controls.Add(card);
            dlg.Controls.Add(primaryButton);
            dlg.Controls.Add(secondaryButton);

            return dlg;
        }

        /// <summary>
        /// Shrinks the dialog to fit the target rectangle with an 8 px margin, centres it, then
        /// clamps it inside. The width is never reduced below 300 and the height never below 160.
        /// </summary>
        private void CenterDialogInLeftPanel(Form dlg)
        {
            if (dlg == null)
            {
                return;
            }

            // Target the left panel client area when visible; otherwise fall back to main client area.
            Rectangle target;
            if (splitContainer1 != null && splitContainer1.Panel1 != null && splitContainer1.Panel1.Width > 20)
            {
                target = splitContainer1.Panel1.RectangleToScreen(splitContainer1.Panel1.ClientRectangle);
            }
            else
            {
                target = RectangleToScreen(ClientRectangle);
            }

            // Clamp overly large dialogs to fit inside the target and position to stay on-screen.
            const int margin = 8;
            // Worked example: for a target 600x400, maxW = max(300, 584) = 584 and maxH = max(160,
            // 384) = 384, so a 450x185 dialog keeps its size.
            int maxW = Math.Max(300, target.Width - margin * 2);
            int maxH = Math.Max(160, target.Height - margin * 2);
            if (dlg.Width > maxW) dlg.Width = maxW;
            if (dlg.Height > maxH) dlg.Height = maxH;

            // Compute the centered location inside the target
            int desiredX = target.Left + Math.Max(margin, (target.Width - dlg.Width)/2);
            // Continuing the example with a target at (100,50): desiredX = 100 + max(8, 75) = 175
            // and desiredY = 50 + max(8, 107) = 157.
            int desiredY = target.Top + Math.Max(margin, (target.Height - dlg.Height)/2);

            // The right and bottom limits sit 8 px inside the target. A dialog that still
            // overflows is pulled back to end exactly at that limit.
            int maxX = target.Right - margin;
            int maxY = target.Bottom - margin;
            if (desiredX + dlg.Width > maxX) desiredX = maxX - dlg.Width;
            if (desiredY + dlg.Height > maxY) desiredY = maxY - dlg.Height;
            // The left and top clamps run last, so they win when the dialog is wider than the
            // target. For a 200 px wide target, the 300 px dialog is moved to left+192-300, then
            // reset to left+8, and overhangs on the right.
            if (desiredX < target.Left + margin) desiredX = target.Left + margin;
            if (desiredY < target.Top + margin) desiredY = target.Top + margin;

            dlg.Location = new Point(desiredX, desiredY);
        }

        /// <summary>
        /// Returns the localized hint, or an English fallback when the key is missing or blank.
        /// </summary>
        private string GetLoadScriptOrProjectMessage()
        {
            string script = Localization.Get("MsgLoadScriptOrProject");
            if (!string.IsNullOrWhiteSpace(script))
            {
                return script;
            }

            return "Load VBS template or load project.";
        }

        /// <summary>
        /// One-shot Shown handler that opens a project path passed in at startup.
        /// </summary>
        private void MainForm_Shown_OpenInitialProject(object sender, EventArgs e)
        {
            // The handler unsubscribes itself and clears _initialProjectPath before loading, so
            // the load cannot repeat on a later Shown event.
            Shown -= MainForm_Shown_OpenInitialProject;
            string path = _initialProjectPath;
            _initialProjectPath = null;
            // A missing or nonexistent path is skipped without any message.
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                LoadProjectFromFile(path, true);
            }
        }

        /// <summary>Регистрирует .sapflow для текущего пользователя (двойной клик открывает это приложение с параметром пути).</summary>
        private static void RegisterSapflowFileAssociation()
        {
            // The executable must exist on disk, because its path is written into both the icon
            // and the open command.
            string exePath = System.Windows.Forms.Application.ExecutablePath;
            if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath))
            {
                return;
            }

            const string progId = "SAPMassUploader.sapflow";
            try
            {
                // Writing under HKCU\Software\Classes registers the type for the current user
                // only, without administrator rights. The default value of .sapflow points at the
                // ProgId.
                using (var extKey = Registry.CurrentUser.CreateSubKey(@"Software\Classes\.sapflow", true))
                {
                    extKey?.SetValue("", progId);
                }

                using (var classKey = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + progId, true))
                {
                    if (classKey != null)
                    {
                        classKey.SetValue("", "SAP Mass Uploader Project");
                        using (var icon = classKey.CreateSubKey("DefaultIcon", true))
                        {
                            // ",0" selects the first icon resource in the executable.
                            icon?.SetValue("", "\"" + exePath + "\",0");
                        }

                        using (var cmd = classKey.CreateSubKey(@"shell\open\command", true))
                        {
                            // The quoted "%1" passes the double-clicked file's full path as the
                            // first argument, even if it contains spaces.
                            cmd?.SetValue("", "\"" + exePath + "\" \"%1\"");
                        }
                    }
                }
            }
            catch
            {
                // Ассоциация опциональна; приложение работает и без неё.
            }
        }

        /// <summary>
        /// Pushes localized text into every control that exists. Null checks let it run before or
        /// after parts of the UI have been built.
        /// </summary>
        private void ApplyLocalization()
        {
            try
            {
                var title = Localization.Get("FormTitle") ?? "SAP Mass Uploader";
                if (lblTitle != null)
                {
                    // This text is overwritten right away by UpdateFormTitle, which adds the
                    // rocket prefix and the project name.
                    lblTitle.Text = $" {title} - {Localization.Get("FormSubtitle")}";
                }
                UpdateFormTitle();
                if (tabPageProcess != null)
                {
                    tabPageProcess.Text = $"  📋 {Localization.Get("TabProcess")}  ";
                }
                if (tabPageRecord != null)
                {
                    tabPageRecord.Text = $"  ⏺ {Localization.Get("TabRecord")}  ";
                }
                if (lblRecordTransaction != null)
                {
                    lblRecordTransaction.Text = Localization.Get("LblRecordTransaction") ?? "";
                }
                if (btnStartRecordingTab != null)
                {
                    btnStartRecordingTab.Text = $"⏺ {Localization.Get("BtnStartRecordingTab")}";
                }
                if (btnRecordWithTracker != null)
                {
                    btnRecordWithTracker.Text = $"📹 {Localization.Get("BtnStartRecordingTab")}";
                }
                if (btnStopRecording != null)
                {
                    btnStopRecording.Text = $"■ {Localization.Get("BtnStopRecording")}";
                }
                // The connect button's caption depends on the connection state, so it is refreshed
                // by its own method and not set here.
                UpdateConnectButtonState();
                if (btnLoadVBS != null)
                {
                    btnLoadVBS.Text = $" {Localization.Get("BtnLoadVBS")}";
                }
                if (btnSaveVBS != null)
                {
                    btnSaveVBS.Text = $" {Localization.Get("BtnSaveVBS")}";
                }
                if (btnClearVBS != null)
                {
                    btnClearVBS.Text = $" 🗑 {Localization.Get("BtnClearVBS")}";
                }
                if (btnLoadProject != null)
                {
                    btnLoadProject.Text = $" {Localization.Get("BtnLoadProject")}";
                }
                if (btnSaveProject != null)
                {
                    btnSaveProject.Text = $" {Localization.Get("BtnSaveProject")}";
                }
                if (btnRun != null)
                {
                    btnRun.Text = $" ▶ {Localization.Get("BtnRun")}";
                }
                if (btnStop != null)
                {
                    btnStop.Text = $" ■ {Localization.Get("BtnStop")}";
                }
                if (btnTest != null)
                {
                    btnTest.Text = $" {Localization.Get("BtnTest")}";
                }
                if (btnRetryErrors != null)
                {
                    btnRetryErrors.Text = $"🔄 {Localization.Get("BtnRetryErrors")}";
                }
                if (lblMappingStatus != null)
                {
                    lblMappingStatus.Text = Localization.Get("LblMapping") ?? "";
                }
                if (lblFrom != null)
                {
                    lblFrom.Text = Localization.Get("LblFrom") ?? "";
                }
                if (lblTo != null)
                {
                    lblTo.Text = Localization.Get("LblTo") ?? "";
                }
                if (groupActions != null)
                {
                    groupActions.Text = Localization.Get("GroupActions") ?? "";
                }
                if (groupExcel != null)
                {
                    groupExcel.Text = Localization.Get("GroupDataTable") ?? "";
                }
                if (btnSaveExcel != null)
                {
                    btnSaveExcel.Text = Localization.Get("BtnSave") ?? "";
                }
                if (btnClearTable != null)
                {
                    btnClearTable.Text = $"🗑 {Localization.Get("BtnClear")}";
                }
                if (btnDeleteRows != null)
                {
                    btnDeleteRows.Text = $"✖ {Localization.Get("BtnDelete")}";
                }
                if (btnSearchData != null)
                {
                    btnSearchData.Text = $"🔍 {Localization.Get("BtnSearchData")}";
                }
                if (groupLog != null)
                {
                    groupLog.Text = $" {Localization.Get("GroupLog")}";
                }
                if (lblSAPStatus != null)
                {
                    lblSAPStatus.Text = Localization.Get("LblSAPNotConnected") ?? "";
                }
                if (lblControl != null)
                {
                    lblControl.Text = Localization.Get("LblControl") ?? "";
                }
                if (lblEditInTable != null)
                {
                    lblEditInTable.Text = Localization.Get("LblEditInTable") ?? "";
                }
                if (colNumber != null)
                {
                    colNumber.HeaderText = Localization.Get("ColNumber") ?? "";
                }
                if (colType != null)
                {
                    colType.HeaderText = Localization.Get("ColType") ?? "";
                }
                if (colElementId != null)
                {
                    colElementId.HeaderText = Localization.Get("ColElementId") ?? "";
                }
                if (colValue != null)
                {
                    colValue.HeaderText = Localization.Get("ColValue") ?? "";
                }
                if (chkExpertMode != null)
                {
                    chkExpertMode.Text = Localization.Get("LblExpertMode") ?? "";
                }
                if (btnAutoMapping != null)
                {
                    btnAutoMapping.Text = Localization.Get("BtnAutoMapping") ?? "";
                }
                if (btnRemoveAutoMapping != null)
                {
                    btnRemoveAutoMapping.Text = Localization.Get("BtnRemoveAutoMapping") ?? "";
                }
                // The button caption names the action in the current language and is not read from
                // the resource table.
                if (btnLanguage != null)
                {
                    btnLanguage.Text = Localization.IsRussian ? "Сменить язык" : "Switch language";
                }

                // The flag and the per-row grid captions are outside the plain control list, so
                // they are refreshed at the end.
                UpdateLanguageFlag();
                RefreshActionsGridExcelButtonLabels();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Swaps in a newly drawn flag, then disposes the old image only after the PictureBox no
        /// longer references it.
        /// </summary>
        private void UpdateLanguageFlag()
        {
            if (picLanguageFlag == null)
            {
                return;
            }

            try
            {
                var oldImage = picLanguageFlag.Image;
                picLanguageFlag.Image = BuildLanguageFlagBitmap(Localization.IsRussian);
                oldImage?.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Draws a 22x14 flag: three horizontal stripes for Russian, otherwise a blue field with
        /// diagonal and upright crosses.
        /// </summary>
        private static Bitmap BuildLanguageFlagBitmap(bool russian)
        {
            const int w = 22;
            const int h = 14;
            var bmp = new Bitmap(w, h);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Transparent);

                if (russian)
                {
                    // With h = 14, h/3 = 4, so the white stripe covers rows 0-3 and the blue
                    // stripe rows 4-7. The red stripe takes the remaining 14-8 = 6 rows, which
                    // absorbs the rounding.
                    g.FillRectangle(Brushes.White, 0, 0, w, h / 3);
                    using (var blueStripe = new SolidBrush(Color.FromArgb(0, 57, 166)))
                    using (var redStripe = new SolidBrush(Color.FromArgb(213, 43, 30)))
                    {
                        g.FillRectangle(blueStripe, 0, h / 3, w, h / 3);
                        g.FillRectangle(redStripe, 0, (h / 3) * 2, w, h - (h / 3) * 2);
                    }
                }
                else
                {
                    var cobalt = Color.FromArgb(1, 33, 105);
                    var red = Color.FromArgb(200, 16, 46);

                    using (var navyBg = new SolidBrush(cobalt))
                    using (var redCross = new SolidBrush(red))
                    {
                        // Layers are drawn back to front: the field, the wide white diagonals, the
                        // narrow red diagonals, then the upright cross on top.
                        g.FillRectangle(navyBg, 0, 0, w, h);

                        // Diagonal X: thick white + thinner red on top.
                        using (var whitePen = new Pen(Color.White, 4f))
                        using (var redPen = new Pen(red, 2f))
                        {
                            g.DrawLine(whitePen, 0, 0, w, h);
                            g.DrawLine(whitePen, w, 0, 0, h);
                            g.DrawLine(redPen, 0, 0, w, h);
                            g.DrawLine(redPen, w, 0, 0, h);
                        }

                        // Union Jack style cross: white bars + thinner red center lines.
                        g.FillRectangle(Brushes.White, w / 2 - 2, 0, 4, h);
                        // The white bars are 4 px wide, centred at x = 9..12 and y = 5..8. The red
                        // bars are 2 px, at x = 10..11 and y = 6..7, inside the white.
                        g.FillRectangle(Brushes.White, 0, h / 2 - 2, w, 4);
                        g.FillRectangle(redCross, w / 2 - 1, 0, 2, h);
                        g.FillRectangle(redCross, 0, h / 2 - 1, w, 2);
                    }
                }
            }

            return bmp;
        }

        /// <summary>
        /// Builds the window caption from the localized title, the assembly's major.minor version
        /// and the project file name. For example, version 2.3 and demo.sapflow give "Title v2.3 -
        /// demo.sapflow".
        /// </summary>
        private void UpdateFormTitle()
        {
            var title = Localization.Get("FormTitle") ?? "SAP Mass Uploader";
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            var verText = $"v{v.Major}.{v.Minor}";
            var projectPart = string.IsNullOrEmpty(_currentProjectPath) ? "" : " - " + Path.GetFileName(_currentProjectPath);
            this.Text = $"{title} {verText}{projectPart}";

            if (lblTitle != null)
            {
                var baseTitle = $"{title} - {Localization.Get("FormSubtitle")}";
                if (!string.IsNullOrEmpty(_currentProjectPath))
                {
                    // The header label shows the project name without its extension, while the
                    // window caption keeps the extension.
                    var projectName = Path.GetFileNameWithoutExtension(_currentProjectPath);
                    lblTitle.Text = $"🚀 {baseTitle} | 📁 {projectName}";
                }
                else
                {
                    lblTitle.Text = $"🚀 {baseTitle}";
                }
            }
        }

        /// <summary>
        /// Rewrites the text in the colAddToExcel button cells to match each action's current Excel
        /// mapping.
        /// </summary>
        private void RefreshActionsGridExcelButtonLabels()
        {
            if (dgvActions == null || actions == null)
            {
                return;
            }

            if (!dgvActions.Columns.Contains("colAddToExcel"))
            {
                return;
            }

            for (int i = 0; i < dgvActions.Rows.Count; i++)
            {
                var row = dgvActions.Rows[i];
                // Each row's Tag holds its index into actions. Rows without an int Tag, or with an
                // index outside the list, are left alone.
                if (row.Tag == null || !(row.Tag is int idx))
                {
                    continue;
                }

                if (idx < 0 || idx >= actions.Count)
                {
                    continue;
                }

                var act = actions[idx];
                // Only value-setting actions can be mapped to a column, so other action types keep
                // whatever the cell holds.
                if (act.Type != "set_value" && act.Type != "set_checkbox" && act.Type != "set_property")
                {
                    continue;
                }

                var cell = row.Cells["colAddToExcel"];
                if (cell == null)
                {
                    continue;
                }

                // "---" counts as no mapping, the same as an empty ExcelColumn, so such rows offer
                // "to Excel" and not "remove".
                bool hasMapping = !string.IsNullOrEmpty(act.ExcelColumn) && act.ExcelColumn != "---";
                cell.Value = hasMapping
                    ? $"❌ {Localization.Get("BtnRemove")}"
                    : $"➕ {Localization.Get("BtnToExcel")}";
            }
        }

        /// <summary>
        /// Saves the language code in the executable's own appSettings, adding the key when it is
        /// absent. Any failure, such as a read-only config file, is swallowed, and the change still
        /// holds for the running session.
        /// </summary>
        private void SaveLanguageToConfig(string lang)
        {
            try
            {
                var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                if (config.AppSettings.Settings["Language"] == null)
                {
                    config.AppSettings.Settings.Add("Language", lang);
                }
                else
                {
                    config.AppSettings.Settings["Language"].Value = lang;
                }
                config.Save(ConfigurationSaveMode.Modified);
                // RefreshSection makes the next ConfigurationManager read see the saved value
                // without restarting.
                ConfigurationManager.RefreshSection("appSettings");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Owner-draws each tab header: the first tab in blue tones, every later tab in orange
        /// tones, darker when selected.
        /// </summary>
        private void tabControl_DrawItem(object sender, DrawItemEventArgs e)
        {
            if (tabControl == null || e.Index < 0 || e.Index >= tabControl.TabPages.Count)
            {
                return;
            }

            var page = tabControl.TabPages[e.Index];
            var isSelected = (e.State & DrawItemState.Selected) != 0;
            var g = e.Graphics;

            Color back, fore;
            if (e.Index == 0)
            {
                back = isSelected ? Color.FromArgb(65, 105, 225) : Color.FromArgb(100, 149, 237);
                fore = Color.White;
            }
            else
            {
                back = isSelected ? Color.FromArgb(220, 80, 20) : Color.FromArgb(255, 140, 100);
                fore = Color.White;
            }

            // Use crisp 1px edges for tab background.
            g.SmoothingMode = SmoothingMode.None;
            using (var backBrush = new SolidBrush(back))
            {
                g.FillRectangle(backBrush, e.Bounds);
            }

            using (var bPen = new Pen(Color.FromArgb(80, 80, 80), 1f))
            {
                // One pixel is subtracted from the width and height so the 1 px border stays
                // inside e.Bounds and is not clipped on the right and bottom.
                g.DrawRectangle(bPen, e.Bounds.X, e.Bounds.Y, e.Bounds.Width - 1, e.Bounds.Height - 1);
            }

            // The text area is inset 6 px horizontally and 2 px vertically, leaving room for the
            // border.
            var textX = e.Bounds.X + 6;
            var textY = e.Bounds.Y + 2;
            var textW = e.Bounds.Width - 12;
            var textH = e.Bounds.Height - 4;
            var r = new Rectangle(textX, textY, textW, textH);
            using (var f = new Font("Segoe UI", 10f, FontStyle.Italic))
            {
                TextRenderer.DrawText(g, page.Text, f, r, fore,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }

        /// <summary>
        /// The Excel host's overlay and the Run, Test and Retry buttons are active only while the
        /// process tab is selected.
        /// </summary>
        private void tabControl_SelectedIndexChanged(object sender, EventArgs e)
        {
            bool processTab = ReferenceEquals(tabControl.SelectedTab, tabPageProcess);
            oleExcelHost?.SetOverlayVisible(processTab);

            if (btnRun != null)
            {
                btnRun.Enabled = processTab;
            }

            if (btnTest != null)
            {
                btnTest.Enabled = processTab;
            }

            if (btnRetryErrors != null)
            {
                btnRetryErrors.Enabled = processTab;
            }
        }

        private void btnLanguage_Click(object sender, EventArgs e)
        {
            // Toggles between "ru" and "en". The order matters: the language is set, persisted,
            // matched by the UI culture, then the captions are redrawn from it.
            Localization.CurrentLanguage = Localization.IsRussian ? "en" : "ru";
            SaveLanguageToConfig(Localization.CurrentLanguage);
            Thread.CurrentThread.CurrentUICulture = Localization.IsRussian
                ? new CultureInfo("ru-RU")
                : new CultureInfo("en");
            ApplyLocalization();
        }

        /// <summary>
        /// Failures to start the browser or mail client are ignored, so a link click never raises
        /// an error.
        /// </summary>
        private void lnkWebsite_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                Process.Start("https://uploader.example/");
            }
            catch
            {
            }
        }

        private void lnkSupport_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                Process.Start("mailto:support@uploader.example");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Refreshes the connection label from the live session. It returns at once while
        /// _sapComTransition is set, so it does not touch the session during a connect or
        /// disconnect.
        /// </summary>
        private void StatusCheckTimer_Tick(object sender, EventArgs e)
        {
            if (_sapComTransition)
            {
                return;
            }

            // The field is read once into a local variable, so the checks below all work on the
            // same object even if sapSession is replaced meanwhile.
            object sessionSnapshot = null;
            try
            {
                sessionSnapshot = sapSession;
            }
            catch
            {
                sessionSnapshot = null;
            }

            if (sessionSnapshot != null)
            {
                try
                {
                    // The session is a late-bound COM object, so Info and its properties are read
                    // through InvokeMember. Any failure here marks the session as lost.
                    var info = sessionSnapshot.GetType().InvokeMember("Info",
                        System.Reflection.BindingFlags.GetProperty, null, sessionSnapshot, null);
                    if (info != null)
                    {
                        string sysName = "";
                        string client = "";
                        string user = "";

                        // Each property is read independently, so one unreadable field leaves that
                        // part empty without dropping the whole status.
                        try { sysName = (info.GetType().InvokeMember("SystemName", System.Reflection.BindingFlags.GetProperty, null, info, null))?.ToString() ?? ""; } catch { }
                        try { client = (info.GetType().InvokeMember("Client", System.Reflection.BindingFlags.GetProperty, null, info, null))?.ToString() ?? ""; } catch { }
                        try { user = (info.GetType().InvokeMember("User", System.Reflection.BindingFlags.GetProperty, null, info, null))?.ToString() ?? ""; } catch { }

                        string statusText;
                        // Priority: system name with client and user, then client and user alone,
                        // then a plain "connected" text.
                        if (!string.IsNullOrEmpty(sysName))
                        {
                            statusText = Localization.Get("LblSAPConnectedSystem", sysName, client, user);
                        }
                        else if (!string.IsNullOrEmpty(client) || !string.IsNullOrEmpty(user))
                        {
                            statusText = Localization.Get("LblSAPConnectedWithClient", client, user);
                        }
                        else
                        {
                            statusText = Localization.Get("LblSAPConnected");
                        }

                        SetStatusText(statusText, Color.Green);
                        UpdateConnectButtonState();
                    }
                }
                catch
                {
                    // The cached session and connection are dropped so later code sees the session
                    // as disconnected.
                    sapSession = null;
                    sapConnection = null;

                    // When called off the UI thread, the label update is marshalled with Invoke;
                    // both branches apply the same fallback.
                    if (InvokeRequired)
                    {
                        Invoke((MethodInvoker)(() =>
                        {
                            // A saved status text is shown in green in place of "not connected".
                            if (!string.IsNullOrEmpty(_savedSapStatusText))
                            {
                                SetStatusText(_savedSapStatusText, Color.Green);
                            }
                            else
                            {
                                lblSAPStatus.Text = Localization.Get("LblSAPNotConnected");
                                lblSAPStatus.ForeColor = Color.Red;
                            }
                            UpdateConnectButtonState();
                        }));
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(_savedSapStatusText))
                        {
                            SetStatusText(_savedSapStatusText, Color.Green);
                        }
                        else
                        {
                            lblSAPStatus.Text = Localization.Get("LblSAPNotConnected");
                            lblSAPStatus.ForeColor = Color.Red;
                        }
                        UpdateConnectButtonState();
                    }
                }
            }
            else
            {
                // With no session and no saved text, the label keeps its current text.
                if (!string.IsNullOrEmpty(_savedSapStatusText))
                {
                    SetStatusText(_savedSapStatusText, Color.Green);
                    UpdateConnectButtonState();
                }
            }
        }

        /// <summary>
        /// Loads app_icon.ico from the application folder when present, then applies fonts, colours
        /// and button styles. It finishes by painting the panels opaque.
        /// </summary>
        private void ApplyModernDesign()
        {
            try
            {
                var iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app_icon.ico");
                if (File.Exists(iconPath))
                {
                    this.Icon = new Icon(iconPath);
                }
            }
            catch
            {
            }

            if (lblTitle != null)
            {
                lblTitle.ForeColor = Color.White;
                lblTitle.BackColor = Color.Transparent;
                lblTitle.Font = new Font("Segoe UI Semibold", 12f, FontStyle.Bold);
            }

            if (lblFrom != null)
            {
                lblFrom.ForeColor = Color.FromArgb(22, 45, 80);
            }

            if (lblTo != null)
            {
                lblTo.ForeColor = Color.FromArgb(22, 45, 80);
            }

            if (lblMappingStatus != null)
            {
                lblMappingStatus.ForeColor = Color.FromArgb(35, 70, 110);
            }

            // Action buttons get solid colours: green for connect and run, red for stop, orange
            // for retry. The file and table buttons get the secondary style.
            StyleButton(btnConnect, Color.FromArgb(40, 167, 69));
            StyleButton(btnRun, Color.FromArgb(40, 167, 69));
            if (btnStop != null)
            {
                StyleButton(btnStop, Color.FromArgb(220, 53, 69));
            }

            StyleButton(btnRetryErrors, Color.FromArgb(255, 152, 0));
            StyleButtonSecondary(btnLoadVBS);
            StyleButtonSecondary(btnClearVBS);
            StyleButtonSecondary(btnLoadProject);
            StyleButtonSecondary(btnSaveProject);
            StyleButtonSecondary(btnSaveVBS);

            if (btnSetupMapping != null)
            {
                StyleButtonSecondary(btnSetupMapping);
            }

            StyleButtonSecondary(btnSaveExcel);
            StyleButtonSecondary(btnClearTable);
            StyleButtonSecondary(btnDeleteRows);
            StyleButtonSecondary(btnSearchData);
            StyleButtonSecondary(btnTest);

            if (btnRecordWithTracker != null)
            {
                // The recording button keeps the green style, plus a 2 px darker green border that
                // sets it apart.
                StyleButton(btnRecordWithTracker, Color.FromArgb(72, 180, 95));
                btnRecordWithTracker.FlatAppearance.BorderColor = Color.FromArgb(20, 140, 70);
                btnRecordWithTracker.FlatAppearance.BorderSize = 2;
            }

            if (btnStartRecordingTab != null)
            {
                StyleButtonSecondary(btnStartRecordingTab);
            }

            if (btnLanguage != null)
            {
                btnLanguage.FlatStyle = FlatStyle.Flat;
                btnLanguage.FlatAppearance.BorderSize = 1;
                btnLanguage.FlatAppearance.BorderColor = Color.FromArgb(180, 200, 220);
                btnLanguage.BackColor = Color.White;
                btnLanguage.ForeColor = Color.Black;
                btnLanguage.Font = new Font("Segoe UI", 7f);
            }

            ApplyOpaquePanelsForBackground();
        }

        /// <summary>
        /// Gives panels, tabs and group boxes solid background colours. An exception stops the
        /// remaining assignments and is swallowed.
        /// </summary>
        private void ApplyOpaquePanelsForBackground()
        {
            try
            {
                if (panelTop != null)
                {
                    panelTop.BackColor = Color.FromArgb(0, 102, 204);
                }

                panelControl.BackColor = Color.FromArgb(232, 240, 248);

                tabControl.BackColor = Color.FromArgb(235, 242, 252);
                tabPageProcess.BackColor = Color.FromArgb(235, 242, 252);
                tabPageRecord.BackColor = Color.FromArgb(252, 248, 240);

                if (splitContainer1 != null)
                {
                    splitContainer1.BackColor = Color.White;
                    splitContainer1.Panel1.BackColor = Color.White;
                    splitContainer1.Panel2.BackColor = Color.White;
                }

                groupActions.BackColor = Color.White;
                groupExcel.BackColor = Color.White;

                panelActionsButtons.BackColor = Color.FromArgb(244, 248, 252);
                panelExcelButtons.BackColor = Color.White;

                if (panelRecord != null)
                {
                    panelRecord.BackColor = Color.FromArgb(252, 248, 240);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Creates a UI-thread timer with the interval LicenseRevalidationIntervalMs and starts it
        /// at once; each tick calls LicenseRevalidationTimer_Tick.
        /// </summary>
        private void InitLicenseRevalidationTimer()
        {
            _licenseRevalidationTimer = new System.Windows.Forms.Timer();
            _licenseRevalidationTimer.Interval = LicenseRevalidationIntervalMs;
            _licenseRevalidationTimer.Tick += LicenseRevalidationTimer_Tick;
            _licenseRevalidationTimer.Start();
        }
    }
}
