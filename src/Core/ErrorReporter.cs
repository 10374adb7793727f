using System;
using System.IO;

namespace Lintel.Plugin.Core
{
    /// <summary>
    /// Unexpected failures the user only sees as a short message are kept in full in
    /// %LOCALAPPDATA%\Lintel\errors.log, for support.
    /// </summary>
    internal static class ErrorReporter
    {
        internal static void Report(string context, Exception ex)
        {
            // Reporting runs on a failure path, so any failure to write the log, such as a locked
            // file or a folder that cannot be created, is swallowed instead of thrown at the
            // caller.
            try
            {
                string dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lintel");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "errors.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + context + Environment.NewLine
                    + ex + Environment.NewLine + Environment.NewLine);
            }
            catch (Exception) { }
        }
    }
}
