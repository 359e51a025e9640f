/*
 * Backs a location picker page that offers recommended entries (fastest countries, recent picks
 * and favourites) and a searchable country-to-city tree, all built from the country and city lists
 * held by the dashboard view model. Rebuild turns those lists into tree rows and recent entries,
 * and it runs again whenever the dashboard reports a change to either list. LoadFastestAsync asks
 * the VPN service for optimized countries away from the UI thread and records a latency per ISO
 * code. RebuildFavorites then maps the stored favourites to entries and sets the star on every
 * entry and tree row, so it runs after both loads and after each toggle. Selection commands pass
 * the choice to the dashboard and then call the close callback.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalviFen.App.Services;
using Atom.Core.Models;

namespace JalviFen.App.ViewModels;

/// <summary>
/// The full-screen Locations page: "Recommended locations" (fastest now, dedicated IP, favorites and recent)
/// and "All locations" (country tree with expandable cities and a search box).
/// </summary>
public sealed partial class LocationsViewModel : ObservableObject
{
    private readonly FavoriteLocationsStore _favorites = new();
    /// <summary>
    /// Latency per ISO code from the last optimized-country load, holding only positive values;
    /// favourites use it when their own city has no latency.
    /// </summary>
    private readonly Dictionary<string, long> _latencyByIso = new();
    private readonly AtomVpnService _vpn;
    /// <summary>
    /// Called after every selection command so the page dismisses itself.
    /// </summary>
    private readonly Action _close;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsRecommendedTab))]
    private bool _isAllTab;

    [ObservableProperty]
    private string _searchText = string.Empty;

    public LocationsViewModel(DashboardViewModel connect, AtomVpnService vpn, Action close)
    {
        Connect = connect;
        _vpn = vpn;
        _close = close;
        // The country/city trees are built from Connect.Countries / Connect.AllCities, which load asynchronously.
        Connect.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName is nameof(DashboardViewModel.Countries) or nameof(DashboardViewModel.AllCities))
            {
                // BeginInvoke queues Rebuild onto the WPF dispatcher, because Rebuild changes
                // collections bound to the UI while the dashboard lists may change from an
                // asynchronous load.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(Rebuild);
            }
        };
    }

    public DashboardViewModel Connect { get; }

    /// <summary>
    /// Inverse view of IsAllTab; its change notification comes from NotifyPropertyChangedFor on the
    /// backing field.
    /// </summary>
    public bool IsRecommendedTab
    {
        get => !IsAllTab;
        set => IsAllTab = !value;
    }

    /// <summary>
    /// Read straight from the dashboard with no notification of its own, so Refresh raises it
    /// explicitly.
    /// </summary>
    public bool IsFastestSelected => Connect.UseFastestServer;

    /// <summary>
    /// These flags are not tied to collection events; each method that refills a list raises the
    /// matching flag by hand.
    /// </summary>
    public bool HasFavorites => FavoriteEntries.Count > 0;
    public bool HasRecent => RecentEntries.Count > 0;
    public bool HasFastest => FastestEntries.Count > 0;

    public ObservableCollection<LocationEntry> FastestEntries { get; } = new();
    public ObservableCollection<LocationEntry> RecentEntries { get; } = new();
    public ObservableCollection<LocationEntry> FavoriteEntries { get; } = new();
    [ObservableProperty]
    private IReadOnlyList<LocationCountryItem> _visibleCountries = Array.Empty<LocationCountryItem>();

    /// <summary>
    /// Generated hook from ObservableProperty, so every edit of the search box refilters the tree.
    /// </summary>
    partial void OnSearchTextChanged(string value) => ApplyFilter(value);

    public void Refresh()
    {
        // Clearing the search shows the unfiltered tree, but it does not reset the tab, because
        // only a non-blank query sets IsAllTab; the next line resets it so the page opens on the
        // recommended tab.
        SearchText = string.Empty;
        IsAllTab = false;
        OnPropertyChanged(nameof(IsFastestSelected));
        Rebuild();
        // Started without awaiting; failures of the service call are caught inside, and the other
        // lists fill at once.
        LoadFastestAsync();
        if (Connect.HasVpnAccess)
        {
            Connect.RefreshDedicatedIpAsync();
        }
    }

    private void Rebuild()
    {
        // In fastest mode no country counts as selected, so no row is highlighted.
        var selectedIso = Connect.UseFastestServer ? null : Connect.SelectedCountry?.ISOCode;
        var selectedCity = Connect.SelectedCity?.Name;

        _allCountries = Connect.Countries.Select(country =>
        {
            var cities = Connect.AllCities
                .Where(city => city.CountrySlug == country.CountrySlug)
                .OrderBy(city => city.Name)
                .ToList();

            var cityItems = new List<LocationCityItem>();
            // A country with no cities gets a single row with a null city that carries the country
            // name. A country with two cities A and B gets three rows: "Any city in ...", A and B.
            if (cities.Count == 0)
            {
                cityItems.Add(new LocationCityItem(country, null, country.Name,
                    selectedIso == country.ISOCode));
            }
            else if (cities.Count == 1)
            {
                // A country with a single city is that city - listing it twice would be noise.
                cityItems.Add(new LocationCityItem(country, cities[0], cities[0].Name,
                    selectedIso == country.ISOCode));
            }
            else
            {
                // The "any city" row is marked only when the country is selected and no city is
                // chosen.
                cityItems.Add(new LocationCityItem(country, null, $"Any city in {country.Name}",
                    selectedIso == country.ISOCode && selectedCity is null));
                cityItems.AddRange(cities.Select(city => new LocationCityItem(country, city, city.Name,
                    selectedIso == country.ISOCode && selectedCity == city.Name)));
            }

            return new LocationCountryItem(country, cityItems, selectedIso == country.ISOCode);
        }).ToList();

        // Reapplies the current query so VisibleCountries points at the new row objects and not
        // the old ones.
        ApplyFilter(SearchText);

        RecentEntries.Clear();
        // Recent picks whose country is gone are skipped, while a city that no longer exists falls
        // back to a country-level entry (null city), unlike favourites, which drop it.
        foreach (var (iso, cityName) in Connect.RecentLocations.Load())
        {
            var country = Connect.Countries.FirstOrDefault(candidate => candidate.ISOCode == iso);
            if (country is null)
            {
                continue;
            }

            var city = cityName is null
                ? null
                : Connect.AllCities.FirstOrDefault(candidate => candidate.CountrySlug == country.CountrySlug && candidate.Name == cityName);
            RecentEntries.Add(new LocationEntry(country, city, null));
        }
        OnPropertyChanged(nameof(HasRecent));

        RebuildFavorites();

        // The countries can arrive after the page was opened.
        if (FastestEntries.Count == 0 && Connect.Countries.Count > 0)
        {
            LoadFastestAsync();
        }
    }

    /// <summary>
    /// Stops a second load from starting while one is still awaiting, for example when Refresh and
    /// a Rebuild triggered by a list change overlap; the finally block always clears it.
    /// </summary>
    private bool _loadingFastest;

    /// <summary>Fastest-now list from the VPN service's optimized countries, falling back to the server rank.</summary>
    private async Task LoadFastestAsync()
    {
        if (_loadingFastest)
        {
            return;
        }
        _loadingFastest = true;
        try
        {
            IReadOnlyList<Country> optimized;
            try
            {
                // The service call runs on the thread pool; ConfigureAwait(true) resumes on the
                // captured context, so the collections below are updated there.
                optimized = await Task.Run(() => _vpn.GetOptimizedCountries()).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Write(ex,
                    "LocationsViewModel: GetOptimizedCountries failed, falling back to the server rank");
                // Fallback order is by ascending rank, and countries without a rank are dropped:
                // ranks 3, null, 1, 2 give 1, 2, 3.
                optimized = Connect.Countries
                    .Where(country => country.Rank is not null)
                    .OrderBy(country => country.Rank)
                    .ToList();
            }

            FastestEntries.Clear();
            // Only the top three are shown, labelled for example "42 ms" when the latency is
            // positive, and unlabelled otherwise.
            foreach (var country in optimized.Take(3))
            {
                FastestEntries.Add(new LocationEntry(country, null,
                    country.Latency > 0 ? $"{country.Latency} ms" : null));
            }

            // Built from the full optimized list, not just the three shown, so favourites further
            // down still get a latency.
            _latencyByIso.Clear();
            foreach (var country in optimized.Where(country => country.Latency > 0))
            {
                _latencyByIso[country.ISOCode] = country.Latency;
            }

            OnPropertyChanged(nameof(HasFastest));
            // Run again so favourites pick up the new latencies and the new fastest entries get
            // their stars.
            RebuildFavorites();
        }
        finally
        {
            _loadingFastest = false;
        }
    }

    /// <summary>Maps the favorite list to entries (a removed city or country is skipped) and marks the tree rows.</summary>
    private void RebuildFavorites()
    {
        FavoriteEntries.Clear();
        foreach (var (iso, cityName) in _favorites.Load())
        {
            var country = Connect.Countries.FirstOrDefault(candidate => candidate.ISOCode == iso);
            if (country is null)
            {
                continue;
            }

            var city = cityName is null
                ? null
                : Connect.AllCities.FirstOrDefault(candidate => candidate.CountrySlug == country.CountrySlug && candidate.Name == cityName);
            // A favourite city that no longer exists is dropped rather than widened to its
            // country.
            if (cityName is not null && city is null)
            {
                continue;
            }

            // A country favourite carries no latency of its own; borrow the best latency probed for it.
            var latency = city?.Latency is > 0 ? city.Latency
                : _latencyByIso.TryGetValue(iso, out var bestLatency) ? bestLatency : 0;
            // Example: a city favourite with latency 0 in a country probed at 35 gets "35 ms";
            // with no probe it gets no label.
            FavoriteEntries.Add(new LocationEntry(country, city, latency > 0 ? $"{latency} ms" : null));
        }

        // Favourites are (ISO code, city name) pairs, where a country-level favourite has a null
        // city name.
        var marked = _favorites.Load().ToHashSet();
        foreach (var entry in FavoriteEntries.Concat(FastestEntries).Concat(RecentEntries))
        {
            entry.IsFavorite = marked.Contains((entry.Country.ISOCode, entry.City?.Name));
        }
        foreach (var country in _allCountries)
        {
            // The country row's star uses its FavoriteCity pair, the same key ToggleFavorite
            // stores for a country row.
            country.IsFavorite = marked.Contains((country.Country.ISOCode, country.FavoriteCity?.Name));
            foreach (var city in country.Cities)
            {
                // Rows with CanFavorite false never show a star, even if a matching pair is
                // stored.
                city.IsFavorite = city.CanFavorite && marked.Contains((city.Country.ISOCode, city.City?.Name));
            }
        }
        OnPropertyChanged(nameof(HasFavorites));
    }

    [RelayCommand]
    private void ToggleFavorite(object? item)
    {
        // Each of the three row types yields a (country, city) key; anything else yields a null
        // country and the command does nothing.
        var (country, city) = item switch
        {
            LocationEntry entry => (entry.Country, entry.City),
            LocationCityItem cityRow => (cityRow.Country, cityRow.City),
            LocationCountryItem countryRow => (countryRow.Country, countryRow.FavoriteCity),
            _ => (null, null)
        };
        if (country is null)
        {
            return;
        }
        // The store is keyed by ISO code and city name; all stars and the favourite list are then
        // recomputed from it.
        _favorites.Toggle(country.ISOCode, city?.Name);
        RebuildFavorites();
    }

    private List<LocationCountryItem> _allCountries = new();

    /// <summary>Narrows the country tree by name; countries matched only by a city are shown expanded.</summary>
    private void ApplyFilter(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            VisibleCountries = _allCountries;
            return;
        }

        // A non-blank query switches to the All tab so the results are visible.
        IsAllTab = true;
        var query = value.Trim();
        // A country stays in the list if its name matches or any real city (non-null City)
        // matches. The "Any city in ..." row is left out here because its label always contains
        // the country name.
        var filtered = _allCountries.Where(item =>
            Matches(item.Name, query) || item.Cities.Any(city => city.City is not null && Matches(city.Name, query))).ToList();
        foreach (var item in filtered)
        {
            // Expansion follows the query: a query "ber" that misses the country name but matches
            // a city "Berlin" shows the country expanded, while a match on the country name leaves
            // it collapsed.
            item.IsExpanded = item.HasCities && !Matches(item.Name, query);
        }

        VisibleCountries = filtered;
    }

    /// <summary>
    /// Case-insensitive ordinal substring test.
    /// </summary>
    private static bool Matches(string name, string query) =>
        name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;

    [RelayCommand]
    private void SelectFastest()
    {
        Connect.SelectFastest();
        _close();
    }

    [RelayCommand]
    private void SelectDedicated()
    {
        Connect.SelectDedicated();
        _close();
    }

    [RelayCommand]
    private void SelectEntry(LocationEntry entry)
    {
        Connect.SelectLocation(entry.Country, entry.City);
        _close();
    }

    [RelayCommand]
    private void ToggleCountry(LocationCountryItem item)
    {
        // Countries with city rows only expand or collapse; otherwise the single row's city (null
        // or the lone city) is selected at once.
        if (item.HasCities)
        {
            item.IsExpanded = !item.IsExpanded;
            return;
        }

        Connect.SelectLocation(item.Country, item.Cities[0].City);
        _close();
    }

    [RelayCommand]
    private void SelectCity(LocationCityItem item)
    {
        Connect.SelectLocation(item.Country, item.City);
        _close();
    }
}
