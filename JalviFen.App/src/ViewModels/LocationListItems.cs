using Atom.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace JalviFen.App.ViewModels;

/// <summary>A searchable location in a recently-used, favorites, or all-locations list.</summary>
public sealed partial class LocationEntry : ObservableObject
{
    /// <summary>
    /// <param name="country">The country this entry refers to.</param>
    /// <param name="city">The specific city, or <see langword="null"/> to connect to any city in the country.</param>
    /// <param name="detail">A short context string shown in the list.</param>
    /// </summary>
    public LocationEntry(Country country, City? city, string? detail = null)
    {
        Country = country;
        City = city;
        // A city entry titled from "France" and "Paris" reads "France – Paris"; with no city the
        // title is just the country name.
        Title = city is null ? country.Name : $"{country.Name} – {city.Name}";
        Detail = detail;
    }

    public Country Country { get; }
    public City? City { get; }
    public string Title { get; }
    public string? Detail { get; }
    public string? Iso => Country.ISOCode;

    [ObservableProperty] private bool _isFavorite;
}

/// <summary>One city row under an expanded country.</summary>
public sealed partial class LocationCityItem : ObservableObject
{
    public LocationCityItem(Country country, City? city, string name, bool isSelected)
    {
        Country = country;
        City = city;
        Name = name;
        IsSelected = isSelected;
    }

    public Country Country { get; }
    public City? City { get; }
    public string Name { get; }
    public bool IsSelected { get; }
    /// <summary>
    /// Rows without a city cannot be favourited on their own.
    /// </summary>
    public bool CanFavorite => City is not null;

    [ObservableProperty] private bool _isFavorite;
}

/// <summary>A country row in the all-locations list, with its city rows when expanded.</summary>
public sealed partial class LocationCountryItem : ObservableObject
{
    public LocationCountryItem(Country country, System.Collections.Generic.IReadOnlyList<LocationCityItem> cities, bool isSelected)
    {
        Country = country;
        Cities = cities;
        IsSelected = isSelected;
        // The count shown is one less than the number of rows: 4 rows give "3 cities". A single
        // row shows its city name, or null if that row has no city; no rows gives null.
        Subtitle = cities.Count > 1 ? $"{cities.Count - 1} cities" : cities.Count == 1 ? cities[0].City?.Name : null;
    }

    public Country Country { get; }
    public string Name => Country.Name;
    public string? Iso => Country.ISOCode;
    public System.Collections.Generic.IReadOnlyList<LocationCityItem> Cities { get; }
    /// <summary>
    /// Expandable only with more than one row, matching the "n cities" subtitle case.
    /// </summary>
    public bool HasCities => Cities.Count > 1;
    public string? Subtitle { get; }
    public bool IsSelected { get; }
    /// <summary>The country-level favorite target (<see langword="null"/> when the country lists several cities).</summary>
    public City? FavoriteCity => HasCities || Cities.Count == 0 ? null : Cities[0].City;

    [ObservableProperty] private bool _isExpanded;
    [ObservableProperty] private bool _isFavorite;
}
