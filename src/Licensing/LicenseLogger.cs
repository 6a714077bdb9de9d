/*
 * Every member is a no-op: log calls discard their input and both getters return an empty string,
 * so callers can log freely without side effects.
 */
using System;

namespace SAPMassUploader.Licensing
{
    /// <summary>
    /// Licensing diagnostics are disabled in release builds.
    /// </summary>
    public static class LicenseLogger
    {
        public static void Log(string message) { }
        public static void LogSection(string title) { }
        public static void LogError(string step, Exception ex) { }
        public static string GetLogPath() => string.Empty;
        public static string GetLastLines(int count = 50) => string.Empty;
    }
}
