using System;
using System.IO;

namespace JalviFen.App.Services
{
    // A plain text log in the app's data folder, for finding out afterwards what went wrong.
    public static class DiagnosticLog
    {
        private static readonly string FilePath = Path.Combine(AppPreferences.Folder, "diagnostic.log");
        private static readonly object Gate = new();

        public static void Write(Exception? exception, string context) =>
            Write(exception?.ToString() ?? "(no exception object)", context);

        // Never throws: logging must not be the thing that breaks the caller.
        public static void Write(string message, string context)
        {
            try
            {
                lock (Gate)
                {
                    Directory.CreateDirectory(AppPreferences.Folder);
                    File.AppendAllText(FilePath,
                        DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz") + " [" + context + "] " + message + Environment.NewLine);
                }
            }
            catch (Exception)
            {
                // Nowhere left to report it.
            }
        }
    }
}
