using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Extensions.Configuration;
using System.Management;
using Timer = System.Windows.Forms.Timer; // Avoid ambiguity with System.Threading.Timer

namespace SAPMassUploader
{
    public partial class MainForm
    {
        /// <summary>
        /// True only when the stored connection and session ids equal those of a live session whose
        /// Info can be read. An id that cannot be read stays 0, so it matches another unreadable
        /// id.
        /// </summary>
        private bool IsCurrentSessionValid()
        {
            if (sapSession == null || sapConnection == null) return false;
            
            try
            {
                // Check if session reference matches any active session
                var activeSessions = GetActiveSessions(
                    silent: true, 
                    includeUiDetails: false,
                    includeComRefs: true);
                
                // With no live sessions at all, the stored reference cannot be valid.
                if (activeSessions == null || activeSessions.Count == 0)
                {
                    return false;
                }
                
                foreach (var session in activeSessions)
                {
                    try
                    {
                        int connectionId = 0;
                        int currentSessionId = 0;
                        int sessionConnectionId = 0;
                        int otherSessionId = 0;
                        
                        // Safely get current connection ID
                        try { connectionId = (int)sapConnection.Id; } catch { }
                        
                        // Safely get current session ID
                        try { currentSessionId = (int)sapSession.Id; } catch { }
                        
                        // Safely get connection ID of the active session
                        try { sessionConnectionId = (int)session.Connection.Id; } catch { }
                        
                        // Safely get session ID of the active session
                        try { otherSessionId = (int)session.Session.Id; } catch { }
                        
                        // Check if IDs match
                        if (connectionId == sessionConnectionId && currentSessionId == otherSessionId)
                        {
                            try
                            {
                                // Session matches - check if session info is available
                                var info = session.Session.Info;
                                // An id match counts only when Info is readable. Otherwise the
                                // search moves on to the next session.
                                if (info != null)
                                {
                                    return true;
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                    catch
                    {
                        // If we can't check this session, continue to next one
                    }
                }
                
                return false;
            }
            catch
            {
                // Any failure while listing sessions is reported as invalid rather than thrown.
                return false;
            }
        }
    }
}
