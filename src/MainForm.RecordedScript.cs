using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using SAPMassUploader.ExcelHost;


namespace SAPMassUploader
{
    /// <summary>
    /// Главная форма приложения SAP Mass Uploader.
    /// Управляет загрузкой данных из Excel с помощью VBS-скриптов.
    /// </summary>
    public partial class MainForm : Form
    {
        private static string NormalizeTransactionCode(string tx)
        {
            if (string.IsNullOrWhiteSpace(tx))
            {
                return "";
            }

            // Examples: " /nff4 " -> "FF4", "//FF4" -> "FF4", "/n" -> "". "/N" is stripped before
            // other slashes, so "/N/FF4" -> "FF4".
            var normalized = tx.Trim().ToUpperInvariant();

            // Remove optional "/n" prefix from old/new command field formats.
            if (normalized.StartsWith("/N", StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized.Substring(2).Trim();
            }

            // Remove any leading slashes (for example "/FF4" -> "FF4").
            if (normalized.StartsWith("/", StringComparison.Ordinal))
            {
                normalized = normalized.TrimStart('/').Trim();
            }

            return normalized;
        }

        private void RecorderCheckTimer_Tick(object sender, EventArgs e)
        {
            // Once the script is loaded, the timer stops itself on the next tick.
            if (_recorderScriptLoaded)
            {
                StopRecorderCheckTimer();
                return;
            }
            // The recorder exited without a loaded script, so the wait form stays up until the
            // file is loaded.
            if (_recorderProcess == null || _recorderProcess.HasExited)
            {
                if (!_recorderScriptLoaded) ShowVbsWaitForm();
                BringAppToForeground();
                StopRecorderCheckTimer();
                return;
            }

            // Skip TX check for first 2s so transient focus (tcode line) doesn't cause false "left app"
            if ((DateTime.Now - _recorderStartTime).TotalSeconds < 2)
            {
                return;
            }

            // Validate: close the tracker process only when the session is back in SESSION_MANAGER/S000
            if (string.IsNullOrEmpty(_recorderTransactionCode))
            {
                return;
            }

            try
            {
                if (sapSession == null)
                {
                    return;
                }

                dynamic session = sapSession;
                // Info is read through late binding; a missing Info yields "", which counts as the
                // session having closed.
                string info = (session?.Info == null) ? "" : (session.Info.Transaction ?? "").ToString().Trim();
                string sessionTx = NormalizeTransactionCode(info);

                // Only close tracker when user returned to SESSION_MANAGER/S000 (script finished)
                // or when TX is empty (session closed / user closed recorder from within SAP).
                if (!(string.IsNullOrEmpty(sessionTx) ||
                    sessionTx.Equals("SESSION_MANAGER", StringComparison.OrdinalIgnoreCase) ||
                    sessionTx.Equals("S000", StringComparison.OrdinalIgnoreCase)))
                {
                    _recorderTxMismatchCount = 0;
                    return;
                }

                // Second check: close only when the main window also shows Easy Access
                string statusBarText = "";
                try
                {
                    var wnd = session.FindById("wnd[0]");
                    statusBarText = (wnd?.Text ?? "").ToString().Trim();
                }
                catch { }

                // Only these title fragments count as the main menu; with any other SAP UI
                // language this path never closes the recorder.
                bool isMainMenu = !string.IsNullOrEmpty(statusBarText) && (
                    statusBarText.IndexOf("Easy Access", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    statusBarText.IndexOf("Легкий доступ", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    statusBarText.IndexOf("Hauptmenü", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    statusBarText.IndexOf("Main Menu", StringComparison.OrdinalIgnoreCase) >= 0);

                if (!isMainMenu)
                {
                    _recorderTxMismatchCount = 0;
                    return;
                }

                // Require two consecutive ticks back in the main menu,
                // so transient focus/loading doesn't close the recorder.
                _recorderTxMismatchCount++;
                // Despite its name, the counter counts consecutive ticks in the main menu; every
                // other outcome resets it to 0.
                if (_recorderTxMismatchCount >= 2)
                {
                    if (!_recorderScriptLoaded)
                    {
                        ShowVbsWaitForm();
                    }
                    BringAppToForeground();
                    StopRecorderCheckTimer();
                    // Runs off the UI thread so the tick returns at once; the timer is already
                    // stopped, so only one delayed kill is ever queued. If
                    // LoadRecordedScriptFromFile clears _recorderProcess before the delay ends,
                    // the kill is skipped.
                    Task.Run(() =>
                    {
                        System.Threading.Thread.Sleep(RecorderKillDelayMs);
                        try
                        {
                            if (_recorderProcess != null && !_recorderProcess.HasExited)
                            {
                                _recorderProcess.Kill();
                            }
                        }
                        catch { }
                    });
                }
            }
            catch
            {
                // Any COM failure breaks the streak, so two clean main-menu ticks are needed
                // again.
                _recorderTxMismatchCount = 0;
            }
        }

        private void ShowVbsWaitForm()
        {
            try
            {
                // Skips showing an owned window on a closed form or one whose handle does not
                // exist yet.
                if (this.IsDisposed || !this.IsHandleCreated)
                {
                    return;
                }
                // One instance is reused; it is recreated only after disposal.
                if (_vbsWaitForm == null || _vbsWaitForm.IsDisposed)
                {
                    _vbsWaitForm = new VbsWaitForm();
                }

                _vbsWaitForm.SetMessage(Localization.Get("MsgVbsWaitForm"));

                _vbsWaitForm.Owner = this;
                _vbsWaitForm.StartPosition = FormStartPosition.CenterParent;

                if (!_vbsWaitForm.Visible)
                {
                    _vbsWaitForm.Show();
                }
            }
            catch
            {
            }
        }

        private void HideVbsWaitForm()
        {
            try
            {
                if (_vbsWaitForm != null && !_vbsWaitForm.IsDisposed)
                {
                    _vbsWaitForm.Close();
                    // Cleared so the next ShowVbsWaitForm builds a new form.
                    _vbsWaitForm = null;
                }
            }
            catch
            {
            }
        }

        private void StopRecorderCheckTimer()
        {
            if (_recorderCheckTimer != null)
            {
                _recorderCheckTimer.Stop();
                _recorderCheckTimer.Dispose();
                // Nulling makes repeated stops and later ticks no-ops.
                _recorderCheckTimer = null;
            }
        }

        /// <summary>
        /// После записи с трекером загружает сохранённый скрипт в действия и показывает вкладку «Процесс».
        /// </summary>
        private void LoadRecordedScriptFromFile(string path)
        {
            // Set first, so any tick still queued stops the timer instead of showing the wait form
            // again.
            _recorderScriptLoaded = true;
            HideVbsWaitForm();
            StopRecorderCheckTimer();
            // Clearing the reference here is what cancels a pending delayed kill, because that
            // task only kills a non-null process.
            _recorderProcess = null;

            try
            {
                AddLog(Localization.Get("LogLoadingRecordedScript"));
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    AddLog(Localization.Get("LogRecordingFileNotFound", path ?? ""));
                    return;
                }
                var fi = new System.IO.FileInfo(path);
                if (fi.Length == 0)
                {
                    AddLog(Localization.Get("LogRecorderNoData"));
                    return;
                }
                var loaded = VBSParser.ParseVBS(path);
                // При записи записывается 0 перед set окна транзакции; при воспроизведении это сбрасывает введённое поле — убираем после set.
                NormalizeTransactionActionsForStorage(loaded);

                var duration = (DateTime.Now - _recorderStartTime).TotalSeconds;
                // Only an empty script under 4 s is rejected; an empty one after that replaces the
                // actions with an empty list.
                if (loaded.Count == 0 && duration < 4)
                {
                    AddLog(Localization.Get("LogRecorderExitedTooFast"));
                    return;
                }

                actions = loaded;

                // Transaction under Latin only (no accent/translit in Cyrillic keyboard layout): explicit tcode block + okcd, then 0.
                var trimmedTx = (_recorderTransactionCode ?? "").Trim().ToUpperInvariant();
                // Rebuilds the script head as maximize, okcd = tcode, Enter. Example: tcode "ff4"
                // and recorded [maximize, set okcd, send_key 0, A, B] give skipCount 3 and
                // [maximize, set okcd "FF4", send_key 0, A, B]. A leading send_key 0 without an
                // okcd set before it is kept.
                if (!string.IsNullOrEmpty(trimmedTx) && IsTransactionLatinOnly(trimmedTx))
                {
                    var skipCount = 0;
                    if (actions.Count > 0 && string.Equals(actions[0].Type, "maximize", StringComparison.OrdinalIgnoreCase))
                        skipCount = 1;
                    if (actions.Count > skipCount && string.Equals(actions[skipCount].Type, "set_value", StringComparison.OrdinalIgnoreCase) &&
                        (actions[skipCount].ElementId ?? "").IndexOf("tbar[0]/okcd", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        skipCount++;
                        if (actions.Count > skipCount && string.Equals(actions[skipCount].Type, "send_key", StringComparison.OrdinalIgnoreCase) &&
                            string.Equals((actions[skipCount].Value ?? "").Trim(), "0", StringComparison.OrdinalIgnoreCase))
                            skipCount++;
                    }
                    var rest = actions.Skip(skipCount).ToList();
                    actions = new List<VBSAction>
                    {
                        new VBSAction { Type = "maximize", ElementId = "wnd[0]", Value = "", Enabled = true, UseDefault = false, Timestamp = DateTime.Now },
                        new VBSAction { Type = "set_value", ElementId = "wnd[0]/tbar[0]/okcd", Value = trimmedTx, Enabled = true, UseDefault = false, Timestamp = DateTime.Now },
                        new VBSAction { Type = "send_key", ElementId = "wnd[0]", Value = "0", Enabled = true, UseDefault = false, Timestamp = DateTime.Now }
                    };
                    actions.AddRange(rest);
                    AddLog(Localization.Get("LogTransactionAddedToScript", trimmedTx));
                }

                // Import after recording should behave like loading a saved script for the first time.
                // Only reset in-memory mapping state here; importer will set data/config paths explicitly.
                ClearDataTableColumnsAndMapping();

                LoadActionsToGrid();
                oleExcelHost?.EnsureLogColumn();
                // Switch only the left tab (process/transactions) to the Process tab with the loaded script.
                // Right-side tabs (Test Mode) must not change as a result of finishing a recording.
                if (tabControl != null && tabPageProcess != null)
                {
                    tabControl.SelectedTab = tabPageProcess;
                }
                BringAppToForeground();
                AddLog(Localization.Get("LogScriptLoadedFromTracker", actions.Count));
            }
            catch (Exception ex)
            {
                AddLog(Localization.Get("LogErrorLoadingRecording", ex.Message));
            }
            finally
            {
                // Runs on every early return as well as on success and failure.
                ReleaseScriptingQuietly();
            }
        }
    }
}
