/*
 * Reads a tab-separated batch input recording and turns its field rows into VBSAction steps of
 * script type TRANSACTION. DetectScriptType only checks whether any line looks like such a
 * recording. ParseBatchInput walks the lines in order, keeping the transaction code, the current
 * screen name and a running screen count, and each field row copies the screen name and count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SAPMassUploader
{
    /// <summary>
    /// Batch input: запись транзакции SHDB, экспортированная в текст (колонки BDCDATA
    /// PROGRAM, DYNPRO, DYNBEGIN, FNAM, FVAL через табуляцию; строка с DYNBEGIN = "T" несёт код транзакции).
    /// </summary>
    public static class BatchInputParser
    {
        /// <summary>"TRANSACTION" для записи batch input, иначе "GUI" (скрипт SAP GUI Scripting).</summary>
        public static string DetectScriptType(string path)
        {
            // ReadLines streams the file, so the scan stops at the first matching line; an empty
            // file or one with no match gives GUI.
            foreach (string line in File.ReadLines(path, Encoding.Default))
            {
                string[] cols = line.Split('\t');
                // Four columns are required before IsHeader or cols[2] is read, so short lines are
                // skipped instead of being indexed past their end.
                if (cols.Length >= 4 && (IsHeader(cols) || cols[2].Trim() == "T" || cols[2].Trim() == "X"))
                    return "TRANSACTION";
            }
            return "GUI";
        }

        public static List<VBSAction> ParseBatchInput(string path)
        {
            try
            {
                var result = new List<VBSAction>();
                string transaction = "";
                string dynpro = "";
                int screen = 0;
                foreach (string line in File.ReadAllLines(path, Encoding.Default))
                {
                    string[] cols = line.Split('\t');
                    if (cols.Length < 4 || IsHeader(cols))
                        continue;
                    string begin = cols[2].Trim();
                    string fnam = cols[3].Trim();
                    if (begin == "T")
                    {
                        transaction = fnam;
                        continue;
                    }
                    if (begin == "X")
                    {
                        dynpro = cols[1].Trim();
                        // Screens are numbered from 1 in file order; field rows seen before the
                        // first X row still have screen 0 and are dropped below.
                        screen++;
                        continue;
                    }
                    if (fnam.Length == 0 || screen == 0)
                        continue;
                    result.Add(new VBSAction
                    {
                        Type = "bdc_field",
                        ElementId = "",
                        FieldName = fnam,
                        Value = cols.Length > 4 ? cols[4].Trim() : "",
                        Dynpro = dynpro,
                        ScreenNumber = screen,
                        Enabled = true,
                        ScriptType = "TRANSACTION",
                        Timestamp = DateTime.Now
                    });
                }
                // Program is filled in after the loop, so a T row placed anywhere in the file sets
                // it for every action, and the last T row wins.
                if (string.IsNullOrEmpty(transaction))
                    throw new InvalidDataException("no transaction code (DYNBEGIN = T)");
                foreach (var action in result)
                    action.Program = transaction;
                return result;
            }
            catch (Exception ex)
            {
                // Any failure, such as a missing file or a missing T row, is rethrown with a
                // localized message and the original as inner exception.
                throw new Exception(Localization.Get("ErrBatchInputParse", ex.Message), ex);
            }
        }

        private static bool IsHeader(string[] cols)
        {
            return cols[0].Trim().Equals("PROGRAM", StringComparison.OrdinalIgnoreCase)
                && cols[3].Trim().Equals("FNAM", StringComparison.OrdinalIgnoreCase);
        }
    }
}
