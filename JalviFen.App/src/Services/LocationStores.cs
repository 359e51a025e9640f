using System.Collections.Generic;
using System.Linq;

namespace JalviFen.App.Services
{
    // Favourite places, kept in the preferences in the "ISO|city" form that lastLocation uses; an
    // empty city part means the whole country.
    public sealed class FavoriteLocationsStore
    {
        private const string Key = "favoriteLocations";

        public IReadOnlyList<(string Iso, string? City)> Load() => StoredLocations.Read(Key);

        public void Toggle(string iso, string? city)
        {
            var list = StoredLocations.Read(Key);
            if (!list.Remove((iso, city)))
            {
                list.Add((iso, city));
            }
            StoredLocations.Write(Key, list);
        }
    }

    // The places last dialed, newest first, each once.
    public sealed class RecentLocationsStore
    {
        private const string Key = "recentLocations";
        private const int MaxEntries = 5;

        public IReadOnlyList<(string Iso, string? City)> Load() => StoredLocations.Read(Key);

        public void Add(string iso, string? city)
        {
            var list = StoredLocations.Read(Key).Where(entry => entry != (iso, city)).Take(MaxEntries - 1).ToList();
            list.Insert(0, (iso, city));
            StoredLocations.Write(Key, list);
        }
    }

    internal static class StoredLocations
    {
        // Places are separated by ';', which no ISO code or city name holds.
        public static List<(string Iso, string? City)> Read(string key) =>
            (AppPreferences.GetString(key) ?? string.Empty)
                .Split(';', System.StringSplitOptions.RemoveEmptyEntries)
                .Select(entry => entry.Split('|'))
                .Select(parts => (parts[0], parts.Length > 1 && parts[1].Length > 0 ? parts[1] : null))
                .ToList();

        public static void Write(string key, IEnumerable<(string Iso, string? City)> places) =>
            AppPreferences.SetString(key, string.Join(";", places.Select(place => place.Iso + "|" + place.City)));
    }
}
