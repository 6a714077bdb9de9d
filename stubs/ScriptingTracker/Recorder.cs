// Stand-in for SAP Scripting Tracker's Recorder.exe, an outside program this machine lacks. It takes the
// Tracker's arguments (ConnID:n SessID:n FileType:VBS) and writes to standard output, in code page 866 as
// the Tracker's console does, the recording that its setting "Recording" (Recorder.exe.config) names: a
// .vbs file. The setting "RecordForSeconds" is how long the recording goes on before Recorder exits.
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace ScriptingTracker
{
    internal static class Recorder
    {
        private static int Main(string[] args)
        {
            var options = args.Select(a => a.Split(new[] { ':' }, 2)).Where(p => p.Length == 2)
                .ToDictionary(p => p[0], p => p[1], StringComparer.OrdinalIgnoreCase);
            if (!options.TryGetValue("FileType", out string fileType) || !fileType.Equals("VBS", StringComparison.OrdinalIgnoreCase)
                || !int.TryParse(options.TryGetValue("ConnID", out string conn) ? conn : "", out _)
                || !int.TryParse(options.TryGetValue("SessID", out string sess) ? sess : "", out _))
            {
                Console.Error.WriteLine("Usage: Recorder.exe ConnID:<n> SessID:<n> FileType:VBS");
                return 1;
            }
            string recording = ConfigurationManager.AppSettings["Recording"];
            if (string.IsNullOrEmpty(recording) || !File.Exists(recording))
            {
                Console.Error.WriteLine("No recording: set Recording in Recorder.exe.config.");
                return 2;
            }
            using (var output = new StreamWriter(Console.OpenStandardOutput(), Encoding.GetEncoding(866)))
                output.Write(File.ReadAllText(recording));
            int.TryParse(ConfigurationManager.AppSettings["RecordForSeconds"], out int seconds);
            Thread.Sleep(TimeSpan.FromSeconds(seconds));
            return 0;
        }
    }
}
