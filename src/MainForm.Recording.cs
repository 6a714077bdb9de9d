/*
 * Records SAP GUI actions for a given transaction code, driving the SAP session through late-bound
 * COM calls. StartRecordingWithTransaction seeds the recorded list with the steps that open the
 * transaction, performs those steps live and waits for SAP to finish. It then takes an initial
 * screen snapshot and starts a 150 ms timer whose RecordTimer_Tick handler does the ongoing
 * capture. StopRecording stops that timer and moves the captured list into the editable actions
 * shown in the grid. The isRecording flag, recordActions and recordSnapshot are shared between the
 * two methods and the tick handler.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SAPMassUploader
{
    public partial class MainForm : Form
    {
        private void StartRecordingWithTransaction(string transactionCode)
        {
            try
            {
                // A null code becomes an empty string, then it is trimmed and upper-cased. The
                // live command further down uses the raw argument, so a null code sends just "/n".
                _recordingTransactionCode = (transactionCode ?? "").Trim().ToUpperInvariant();
                _recordingStartTime = DateTime.Now;

                // Both collections are emptied first so nothing from an earlier session leaks into
                // this one.
                recordActions.Clear();
                recordSnapshot.Clear();

                // Force SAP window to be visible and foreground
                System.Windows.Forms.Timer foregroundTimer = new System.Windows.Forms.Timer();
                foregroundTimer.Interval = 150;
                // WinForms timers only tick when the message loop runs, so both foreground calls
                // happen after this method returns. Each timer stops and disposes itself, so it
                // fires once.
                foregroundTimer.Tick += (s, ev) => { foregroundTimer.Stop(); foregroundTimer.Dispose(); BringSapWindowToForeground(); };
                foregroundTimer.Start();

                System.Windows.Forms.Timer foregroundRetryTimer = new System.Windows.Forms.Timer();
                foregroundRetryTimer.Interval = 400;
                // This later retry is skipped if recording failed to start (isRecording false) or
                // the form is gone.
                foregroundRetryTimer.Tick += (s, ev) => { foregroundRetryTimer.Stop(); foregroundRetryTimer.Dispose(); if (isRecording && !this.IsDisposed) BringSapWindowToForeground(); };
                foregroundRetryTimer.Start();

                string command = "/n" + transactionCode;
                // These three seeded actions let a replay reopen the transaction: maximize the
                // main window, type the code into the command field, then press Enter (virtual key
                // 0).
                recordActions.Add(new VBSAction { Type = "maximize", ElementId = "wnd[0]", Value = "", Enabled = true, UseDefault = false, Timestamp = DateTime.Now });
                recordActions.Add(new VBSAction { Type = "set_value", ElementId = "wnd[0]/tbar[0]/okcd", Value = NormalizeTransactionCodeForStorage(transactionCode), Enabled = true, UseDefault = false, Timestamp = DateTime.Now });
                recordActions.Add(new VBSAction { Type = "send_key", ElementId = "wnd[0]", Value = "0", Enabled = true, UseDefault = false, Timestamp = DateTime.Now });
                
                // Use C# to directly find and maximize main window
                try
                {
                    // The session is late-bound, so every SAP call goes through reflection on the
                    // COM object.
                    object mainWindow = sapSession.GetType().InvokeMember("FindById", System.Reflection.BindingFlags.InvokeMethod, null, sapSession, new object[] { "wnd[0]" });
                    if (mainWindow != null)
                    {
                        mainWindow.GetType().InvokeMember("Maximize", System.Reflection.BindingFlags.InvokeMethod, null, mainWindow, null);
                    }
                    
                    // Also fill the okcd field
                    System.Threading.Thread.Sleep(20);
                    
                    object okcdField = sapSession.GetType().InvokeMember("FindById", System.Reflection.BindingFlags.InvokeMethod, null, sapSession, new object[] { "wnd[0]/tbar[0]/okcd" });
                    if (okcdField != null)
                    {
                        // The live command carries the "/n" prefix, while the recorded step stores
                        // the code through NormalizeTransactionCodeForStorage.
                        okcdField.GetType().InvokeMember("Text", System.Reflection.BindingFlags.SetProperty, null, okcdField, new object[] { command });
                    }
                    
                    // Send Enter key after a brief delay
                    System.Threading.Thread.Sleep(10);
                    
                    mainWindow = sapSession.GetType().InvokeMember("FindById", System.Reflection.BindingFlags.InvokeMethod, null, sapSession, new object[] { "wnd[0]" });
                    if (mainWindow != null)
                    {
                        mainWindow.GetType().InvokeMember("SendVKey", System.Reflection.BindingFlags.InvokeMethod, null, mainWindow, new object[] { 0 });
                    }
                    
                    // Wait for transaction to load
                    for (int i = 0; i < 60; i++)
                    {
                        // The wait is at most 60 polls of 25 ms, about 1.5 s. A failed Busy read
                        // is ignored and polling continues.
                        try
                        {
                            // Check if session is not busy
                            if (sapSession != null && !Convert.ToBoolean(sapSession.GetType().InvokeMember("Busy", System.Reflection.BindingFlags.GetProperty, null, sapSession, null)))
                                break;
                        }
                        catch { }
                        System.Threading.Thread.Sleep(25);
                    }
                    
                    // Additional wait for screen to fully render
                    System.Threading.Thread.Sleep(50);
                    
                    // Ensure window is visible and bring to front
                    BringSapWindowToForeground();
                }
                catch (Exception ex)
                {
                    // Errors here are only logged. Recording still starts, with the seeded actions
                    // already in place.
                    AddLog(Localization.Get("LogError", ex.Message));
                }

                isRecording = true;
                if (btnStartRecordingTab != null) btnStartRecordingTab.Visible = false;
                // Reset to empty, -1 and MinValue so the tick handler has no stale screen state to
                // compare against.
                _lastRecordTransaction = "";
                _lastRecordScreen = -1;
                _lastRecordTitle = "";
                _lastRecordedSendKey0Time = DateTime.MinValue;

                TakeRecordSnapshot(true);
                // The search for "txt" also matches "ctxt". If fewer than two field keys were
                // captured (for example, one txt field gives a count of 1), the screen is assumed
                // not ready: wait 150 ms and snapshot again.
                if (recordSnapshot.Count(k => k.Key.IndexOf("ctxt", StringComparison.OrdinalIgnoreCase) >= 0 || k.Key.IndexOf("txt", StringComparison.OrdinalIgnoreCase) >= 0 || k.Key.IndexOf("chk", StringComparison.OrdinalIgnoreCase) >= 0) < 2)
                {
                    Thread.Sleep(150);
                    TakeRecordSnapshot(true);
                }
                
                recordTimer = new System.Windows.Forms.Timer();
                recordTimer.Interval = 150;
                recordTimer.Tick += RecordTimer_Tick;
                recordTimer.Start();
                AddLog(Localization.Get("LogRecordingStarted"));
            }
            catch (Exception ex)
            {
                // Restores the idle state so the start button reappears.
                isRecording = false;
                if (btnStartRecordingTab != null) btnStartRecordingTab.Visible = true;
                AddLog(Localization.Get("LogError", ex.Message));
            }
        }

        private void StopRecording()
        {
            // The timer is disposed and nulled first so no further ticks add actions.
            if (recordTimer != null)
            {
                recordTimer.Stop();
                recordTimer.Dispose();
                recordTimer = null;
            }
            isRecording = false;
            if (btnStartRecordingTab != null) btnStartRecordingTab.Visible = true;
            // A new list is built before the clear, so clearing recordActions leaves the saved
            // actions intact.
            actions = new List<VBSAction>(recordActions);
            recordActions.Clear();
            recordSnapshot.Clear();
            LoadActionsToGrid();
            AddLog(Localization.Get("LogRecordingStopped", actions.Count));
            ReleaseScriptingQuietly();
            if (tabControl != null && tabPageProcess != null)
                tabControl.SelectedTab = tabPageProcess;
            BringAppToForeground();
        }
    }
}
