/*
 * Checks the favourite and recent location lists kept in the shared preferences, including that a
 * new store instance reads back what another one wrote.
 */
using JalviFen.App.Services;
using Xunit;

namespace JalviFen.App.Tests;

public sealed class LocationStoresTests
{
    [Fact]
    public void Favorites_ToggleOnAndOff_CountryAndCityApart()
    {
        var favorites = new FavoriteLocationsStore();
        favorites.Toggle("DE", null);
        favorites.Toggle("US", "New York");
        Assert.Equal(new (string, string?)[] { ("DE", null), ("US", "New York") }, favorites.Load());

        // A second toggle of the same country entry removes it, and a fresh store sees the
        // removal.
        favorites.Toggle("DE", null);
        Assert.Equal(new (string, string?)[] { ("US", "New York") }, new FavoriteLocationsStore().Load());
    }

    [Fact]
    public void Recents_NewestFirst_NoRepeats_AHandfulAtMost()
    {
        var recents = new RecentLocationsStore();
        foreach (var iso in new[] { "AA", "BB", "CC", "DD", "EE", "FF" })
        {
            recents.Add(iso, null);
        }
        // After six adds the list is FF, EE, DD, CC, BB. Adding DD drops its older copy, keeps
        // four of the rest and puts DD first: DD, FF, EE, CC, BB.
        recents.Add("DD", null);

        Assert.Equal(new (string, string?)[] { ("DD", null), ("FF", null), ("EE", null), ("CC", null), ("BB", null) },
            recents.Load());
    }
}
