using System;
using System.IO;

// Tests share process-wide state (environment, AppDomain registrations, forms): they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SAPMassUploader.Tests
{
    /// <summary>A temporary folder for a test's files; ApplicationData and LocalApplicationData (XDG_CONFIG_HOME, XDG_DATA_HOME under Mono) point into it.</summary>
    public sealed class TestFiles : IDisposable
    {
        /// <summary>
        /// A fresh folder for each instance, so leftovers from an earlier run are never read.
        /// </summary>
        public string Dir { get; } = Path.Combine(Path.GetTempPath(), "smu-tests-" + Guid.NewGuid().ToString("N"));

        public TestFiles()
        {
            Directory.CreateDirectory(Dir);
            // Set for the whole process and not restored. Each new instance replaces them.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Dir, "appdata"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Dir, "localappdata"));
            // Mono's file dialogs open on the desktop folder: one that exists.
            Directory.CreateDirectory(Path.Combine(Dir, "Desktop"));
            // This file under XDG_CONFIG_HOME names the desktop folder.
            Write("appdata/user-dirs.dirs", "XDG_DESKTOP_DIR=\"" + Path.Combine(Dir, "Desktop") + "\"\n");
        }

        public string Write(string name, string content)
        {
            string path = Path.Combine(Dir, name);
            // Parent folders are created, so names such as "appdata/SAP/Common/x" need no setup.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        public void Dispose()
        {
            // A folder that cannot be deleted is left behind without failing the test.
            try { Directory.Delete(Dir, true); } catch { }
        }
    }
}
