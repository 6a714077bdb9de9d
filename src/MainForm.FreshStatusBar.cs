/*
 * Reads the SAP GUI main-window status bar and copies its message text and type into the LOG and
 * LOG_TYPE columns of rows in the shared data table. ReadFreshStatusBar does one read.
 * TryReadFreshStatusBarWithRetry wraps it with a short Busy wait and repeated attempts.
 * ShouldRefreshRowStatusFromFreshSbar decides whether an existing log may be replaced.
 * TryBackfillRowStatusFromSap uses that check, then overwrites the row and mirrors the result to
 * the Excel host, while TryCaptureStatusToRow writes without the check and flags error types.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using SAPMassUploader.ExcelHost;

namespace SAPMassUploader
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Each COM property read is wrapped so that a failing access leaves the out values null
        /// instead of throwing. Text falls back in order from Text to MessageText to Message, and
        /// the type is read regardless of which text source succeeded.
        /// </summary>
        private void ReadFreshStatusBar(out string sbText, out string sbType)
        {
            sbText = null;
            sbType = null;
            if (sapSession == null) return;
            // Do not reject when Busy is true here.
            try
            {
                dynamic sb = sapSession.FindById("wnd[0]/sbar");
                if (sb == null) return;

                try
                {
                    sbText = sb.Text?.ToString()?.Trim();
                }
                catch { }

                if (string.IsNullOrWhiteSpace(sbText))
                {
                    try
                    {
                        sbText = sb.MessageText?.ToString()?.Trim();
                    }
                    catch { }
                }

                if (string.IsNullOrWhiteSpace(sbText))
                {
                    try
                    {
                        sbText = sb.Message?.ToString()?.Trim();
                    }
                    catch { }
                }

                try
                {
                    sbType = sb.MessageType?.ToString()?.Trim();
                }
                catch { }
            }
            catch { }
        }
        
        private bool TryReadFreshStatusBarWithRetry(out string sbText, out string sbType, int tryCount = 2, int delayMs = 4)
        {
            sbText = null;
            sbType = null;
            if (sapSession == null) return false;

            for (int attempt = 0; attempt < tryCount; attempt++)
            {
                try
                {
                    int wait = 0;
                    // Waits at most four 1 ms sleeps while the session reports Busy, then reads
                    // anyway. For example, with tryCount 2 and delayMs 4 there are up to two reads
                    // with one 4 ms pause between them and none after the last.
                    while (wait < 4 && sapSession.Busy)
                    {
                        System.Threading.Thread.Sleep(1);
                        wait++;
                    }
                }
                catch { }

                ReadFreshStatusBar(out sbText, out sbType);
                if (!string.IsNullOrWhiteSpace(sbText)) return true;

                if (attempt < tryCount - 1)
                    System.Threading.Thread.Sleep(delayMs);
            }

            return false;
        }

        private bool ShouldRefreshRowStatusFromFreshSbar(DataRow row)
        {
            if (row == null) return false;

            string currentLog = row["LOG"]?.ToString()?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(currentLog)) return true;

            string currentType = dataTable != null && dataTable.Columns.Contains("LOG_TYPE")
                ? (row["LOG_TYPE"]?.ToString() ?? "").Trim().ToUpperInvariant()
                : "";

            // Keep detailed error/warning text; do not overwrite with generic bar text.
            if (currentType == "E" || currentType == "A" || currentType == "W") return false;
            if (HasDetailedErrorInLog(row)) return false;

            // For generic/no-error texts, sync from sbar to avoid stale "OK/Success/Успешно" mismatch.
            if (currentType == "S" || currentType == "I") return true;

            // A log reaching this point is replaceable only if it equals the localized success
            // label ("OK" when the lookup returns null) or one of the fixed success words; any
            // other text is kept.
            string successLabel = (Localization.Get("LogSuccess") ?? "OK").Trim();
            if (string.Equals(currentLog, successLabel, StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(currentLog, "Success", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(currentLog, "OK", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(currentLog, "Успешно", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private bool TryBackfillRowStatusFromSap(int rowIndex, bool hasLogTypeColumn, int attempts = 4, int delayMs = 20)
        {
            // Returning true means nothing is left to do, either because the row is out of range
            // or because it needs no refresh. Returning false means the bar was unreadable or its
            // text already matches the log ignoring case, so nothing was written.
            if (rowIndex < 0 || dataTable == null || rowIndex >= dataTable.Rows.Count) return true;
            DataRow dr = dataTable.Rows[rowIndex];

            if (!ShouldRefreshRowStatusFromFreshSbar(dr)) return true;

            string currentLog = dr["LOG"]?.ToString()?.Trim() ?? "";
            if (!TryReadFreshStatusBarWithRetry(out string sbText, out string sbType, attempts, delayMs)) return false;

            sbText = sbText?.Trim();
            if (string.IsNullOrWhiteSpace(sbText)) return false;

            if (string.Equals(sbText, currentLog, StringComparison.OrdinalIgnoreCase)) return false;

            dr["LOG"] = sbText;
            // The type is stored as read, not upper-cased as in TryCaptureStatusToRow.
            if (hasLogTypeColumn) dr["LOG_TYPE"] = sbType ?? "";
            try
            {
                // Excel write failures are swallowed, so the table update still counts as success.
                oleExcelHost?.WriteLogCell(rowIndex, sbText, sbType ?? "");
            }
            catch
            {
            }

            return true;
        }
        
        private bool TryCaptureStatusToRow(DataRow row, bool hasLogTypeColumn, ref bool hadErrorThisRow, int tryCount = 5, int delayMs = 12)
        {
            if (row == null) return false;
            if (!TryReadFreshStatusBarWithRetry(out string sbText, out string sbType, tryCount, delayMs)) return false;
            if (string.IsNullOrWhiteSpace(sbText)) return false;
            row["LOG"] = sbText;
            if (hasLogTypeColumn)
            {
                // Upper-cases the type, and E or A sets hadErrorThisRow, which this method never
                // clears. Without a LOG_TYPE column the flag is not touched.
                string st = (sbType ?? "").Trim().ToUpperInvariant();
                row["LOG_TYPE"] = st;
                if (st == "E" || st == "A") hadErrorThisRow = true;
            }
            return true;
        }
    }
}
