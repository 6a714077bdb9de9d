/*
 * On each tick while recording with a session, skips the tick if the session reports busy,
 * otherwise records changed fields and then checks for a screen change; all exceptions are
 * swallowed.
 */
using System;
using System.Windows.Forms;
using System.Net.Http;
using System.Text.Json;

namespace SAPMassUploader
{
    public partial class MainForm : Form
    {
        private void RecordTimer_Tick(object sender, EventArgs e)
        {
            if (!isRecording || sapSession == null) return;
            try
            {
                bool busy = true;
                // busy starts as true, so if reading Busy throws, this tick is skipped rather than
                // recording.
                try { busy = sapSession != null && (bool)sapSession.Busy; } catch { }
                if (busy) return;

                RecordChangedFields();
                CheckScreenChange();
            }
            catch { }
        }

    }
}
