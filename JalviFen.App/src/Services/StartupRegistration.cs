using System;
using Microsoft.Win32;

namespace JalviFen.App.Services
{
    // "Start with Windows" - writes/removes this app's own entry under the current user's
    // Windows Run key, pointing at the running executable.
    public static class StartupRegistration
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "JalviFen";

        public static void Apply(bool enabled)
        {
            try
            {
                // The Run key normally exists; it is created only if opening fails.
                using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true)
                                ?? Registry.CurrentUser.CreateSubKey(RunKey);

                if (enabled)
                {
                    // The process's own path: the assembly's would be JalviFen.App.dll, which Windows can't start.
                    var exePath = Environment.ProcessPath;
                    // Quoted so a path with spaces is read as one executable.
                    key.SetValue(ValueName, "\"" + exePath + "\"");
                }
                else
                {
                    // Removing an entry that is not there is not an error, so disabling twice is
                    // harmless.
                    key.DeleteValue(ValueName, throwOnMissingValue: false);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged only; the caller is not told the entry was not changed.
                DiagnosticLog.Write(ex, "StartupRegistration: couldn't change the Windows start-up entry");
            }
        }
    }
}
