using System;

namespace JalviFen.App.Services
{
    // Pages opened inside the app ask the website for its embedded view in the app's language, so a
    // language change means reloading them.
    public static class EmbedUrl
    {
        public static string WithEmbedParam(string url) =>
            url + (url.Contains('?', StringComparison.Ordinal) ? "&" : "?")
                + "embed=app&lang=" + Uri.EscapeDataString(AppLanguage.Current);
    }
}
