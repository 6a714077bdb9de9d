/*
 * Records SAP outcomes in the LOG and LOG_TYPE columns of the loaded data table and provides the
 * form's small UI helpers: a timestamped log box, status labels, the connect button, modal text
 * and password prompts, duration text and project loading. WaitForSapReadyAndReadStatus waits
 * briefly for the SAP session to go idle, reads the status bar and writes it into the row.
 * HasDetailedErrorInLog decides whether a row already holds a specific error or warning, and both
 * SetRowLog helpers consult it too, so such a message is kept rather than overwritten by these
 * helpers. The row helpers read the shared dataTable field and assume a LOG column exists whenever
 * hasLogColumn is true.
 */
using System;
using System.IO.Compression;
using System.Windows.Forms;
using System.Threading;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Linq;
using System.Timers;
using System.Data;
using System.Resources;
using System.Security;
using System.Management;
using Microsoft.Extensions.Configuration;
using System.Web.Script.Serialization;

namespace SAPMassUploader
{
    public partial class MainForm : Form
    {
        private System.Windows.Forms.Label lblMappingStatus;
        private System.Windows.Forms.Label lblSAPStatus;

        private Button btnConnect;
        private TextBox txtLog;

        private const int RecorderKillDelayMs = 400;

        private const int UiPumpIntervalMs = 12;
        private const int MaxExcelFileSizeMb = 50;

        /// <summary>
        /// Waits a bounded time for SAP to stop being busy, then copies the status bar text and
        /// type into the row unless the row already carries an error or warning, and sets
        /// hadErrorThisRow when the new type is E or A. Every exception is swallowed, so a failed
        /// status read leaves the row as it was.
        /// </summary>
        private void WaitForSapReadyAndReadStatus(
            DataRow dataRow,
            bool hasLogColumn,
            ref bool hadErrorThisRow,
            bool forceScanInvalidAction = true
        )
        {
            // Without a session there is nothing to wait on or read, and the row stays unchanged.
            if (sapSession == null)
            {
                return;
            }

            try
            {
                // Fast path: at most 18 one-millisecond sleeps while SAP reports busy; the status
                // bar is not read and the row is not touched.
                if (!forceScanInvalidAction)
                {
                    for (
                        var j = 0;
                        j < 18 && sapSession.Busy;
                        j++
                    )
                    {
                        Thread.Sleep(1);
                    }
                    return;
                }

                var hasLogType = dataTable != null && dataTable.Columns.Contains("LOG_TYPE");
                if (hasLogColumn && hasLogType)
                {
                    // The row already holds an error, abort or warning, so the status bar is
                    // skipped and that earlier outcome is not replaced by a later, possibly
                    // unrelated message.
                    var lt = dataRow["LOG_TYPE"]?.ToString() ?? "";
                    if (lt == "E" || lt == "A" || lt == "W")
                    {
                        for (
                            var j = 0;
                            j < 18 && sapSession.Busy;
                            j++
                        )
                        {
                            Thread.Sleep(1);
                        }
                        return;
                    }
                }

                // Up to 15 sleeps of 2 ms, ending early once Busy turns false; reading continues
                // even if SAP is still busy after that.
                for (
                    var i = 0;
                    i < 15 && sapSession.Busy;
                    i++
                )
                {
                    Thread.Sleep(2);
                }

                string raw = null,
                    messageType = null;
                // An empty status bar can mean the message has not appeared yet. The code tries
                // again after 8 ms and then falls back to TryReadFreshStatusBarWithRetry before
                // giving up.
                GetSapStatusBarMessageEx(out raw, out messageType);
                if (string.IsNullOrWhiteSpace(raw))
                {
                    Thread.Sleep(8);
                    GetSapStatusBarMessageEx(out raw, out messageType);
                    if (string.IsNullOrWhiteSpace(raw))
                    {
                        TryReadFreshStatusBarWithRetry(out raw, out messageType, 2, 4);
                    }
                }
                if (!string.IsNullOrWhiteSpace(raw) && hasLogColumn)
                {
                    var earlierLogType = hasLogType
                        ? (dataRow["LOG_TYPE"]?.ToString() ?? "")
                        : "";
                    var keepEarlierLog = false;
                    if (
                        earlierLogType == "E"
                        || earlierLogType == "A"
                        || earlierLogType == "W"
                    )
                    {
                        keepEarlierLog = true;
                    }
                    // A log that begins with an error prefix counts as detailed even when LOG_TYPE
                    // is empty, so it is kept as well.
                    if (!keepEarlierLog && HasDetailedErrorInLog(dataRow))
                    {
                        keepEarlierLog = true;
                    }
                    if (!keepEarlierLog)
                    {
                        dataRow["LOG"] = raw;
                        if (!string.IsNullOrWhiteSpace(messageType))
                        {
                            // The type is upper-cased before it is stored and compared. A bar type
                            // of "e" is stored as "E" and flags the row as failed, while "W" and
                            // "S" are stored but do not set hadErrorThisRow.
                            var logType = messageType.ToUpperInvariant();
                            if (hasLogType)
                            {
                                dataRow["LOG_TYPE"] = logType;
                            }

                            if (logType == "E" || logType == "A")
                            {
                                hadErrorThisRow = true;
                            }
                        }
                        else if (hasLogType)
                        {
                            // The new text has no type, so the old LOG_TYPE is cleared instead of
                            // being left paired with a different message.
                            dataRow["LOG_TYPE"] = "";
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns true when LOG_TYPE is E, A or W, or when the LOG text starts with "error:" or
        /// "error " (or the Russian equivalents), compared case-insensitively. The bare localized
        /// generic error text returns false so it can still be replaced. Because the type is
        /// checked first, a generic text stored with LOG_TYPE "E" also returns true. Example:
        /// "Error: plant not found" with an empty type gives true; "Error" alone with an empty type
        /// gives false.
        /// </summary>
        private bool HasDetailedErrorInLog(DataRow dataRow)
        {
            if (dataRow == null || !dataTable.Columns.Contains("LOG"))
                return false;
            var txt = dataRow["LOG"]?.ToString()?.Trim() ?? "";
            if (string.IsNullOrEmpty(txt))
                return false;

            var typeStored = (
                dataTable.Columns.Contains("LOG_TYPE")
                    ? (dataRow["LOG_TYPE"]?.ToString() ?? "")
                    : ""
            )
                .Trim()
                .ToUpperInvariant();
            if (typeStored == "E" || typeStored == "A" || typeStored == "W")
                return true;

            // Both sides are trimmed, so "Error " typed with a trailing space still matches the
            // generic text.
            var plainGeneric = (Localization.Get("LogError") ?? "Error").Trim();
            if (txt == plainGeneric)
                return false;
            var tl = txt.ToLowerInvariant();
            if (
                tl.StartsWith("error:")
                || tl.StartsWith("error ")
                || tl.StartsWith("ошибка:")
                || tl.StartsWith("ошибка ")
            )
                return true;

            return false;
        }

        /// <summary>
        /// Writes the localized generic error and sets LOG_TYPE to "E", but only when LOG is empty
        /// or already holds that generic text. Once it runs, HasDetailedErrorInLog reports true for
        /// the row because of the "E" type.
        /// </summary>
        private void SetRowLogGenericErrorIfEmpty(DataRow dataRow, bool hasLogColumn)
        {
            if (!hasLogColumn || dataRow == null)
                return;
            if (HasDetailedErrorInLog(dataRow))
                return;
            var cur = dataRow["LOG"]?.ToString()?.Trim() ?? "";
            var generic = (Localization.Get("LogError") ?? "Error").Trim();
            // An empty localization falls back to "Error", so the row never receives an empty
            // error text.
            if (string.IsNullOrEmpty(generic))
                generic = "Error";
            if (string.IsNullOrEmpty(cur) || cur == generic)
            {
                dataRow["LOG"] = generic;
                if (dataTable != null && dataTable.Columns.Contains("LOG_TYPE"))
                    dataRow["LOG_TYPE"] = "E";
            }
        }

        /// <summary>
        /// Writes the error prefix plus detailedError with the given type, default "E", only when
        /// the row has no detailed error and LOG is empty or holds the generic text. Example:
        /// detailedError "timeout" with prefix "Error: " gives "Error: timeout".
        /// </summary>
        private void SetRowLogErrorIfEmpty(
            DataRow dataRow,
            bool hasLogColumn,
            string detailedError,
            string logType = "E"
        )
        {
            if (!hasLogColumn || dataRow == null || string.IsNullOrEmpty(detailedError))
                return;
            if (HasDetailedErrorInLog(dataRow))
                return;
            var cur = dataRow["LOG"]?.ToString()?.Trim() ?? "";
            var generic = Localization.Get("LogError") ?? "Error";
            if (!string.IsNullOrEmpty(cur) && cur != generic)
                return;
            dataRow["LOG"] =
                (Localization.Get("LogErrorPrefix") ?? "Error: ") + detailedError;
            if (dataTable != null && dataTable.Columns.Contains("LOG_TYPE"))
                dataRow["LOG_TYPE"] = logType;
        }

        /// <summary>
        /// Returns the current status bar text without changing the row. When the bar is empty it
        /// returns "" for a successful row and the localized generic error for a failed one.
        /// </summary>
        private string GetLogTextForRowFromSap(DataRow dataRow, bool hadErrorThisRow)
        {
            string raw, messageType;
            GetSapStatusBarMessageEx(out raw, out messageType);
            if (!string.IsNullOrWhiteSpace(raw))
                return raw;
            if (!hadErrorThisRow)
                return "";
            return Localization.Get("LogError") ?? "Error";
        }

        /// <summary>
        /// Formats seconds by magnitude. 42.35 gives "42.4 s", using the current culture's decimal
        /// separator. 125 gives "2 min 5 s". 3725 gives "1 h 2 min 5 s". From one minute up,
        /// fractional seconds are dropped.
        /// </summary>
        private string FormatDuration(double totalSeconds)
        {
            if (totalSeconds < 60)
            {
                return string.Format(
                    "{0:F1} {1}",
                    totalSeconds,
                    Localization.Get("UnitSec") ?? "s"
                );
            }
            var t = TimeSpan.FromSeconds(totalSeconds);
            if (totalSeconds < 3600)
            {
                return string.Format(
                    "{0} {1} {2} {3}",
                    (int)t.TotalMinutes,
                    Localization.Get("UnitMin") ?? "min",
                    t.Seconds,
                    Localization.Get("UnitSec") ?? "s"
                );
            }
            return string.Format(
                "{0} {1} {2} {3} {4} {5}",
                (int)t.TotalHours,
                Localization.Get("UnitHour") ?? "h",
                t.Minutes,
                Localization.Get("UnitMin") ?? "min",
                t.Seconds,
                Localization.Get("UnitSec") ?? "s"
            );
        }

        /// <summary>
        /// Appends one line prefixed with local time as [HH:mm:ss], then moves the caret to the end
        /// so the box scrolls to the newest entry. It touches the text box directly, so it belongs
        /// on the UI thread.
        /// </summary>
        private void AddLog(string message)
        {
            if (txtLog == null)
                return;
            message = message ?? "";
            var time = DateTime.Now.ToString("HH:mm:ss");
            txtLog.AppendText("[" + time + "] " + message + "\r\n");
            txtLog.SelectionStart = txtLog.Text.Length;
            txtLog.ScrollToCaret();
        }

        /// <summary>
        /// Always resets the SAP label to the red "not connected" text and the mapping label to its
        /// gray default, whatever the session state, then syncs the connect button.
        /// </summary>
        private void UpdateStatus()
        {
            if (lblSAPStatus != null)
            {
                lblSAPStatus.Text = Localization.Get("LblSAPNotConnected") ?? "";
                lblSAPStatus.ForeColor = System.Drawing.Color.Red;
            }
            if (lblMappingStatus != null)
            {
                lblMappingStatus.Text = Localization.Get("LblMapping") ?? "";
                lblMappingStatus.ForeColor = System.Drawing.Color.Gray;
            }
            UpdateConnectButtonState();
        }

        /// <summary>
        /// The button label and color follow IsSapLogicallyConnected: orange with "Disconnect" when
        /// connected, green with "Connect to SAP" otherwise.
        /// </summary>
        private void UpdateConnectButtonState()
        {
            if (btnConnect == null)
                return;
            if (IsSapLogicallyConnected)
            {
                btnConnect.Text =
                    " " + (Localization.Get("BtnDisconnect") ?? "Disconnect");
                StyleButton(
                    btnConnect,
                    System.Drawing.Color.FromArgb(255, 152, 0)
                );
            }
            else
            {
                btnConnect.Text =
                    " " + (Localization.Get("BtnConnect") ?? "Connect to SAP");
                StyleButton(
                    btnConnect,
                    System.Drawing.Color.FromArgb(40, 167, 69)
                );
            }
        }

        private string PromptForInput(
            string title,
            string promptText,
            string defaultValue = ""
        )
        {
            return ShowStyledTextPrompt(title, promptText, defaultValue, false);
        }

        private string PromptForPassword(string title, string promptText)
        {
            return ShowStyledTextPrompt(title, promptText, "", true);
        }

        /// <summary>
        /// Builds a modal prompt with a label and a single text box, masked when isPassword is
        /// true. It returns the entered text on OK and "" on cancel, so callers cannot tell a
        /// cancel from an empty entry.
        /// </summary>
        private string ShowStyledTextPrompt(
            string title,
            string promptText,
            string defaultValue,
            bool isPassword
        )
        {
            bool oldTop = TopMost;
            try
            {
                // The main form is restored and made topmost before the dialog opens, so the
                // dialog does not come up behind other windows or under a minimized owner.
                if (WindowState == FormWindowState.Minimized)
                    WindowState = FormWindowState.Normal;
                TopMost = true;
                BringToFront();
                Activate();

                Panel left;
                Button okButton;
                Button cancelButton;
                using (
                    var prompt = CreateUnifiedModalShell(
                        string.IsNullOrWhiteSpace(title) ? "Input" : title,
                        "OK",
                        DialogResult.OK,
                        Localization.Get("BtnCancel") ?? "Cancel",
                        DialogResult.Cancel,
                        out left,
                        out okButton,
                        out cancelButton
                    )
                )
                {
                    var lbl = new Label
                    {
                        AutoSize = false,
                        Text = promptText ?? string.Empty,
                        Location = new System.Drawing.Point(12, 10),
                        Size = new System.Drawing.Size(400, 26),
                        Font = new Font("Segoe UI", 9F, FontStyle.Regular),
                        ForeColor = System.Drawing.Color.FromArgb(35, 50, 70)
                    };
                    var input = new TextBox
                    {
                        Location = new System.Drawing.Point(12, 43),
                        Size = new System.Drawing.Size(400, 24),
                        Text = defaultValue ?? "",
                        UseSystemPasswordChar = isPassword
                    };

                    left.Controls.Add(lbl);
                    left.Controls.Add(input);

                    prompt.AcceptButton = okButton;
                    prompt.CancelButton = cancelButton;
                    // OK and Cancel are wired to Enter and Escape through AcceptButton and
                    // CancelButton. The dialog is positioned within the left panel before it is
                    // shown.
                    CenterDialogInLeftPanel(prompt);
                    return prompt.ShowDialog(this) == DialogResult.OK
                        ? input.Text
                        : "";
                }
            }
            finally
            {
                // The earlier TopMost value is restored on every exit path, and a failure while
                // restoring it is swallowed so the prompt's result still reaches the caller.
                try
                {
                    TopMost = oldTop;
                }
                catch
                { }
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
        }
        /// <summary>
        /// Asks first whether to save the current work, and stops if that check returns false. It
        /// then picks a project file and loads it with a confirmation message shown.
        /// </summary>
        private void btnLoadProject_Click(object sender, EventArgs e)
        {
            if (!ConfirmSaveCurrentWorkBeforeLoad())
            {
                return;
            }

            var openFileDialog = new OpenFileDialog
            {
                Filter = Localization.Get("DlgFilterProject"),
                Title = Localization.Get("DlgSelectProjectTitle"),
            };
            if (ShowFileDialogInLeftPanel(openFileDialog) == DialogResult.OK)
            {
                LoadProjectFromFile(openFileDialog.FileName, showMessage: true);
            }
        }
    }
}
