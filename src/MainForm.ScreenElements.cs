/*
 * Walks a GUI scripting session's element tree recursively, starting from one container ID, and
 * records each input-like or non-empty element into a caller-supplied dictionary that maps full
 * element IDs to values. Child IDs are resolved to full paths before recording or descending.
 * Errors are swallowed at each level, so whatever was collected before a failure stays in the
 * dictionary.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Windows.Forms;

namespace SAPMassUploader
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Fills the dictionary in place and returns nothing, so callers read results from the
        /// dictionary they passed in.
        /// </summary>
        private void CollectElementsFromContainer(object session, string containerId, Dictionary<string, string> unique)
        {
            if (string.IsNullOrEmpty(containerId) || unique == null) return;
            try
            {
                // The session and elements are late-bound, so a missing member throws at runtime
                // and falls into the surrounding catch blocks.
                dynamic sess = session;
                dynamic container = sess.FindById(containerId);
                if (container == null) return;
                int count = 0;
                // If the child count cannot be read, this container contributes nothing.
                try { count = (int)container.Children.Count; } catch { return; }
                for (int i = 0; i < count; i++)
                {
                    dynamic child = null;
                    try
                    {
                        try
                        {
                            child = container.Children.Item(i);
                        }
                        catch { }
                        // The same lookup is tried a second time when the first throws or returns
                        // null.
                        if (child == null)
                        {
                            try
                            {
                                child = container.Children.Item(i);
                            }
                            catch { }
                        }
                        if (child == null) continue;
                    }
                    catch { continue; }
                    try
                    {
                        if (child == null) continue;
                        string childId = null;
                        // A null Id becomes an empty string, which the next check then skips.
                        try { childId = (child.Id ?? "").ToString().Trim(); } catch (NullReferenceException) { continue; }
                        if (string.IsNullOrEmpty(childId)) continue;
                        // For example, container "wnd[0]/usr/" and child "txtA" give
                        // "wnd[0]/usr/txtA", because the trailing slash is trimmed before joining.
                        string fullId = childId.IndexOf("wnd[", StringComparison.OrdinalIgnoreCase) >= 0
                            ? NormalizeElementId(childId)
                            : containerId.TrimEnd('/') + "/" + childId;
                        if (string.IsNullOrEmpty(fullId)) continue;
                        string value = GetElementValueForRecording(child);
                        // Input-style IDs are kept even when their value is empty, and they are
                        // stored as "".
                        if (fullId.IndexOf("ctxt", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            fullId.IndexOf("txt", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            fullId.IndexOf("chk", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            fullId.IndexOf("cmb", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            fullId.IndexOf("rad", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            fullId.IndexOf("pwd", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            !string.IsNullOrEmpty(value))
                        {
                            // A repeated ID overwrites the earlier value instead of throwing.
                            unique[fullId] = value ?? "";
                        }
                        try
                        {
                            // Descends only into children that have children of their own and
                            // whose full ID still resolves in the session.
                            if (child.Children != null && child.Children.Count > 0)
                            {
                                dynamic element = sess.FindById(fullId);
                                if (element != null)
                                    CollectElementsFromContainer(sess, fullId, unique);
                            }
                        }
                        catch (NullReferenceException) { }
                        catch { }
                    }
                    catch (NullReferenceException) { }
                    catch { }
                }
            }
            catch { }
        }
    }
}
