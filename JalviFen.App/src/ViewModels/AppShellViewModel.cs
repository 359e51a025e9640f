/*
 * Drives the app shell: it tracks which tab is selected and whether the settings or locations
 * overlay covers the tabs. It builds the dashboard, settings and locations view models and wires
 * callbacks between them. Each web tab's page stays unloaded while its Url is empty, gets its URL
 * on first show, and is stamped with a load time. A page older than 24 hours is cleared and loaded
 * again when its tab is next shown. A change of account language clears every page.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalviFen.App.Services;
using JalviFen.Core.Contracts;
using Microsoft.Extensions.Configuration;

namespace JalviFen.App.ViewModels;

public sealed partial class AppShellViewModel : ObservableObject
{
    /// <summary>
    /// Trimming the trailing slash lets paths such as "/speedtest" be appended without doubling it,
    /// so a base ending in "/" and one without give the same URL.
    /// </summary>
    private readonly string _websiteBaseUrl;
    private readonly string _helpBaseUrl;
    [ObservableProperty]
    private ShellTab _selectedTab;
    [ObservableProperty]
    private bool _isSettingsOpen;
    [ObservableProperty]
    private bool _isLocationsOpen;

    public DashboardViewModel Connect { get; }
    public SettingsViewModel Settings { get; }
    public LocationsViewModel Locations { get; }

    /// <summary>
    /// While either overlay is open, every Is...TabActive property below returns false, so no tab
    /// is shown as active.
    /// </summary>
    public bool IsOverlayOpen => IsSettingsOpen || IsLocationsOpen;
    public string OverlayTitle => IsLocationsOpen ? "Locations" : "Settings";

    public bool IsConnectTabActive => SelectedTab == ShellTab.Connect && !IsOverlayOpen;
    public bool IsSpeedTestTabActive => SelectedTab == ShellTab.SpeedTest && !IsOverlayOpen;
    public bool IsAddOnsTabActive => SelectedTab == ShellTab.AddOns && !IsOverlayOpen;
    public bool IsHelpTabActive => SelectedTab == ShellTab.Help && !IsOverlayOpen;
    public bool IsAccountTabActive => SelectedTab == ShellTab.Account && !IsOverlayOpen;

    /// <summary>
    /// An empty Url means the page is not loaded yet; LoadOnce, LoadAddOnsOnceAsync and
    /// NavigateAccount fill it in.
    /// </summary>
    public WebsiteViewModel SpeedTest { get; } = new("");
    public WebsiteViewModel AddOns { get; } = new("");
    public WebsiteViewModel Help { get; } = new("");
    public WebsiteViewModel Account { get; } = new("");

    private static readonly TimeSpan WebPageMaxAge = TimeSpan.FromHours(24);
    /// <summary>
    /// Holds the UTC time each web tab's page was last given a URL; ForgetStalePage compares it
    /// with WebPageMaxAge.
    /// </summary>
    private readonly Dictionary<ShellTab, DateTime> _webPageLoadedAt = new();

    public AppShellViewModel(
        IBackendApiClient api,
        ICredentialStore credentialStore,
        AtomVpnService vpn,
        IConfiguration configuration,
        ThemeManager theme,
        Action onLoggedOut)
    {
        _websiteBaseUrl = (configuration["Website:BaseUrl"] ?? "https://my.vpnservice.example").TrimEnd('/');
        _helpBaseUrl = (configuration["Help:BaseUrl"] ?? "https://faq.vpnservice.example").TrimEnd('/');

        // The dashboard receives NavigateAccount as a callback, so it can put a given URL into the
        // Account tab and switch to it.
        Connect = new DashboardViewModel(api, credentialStore, vpn, configuration, onLoggedOut,
            url => NavigateAccount(url));
        Settings = new SettingsViewModel(theme, Connect);
        Account.OnAppLogout = () => Connect.LogoutCommand.Execute(null);
        // A language change clears all four pages, so each is rebuilt with a fresh URL.
        Connect.AccountLanguageChanged += (_, _) => ReloadWebPages();
        Locations = new LocationsViewModel(Connect, vpn, () => IsLocationsOpen = false);
        // Settings is closed before locations opens, so at most one overlay is open at a time.
        Connect.OpenLocations = () => { Locations.Refresh(); IsSettingsOpen = false; IsLocationsOpen = true; };
    }

    /// <summary>
    /// The computed tab and overlay properties depend on these three fields, so any change to one
    /// of them raises all of them again.
    /// </summary>
    partial void OnSelectedTabChanged(ShellTab value) => RaiseTabState();

    partial void OnIsSettingsOpenChanged(bool value) => RaiseTabState();

    partial void OnIsLocationsOpenChanged(bool value) => RaiseTabState();

    private void RaiseTabState()
    {
        OnPropertyChanged(nameof(IsOverlayOpen));
        OnPropertyChanged(nameof(OverlayTitle));
        OnPropertyChanged(nameof(IsConnectTabActive));
        OnPropertyChanged(nameof(IsSpeedTestTabActive));
        OnPropertyChanged(nameof(IsAddOnsTabActive));
        OnPropertyChanged(nameof(IsHelpTabActive));
        OnPropertyChanged(nameof(IsAccountTabActive));
    }

    [RelayCommand]
    private void CloseOverlay()
    {
        IsSettingsOpen = false;
        IsLocationsOpen = false;
    }

    private void Show(ShellTab tab)
    {
        // Leaving Account for another tab starts an account-language refresh without awaiting it;
        // the returned task is discarded.
        if (SelectedTab == ShellTab.Account && tab != ShellTab.Account)
        {
            _ = Connect.RefreshAccountLanguageAsync();
        }

        // Both overlays are closed first; otherwise the newly selected tab would stay hidden and
        // report itself inactive.
        IsSettingsOpen = false;
        IsLocationsOpen = false;
        SelectedTab = tab;
    }

    private void NavigateAccount(string url)
    {
        // This sets the URL unconditionally and replaces any page already loaded, unlike LoadOnce.
        Account.Url = EmbedUrl.WithEmbedParam(url);
        MarkLoaded(ShellTab.Account);
        Show(ShellTab.Account);
    }

    [RelayCommand] private void ShowConnect() => Show(ShellTab.Connect);

    [RelayCommand]
    private void ShowSpeedTest()
    {
        // Example: a page loaded at 09:00 and shown again at 10:00 the next day is 25 hours old,
        // so its Url is cleared and LoadOnce loads it again and restamps it.
        ForgetStalePage(ShellTab.SpeedTest);
        LoadOnce(ShellTab.SpeedTest, SpeedTest, _websiteBaseUrl + "/speedtest");
        Show(ShellTab.SpeedTest);
    }

    [RelayCommand]
    private async Task ShowAddOns()
    {
        ForgetStalePage(ShellTab.AddOns);
        // Awaiting here switches the tab only once the handoff path has been fetched and the URL
        // set.
        await LoadAddOnsOnceAsync();
        Show(ShellTab.AddOns);
    }

    private async Task LoadAddOnsOnceAsync()
    {
        if (string.IsNullOrEmpty(AddOns.Url))
        {
            var path = await Connect.HandoffPathAsync("add-ons", "/add-ons");
            AddOns.Url = EmbedUrl.WithEmbedParam(_websiteBaseUrl + path);
            MarkLoaded(ShellTab.AddOns);
        }
    }

    [RelayCommand]
    private void ShowHelp()
    {
        ForgetStalePage(ShellTab.Help);
        LoadOnce(ShellTab.Help, Help, _helpBaseUrl + "/");
        Show(ShellTab.Help);
    }

    private void ReloadWebPages()
    {
        // Only the selected web tab reloads at once; the others stay empty until they are next
        // shown, and Account reloads through ShowAccount.
        SpeedTest.Url = string.Empty;
        AddOns.Url = string.Empty;
        Help.Url = string.Empty;
        Account.Url = string.Empty;

        switch (SelectedTab)
        {
            case ShellTab.SpeedTest:
                LoadOnce(ShellTab.SpeedTest, SpeedTest, _websiteBaseUrl + "/speedtest");
                break;
            case ShellTab.AddOns:
                _ = LoadAddOnsOnceAsync();
                break;
            case ShellTab.Help:
                LoadOnce(ShellTab.Help, Help, _helpBaseUrl + "/");
                break;
        }
    }

    private void LoadOnce(ShellTab tab, WebsiteViewModel page, string url)
    {
        if (string.IsNullOrEmpty(page.Url))
        {
            page.Url = EmbedUrl.WithEmbedParam(url);
            MarkLoaded(tab);
        }
    }

    private void MarkLoaded(ShellTab tab) => _webPageLoadedAt[tab] = DateTime.UtcNow;

    /// <summary>
    /// Connect and any other tab map to null, so ForgetStalePage leaves them alone.
    /// </summary>
    private WebsiteViewModel? PageOf(ShellTab tab) => tab switch
    {
        ShellTab.SpeedTest => SpeedTest,
        ShellTab.AddOns => AddOns,
        ShellTab.Help => Help,
        ShellTab.Account => Account,
        _ => null
    };

    private void ForgetStalePage(ShellTab tab)
    {
        var page = PageOf(tab);
        // A page with a Url but no timestamp is never treated as stale.
        if (page is null || string.IsNullOrEmpty(page.Url)) return;

        // The comparison is strict, so a page exactly 24 hours old is kept.
        if (_webPageLoadedAt.TryGetValue(tab, out var loaded)
            && DateTime.UtcNow - loaded > WebPageMaxAge)
        {
            page.Url = string.Empty;
        }
    }

    [RelayCommand]
    private void ShowAccount()
    {
        ForgetStalePage(ShellTab.Account);
        // With no page loaded, the dashboard's ManageAccountCommand runs instead, and this method
        // does not switch tabs itself.
        if (string.IsNullOrEmpty(Account.Url))
        {
            Connect.ManageAccountCommand.Execute(null);
        }
        else
        {
            Show(ShellTab.Account);
        }
    }

    [RelayCommand]
    private void ShowSettings()
    {
        // Locations is closed so that only the settings overlay shows and OverlayTitle reads
        // "Settings".
        IsLocationsOpen = false;
        IsSettingsOpen = true;
    }
}
