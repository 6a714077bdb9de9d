// Stand-in for the Visual Basic runtime's Interaction.AppActivate, for Mono on Linux, whose packages have
// no runtime Microsoft.VisualBasic.dll. It is copied beside the program only where the build is not on
// Windows; on Windows the framework's own assembly (in the GAC) is the one that loads.
using System;
using System.Diagnostics;
using System.Linq;

namespace Microsoft.VisualBasic
{
    public static class Interaction
    {
        /// <summary>Finds the process whose main window has this title; ArgumentException when there is none.
        /// There is no window manager to hand the focus to, so a found window is left as it is.</summary>
        public static void AppActivate(string Title)
        {
            bool found = Process.GetProcesses().Any(p =>
            {
                try { return !string.IsNullOrEmpty(p.MainWindowTitle) && p.MainWindowTitle.StartsWith(Title ?? "", StringComparison.OrdinalIgnoreCase); }
                catch { return false; }
            });
            if (!found)
                throw new ArgumentException("Process '" + Title + "' was not found.");
        }
    }
}
