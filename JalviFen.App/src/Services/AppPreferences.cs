/*
 * Keeps the app's settings as key/value strings in one text file, loaded into a dictionary the
 * first time any getter or setter touches Values. Every change updates the in-memory dictionary
 * first and then rewrites the whole file from it. Read and write failures are logged and
 * swallowed. A failed read starts from an empty set, so every getter returns its default. A failed
 * write keeps the change in memory for the rest of this run only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace JalviFen.App.Services
{
    // Simple key=value preferences for the app, kept in a text file in local app data. Only
    // values that need to survive a restart live here.
    public static class AppPreferences
    {
        public const string AutoConnectOnStart = "autoConnectOnStart";
        public const string AllowLocalNetwork = "allowLocalNetwork";
        public const string StartWithWindows = "startWithWindows";
        public const string LastLocation = "lastLocation";
        public const string Language = "language";
        public const string DismissedUpdate = "dismissedUpdate";

        // The app's own data folder; the credential files and the diagnostic log live here too.
        public static readonly string Folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalviFen");

        private static readonly string FilePath = Path.Combine(Folder, "preferences.txt");

        private static Dictionary<string, string>? _values;

        /// <summary>
        /// Only the text "true", in any letter case, reads as true. Any other stored text, such as
        /// "yes" or "1", reads as false, and a missing key gives defaultValue.
        /// </summary>
        public static bool GetBool(string key, bool defaultValue) =>
            Values.TryGetValue(key, out var value) ? value.Equals("true", StringComparison.OrdinalIgnoreCase) : defaultValue;

        // The stored value, or null when nothing has been saved under the key yet.
        public static string? GetString(string key) =>
            Values.TryGetValue(key, out var value) && value.Length > 0 ? value : null;

        public static void SetBool(string key, bool value) => Set(key, value ? "true" : "false");

        public static void SetString(string key, string value) => Set(key, value);

        private static void Set(string key, string value)
        {
            // The dictionary is updated before the file write, so later reads in this process see
            // the new value even if saving throws.
            Values[key] = value;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // Writes one key=value line for every entry, not just the changed one, replacing
                // the file's previous contents.
                File.WriteAllLines(FilePath, Values.Select(pair => pair.Key + "=" + pair.Value));
            }
            catch (Exception ex)
            {
                DiagnosticLog.Write(ex, "AppPreferences: couldn't save the preferences");
            }
        }

        /// <summary>
        /// The file is read once per process. Edits made to it by other means after that are not
        /// seen until restart.
        /// </summary>
        private static Dictionary<string, string> Values => _values ??= Load();

        private static Dictionary<string, string> Load()
        {
            var values = new Dictionary<string, string>();
            try
            {
                if (File.Exists(FilePath))
                {
                    foreach (var line in File.ReadAllLines(FilePath))
                    {
                        // Splits at the first '=' only, so "a=b=c" loads as key "a" with value
                        // "b=c". Values may therefore contain '=', but keys may not.
                        var separator = line.IndexOf('=');
                        // Lines with no '=' (separator -1) or starting with '=' (separator 0, an
                        // empty key) are skipped.
                        if (separator > 0)
                        {
                            // If a key appears on several lines, the last one wins.
                            values[line.Substring(0, separator)] = line.Substring(separator + 1);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Write(ex, "AppPreferences: couldn't read the preferences, using defaults");
            }
            return values;
        }
    }
}
