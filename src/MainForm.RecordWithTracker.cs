/*
 * Runs the record action: it checks the transaction code, makes sure a usable SAP session exists,
 * and optionally saves and then clears the current project. It then finds Recorder.exe and moves
 * the SAP session to the transaction. Recorder is started with the connection and session numbers,
 * and a background task copies its stdout into a timestamped temporary .vbs file. When the process
 * ends and no stop was requested, that file is loaded on the UI thread through BeginInvoke. The
 * _recorder* fields are shared with RecorderCheckTimer_Tick, which starts polling at
 * RecorderCheckIntervalMs once the process is running.
 */
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SAPMassUploader
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// 录制 SAP 操作（运行 recorder.exe 录制当前 SAP 事务的操作脚本）
        /// Recorder.exe 参数（与 vbs 一致）：ConnID 连接号，SessID 会话号，FileType VBS 输出。Recorder 输出到 stdout，我们读取后写入临时文件再加载生成脚本页面。
        /// 若无有效会话则重新检查会话，仍无则弹出提示。
        /// </summary>
        private void btnRecordWithTracker_Click(object sender, EventArgs e)
        {
            // === 输入规则一致的检查（必填 + 仅拉丁字符）===
            var tcodeText = (txtRecordTransaction?.Text ?? "").Trim().ToUpperInvariant();
            // The text is trimmed and uppercased first, so input made only of spaces counts as
            // empty and stops here before any session work.
            if (string.IsNullOrEmpty(tcodeText))
            {
                ShowOwnedMessageBox(Localization.Get("MsgTransactionRequired"), Localization.Get("MsgAttention"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtRecordTransaction?.Focus();
                return;
            }
            // The Latin-only check sees the uppercased text, not what the user typed.
            if (!IsTransactionLatinOnly(tcodeText))
            {
                ShowOwnedMessageBox(Localization.Get("MsgTransactionEnglishOnly"), Localization.Get("MsgError"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                txtRecordTransaction?.Focus();
                return;
            }

            // The session is checked before the save prompt, so a cancelled session pick leaves
            // the current project untouched.
            if (!EnsureSessionReadyForExecution(requireSessionPickWhenMultiple: true))
                return;

            // 需要则询问是否保存并清空，再执行录制
            if (HasLeftBlockData())
            {
                // Answering No skips saving but still clears the project; a failed or cancelled
                // save aborts with the data intact.
                if (ShowExitConfirmDialog(Localization.Get("MsgSaveProjectPrompt"), Localization.Get("DlgSaveProjectTitle")) == DialogResult.Yes)
                {
                    if (!SaveProjectWithDialog()) return;
                }
                ClearAllAndLeftBlock();
            }

            // The lookup order is the bundled ScriptingTracker folder, then the RecorderPath app
            // setting, then a file dialog.
            string? recorderPath = Path.Combine(Application.StartupPath, "ScriptingTracker", "Recorder.exe");
            if (!File.Exists(recorderPath))
                recorderPath = (ConfigurationManager.AppSettings["RecorderPath"] ?? "").Trim();

            // A missing setting and a setting that points to a deleted file both lead to the
            // dialog.
            if (string.IsNullOrEmpty(recorderPath) || !File.Exists(recorderPath))
            {
                using var ofd = new OpenFileDialog();
                ofd.Filter = Localization.Get("DlgFilterRecorder");
                ofd.Title = Localization.Get("DlgRecorderPathTitle");
                ofd.FileName = "Recorder.exe";
                if (ShowFileDialogInLeftPanel(ofd) != DialogResult.OK)
                    return;
                recorderPath = ofd.FileName;
                try
                {
                    // The chosen path is written to the exe config so later runs find it through
                    // the app setting; if saving fails, the path applies to this run only.
                    var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                    if (config.AppSettings.Settings["RecorderPath"] == null)
                        config.AppSettings.Settings.Add("RecorderPath", recorderPath);
                    else
                        config.AppSettings.Settings["RecorderPath"].Value = recorderPath;
                    config.Save(ConfigurationSaveMode.Modified);
                }
                catch { /* 仅本次有效 */ }
            }

            // tcodeText 已在函数开头赋值
            _recorderTransactionCode = tcodeText ?? "";
            _recorderTxMismatchCount = 0;

            // The name has one-second resolution, so it is distinct for each second a recording
            // starts.
            _recorderTempFile = Path.Combine(Path.GetTempPath(), "SAPMassUploader_recorded_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".vbs");

            var recorderDir = Path.GetDirectoryName(recorderPath);
            // This second check covers the case where the earlier readiness check passed but the
            // session or connection field is still null.
            if (sapSession == null || sapConnection == null)
            {
                AddLog(Localization.Get("LogSessionInvalid"));
                if (!EnsureSessionReadyForExecution(requireSessionPickWhenMultiple: true) || sapSession == null || sapConnection == null)
                {
                    ShowOwnedMessageBox(Localization.Get("MsgNoSessions"), Localization.Get("MsgNoSessionsTitle"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // 弹窗期间用户可能已登录出新会话：重新同步状态栏
                UpdateStatusFromSession();
            }

            // Both numbers stay 0 when no recorder session is resolved and the Id casts fail.
            int connId = 0, sessId = 0;
            // 优先用已解析的录制会话索引
            if (_currentRecorderSession != null)
            {
                connId = _currentRecorderSession.ConnectionIndex;
                sessId = _currentRecorderSession.SessionIndex;
            }
            else
            {
                // Each cast has its own try, so a failure on one Id keeps the other value.
                try { connId = (int)sapConnection.Id; } catch { }
                try { sessId = (int)sapSession.Id; } catch { }
            }
            AddLog(Localization.Get("LogRecorderStart", connId, sessId));

            try
            {
                if (!string.IsNullOrEmpty(_recorderTransactionCode))
                {
                    // The /n prefix in the SAP command field ends the current transaction and
                    // opens the named one; for example, VA01 becomes /nVA01.
                    var okcd = "/n" + _recorderTransactionCode;
                    try
                    {
                        dynamic? mainWnd = sapSession.FindById("wnd[0]");
                        if (mainWnd != null)
                            mainWnd.Maximize();
                        System.Threading.Thread.Sleep(20);
                        dynamic? cmd = sapSession.FindById("wnd[0]/tbar[0]/okcd");
                        if (cmd != null)
                            cmd.Text = okcd;
                        System.Threading.Thread.Sleep(10);
                        // The main window is looked up again before Enter (VKey 0) is sent.
                        mainWnd = sapSession.FindById("wnd[0]");
                        if (mainWnd != null)
                            mainWnd.SendVKey(0);
                        // Busy is polled up to 60 times at 25 ms, so at most about 1.5 s, followed
                        // by a fixed 150 ms; errors reading Busy just continue the loop.
                        for (int i = 0; i < 60; i++)
                        {
                            try
                            {
                                if (sapSession != null && !(bool)sapSession.Busy) break;
                            }
                            catch { }
                            System.Threading.Thread.Sleep(25);
                        }
                        System.Threading.Thread.Sleep(150);
                    }
                    catch (Exception ex) 
                    { 
                        // Navigation failures are only logged, and recording still starts on
                        // whatever screen is open.
                        AddLog(Localization.Get("LogErrorTransactionNavigation", ex.Message));
                    }
                }

                // This one-shot timer stops and disposes itself on its first tick, so the SAP
                // window is raised once, 150 ms later.
                var bringToForegroundTimer = new System.Windows.Forms.Timer { Interval = 150 };
                bringToForegroundTimer.Tick += (s, ev) =>
                {
                    bringToForegroundTimer.Stop();
                    bringToForegroundTimer.Dispose();
                    BringSapWindowToForeground();
                };
                bringToForegroundTimer.Start();

                // Its tick only raises the SAP window again after RecorderKillDelayMs, and does
                // nothing if the form is disposed.
                var recorderKillTimer = new System.Windows.Forms.Timer { Interval = RecorderKillDelayMs };
                recorderKillTimer.Tick += (s, ev) =>
                {
                    recorderKillTimer.Stop();
                    recorderKillTimer.Dispose();
                    if (!this.IsDisposed) BringSapWindowToForeground();
                };
                recorderKillTimer.Start();

                // Stdout is redirected so the generated script can be captured; with connId 0 and
                // sessId 1, the arguments are "ConnID:0 SessID:1 FileType:VBS".
                var startInfo = new ProcessStartInfo
                {
                    FileName = recorderPath,
                    Arguments = "ConnID:" + connId + " SessID:" + sessId + " FileType:VBS",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    WorkingDirectory = string.IsNullOrEmpty(recorderDir) ? Environment.CurrentDirectory : recorderDir
                };
                _recorderProcess = Process.Start(startInfo);
                // A null process returns here, but both timers above are already running and will
                // still fire.
                if (_recorderProcess == null)
                {
                    AddLog(Localization.Get("LogRecorderStartFailed"));
                    return;
                }
                // These fields are reset only after the process exists, for the check timer and
                // the background task to read.
                _recorderStopRequested = false;
                _recorderStartTime = DateTime.Now;
                _recorderScriptLoaded = false;
                AddLog(Localization.Get("LogRecordingStartedTracker"));

                // Locals pin this run's path and process, so the task is unaffected if a later
                // recording replaces the fields.
                var pathToLoad = _recorderTempFile;
                var recorderProcessSnapshot = _recorderProcess;
                Task.Run(() =>
                {
                    try
                    {
                        // A stop before the task starts copies nothing, and the finally block then
                        // skips the load.
                        if (_recorderStopRequested || recorderProcessSnapshot == null) return;
                        // Code page 866 is tried first, with windows-1251 as the fallback; the
                        // reader's BOM detection still overrides either one.
                        Encoding? recorderEncoding = null;
                        try
                        {
                            // CP866 (DOS) console code page
                            recorderEncoding = Encoding.GetEncoding(866);
                        }
                        catch
                        {
                            // Some environments may restrict code pages; fallback to Windows-1251
                            recorderEncoding = Encoding.GetEncoding("windows-1251");
                        }
                        // Output is decoded and rewritten as UTF-8 until end of stream, which
                        // comes when Recorder closes stdout, so WaitForExit normally returns soon
                        // after.
                        using (var reader = new StreamReader(recorderProcessSnapshot.StandardOutput.BaseStream, recorderEncoding, true))
                        using (var writer = new StreamWriter(pathToLoad, false, Encoding.UTF8))
                        {
                            char[] buffer = new char[4096];
                            int read;
                            while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
                                writer.Write(buffer, 0, read);
                        }
                        recorderProcessSnapshot.WaitForExit();
                    }
                    catch (Exception ex)
                    {
                        // This runs on the background task, and any failure while logging is
                        // ignored.
                        try { AddLog(Localization.Get("LogRecorderFinished", ex.Message ?? "")); } catch { }
                    }
                    finally
                    {
                        try
                        {
                            // The load also runs after a copy error, so the file may be partial or
                            // missing; it is skipped if a stop was requested or the form is
                            // closing.
                            if (!_recorderStopRequested && !this.IsDisposed && !this.Disposing)
                            {
                                this.BeginInvoke(new Action(() => LoadRecordedScriptFromFile(pathToLoad)));
                            }
                        }
                        catch { /* 表单已关闭等情况，忽略 */ }
                    }
                });

                // Each recording creates a new check timer and assigns it to the field.
                _recorderCheckTimer = new System.Windows.Forms.Timer();
                _recorderCheckTimer.Interval = RecorderCheckIntervalMs;
                _recorderCheckTimer.Tick += RecorderCheckTimer_Tick;
                _recorderCheckTimer.Start();
                // The window is raised immediately, in addition to the two delayed timer ticks.
                BringSapWindowToForeground();
            }
            catch (Exception ex)
            {
                // Errors from timer setup or Process.Start land here and are logged and shown;
                // timers already started keep running.
                AddLog(Localization.Get("LogRecorderStartError", ex.Message));
                ShowOwnedMessageBox(ex.Message, Localization.Get("MsgError"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
