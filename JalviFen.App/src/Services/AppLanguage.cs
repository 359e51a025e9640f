using System.Collections.Generic;
using System.Linq;

namespace JalviFen.App.Services
{
    // One app language. Code is the culture selected at runtime (en, pt-br); NativeName is the label
    // shown in the language picker; FlagIso is the uppercase ISO 3166-1 alpha-2 code of the
    // flag, shown next to the label.
    public sealed class AppLanguageOption
    {
        public AppLanguageOption(string code, string nativeName, string flagIso)
        {
            Code = code;
            NativeName = nativeName;
            FlagIso = flagIso;
        }

        public string Code { get; }
        public string NativeName { get; }
        public string FlagIso { get; }
    }

    // Reads and writes the app's own language choice (Settings -> Language) - the install
    // language until one is chosen.
    public static class AppLanguage
    {
        /// <summary>
        /// Order is the picker order. Codes are lowercase and must match what FromSystem produces,
        /// or the system language falls back to English.
        /// </summary>
        public static IReadOnlyList<AppLanguageOption> All { get; } = new[]
        {
            new AppLanguageOption("en", "English", "GB"),
            new AppLanguageOption("es", "Español", "ES"),
            new AppLanguageOption("fr", "Français", "FR"),
            new AppLanguageOption("de", "Deutsch", "DE"),
            new AppLanguageOption("nl", "Nederlands", "NL"),
            new AppLanguageOption("it", "Italiano", "IT"),
            new AppLanguageOption("pl", "Polski", "PL"),
            new AppLanguageOption("uk", "Українська", "UA"),
            new AppLanguageOption("ro", "Română", "RO"),
            new AppLanguageOption("ru", "Русский", "RU"),
            new AppLanguageOption("pt-br", "Português", "BR"),
            new AppLanguageOption("tr", "Türkçe", "TR"),
            new AppLanguageOption("ja", "日本語", "JP"),
            new AppLanguageOption("da", "Dansk", "DK"),
            new AppLanguageOption("sv", "Svenska", "SE"),
            new AppLanguageOption("nb", "Norsk", "NO"),
            new AppLanguageOption("cs", "Čeština", "CZ"),
            new AppLanguageOption("ar", "العربية", "SA"),
            new AppLanguageOption("he", "עברית", "IL"),
        };

        // The language the app is showing - the code saved from the last setting, otherwise
        // the install language, otherwise English.
        public static string Current
        {
            get
            {
                var saved = AppPreferences.GetString(AppPreferences.Language);
                // A saved code that is no longer in the list is ignored and the system language is
                // used instead.
                if (saved is not null && All.Any(option => option.Code == saved))
                {
                    return saved;
                }
                return FromSystem();
            }
        }

        // Saves the code, if it is one of the app's languages.
        public static void Set(string code)
        {
            // Unknown codes are dropped silently, so only listed languages are ever saved.
            if (All.Any(option => option.Code == code))
            {
                AppPreferences.SetString(AppPreferences.Language, code);
            }
        }

        private static string FromSystem()
        {
            // Lowercased to match the codes in All; for example, Brazilian or European Portuguese
            // both give "pt", which becomes "pt-br".
            var iso = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
            var code = iso switch
            {
                "no" or "nn" => "nb",      // the website's Norwegian code
                "pt" => "pt-br",           // the app's single Portuguese is Brazilian
                _ => iso,
            };
            return All.Any(option => option.Code == code) ? code : "en";
        }
    }
}
