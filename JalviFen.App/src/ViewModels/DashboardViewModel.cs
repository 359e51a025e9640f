/*
 * Drives the signed-in dashboard. It loads the account from the backend, prepares the tunnel
 * engine with the VPN credentials, dials the chosen target (fastest server, a country or city, or
 * the dedicated IP), and mirrors the engine's events into bindable properties for the power
 * button, location card and map. Dispatcher timers keep it current: the elapsed time every second,
 * a liveness probe every 30 seconds that can restart a tunnel carrying no traffic, the idle public
 * IP every five minutes, the account every hour and an update check every day. Pausing
 * disconnects, and the last target is redialled when the countdown ends. Each sign-in creates a
 * new instance, and ReleaseForSignOut must run before it is dropped so the timers, wake event and
 * engine handlers stop reaching it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalviFen.App.Services;
using JalviFen.Core.Contracts;
using JalviFen.Core.Http;
using JalviFen.Core.Models;
using Atom.Core.Models;
using Atom.SDK.Core.Enumerations;
using Country = Atom.Core.Models.Country;
using Microsoft.Extensions.Configuration;
using Microsoft.Win32;

namespace JalviFen.App.ViewModels;

public sealed partial class DashboardViewModel : ObservableObject
{
    /// <summary>
    /// Shared on purpose: the IP display and the tunnel-health probe call this every few minutes
    /// for as long as you stay signed in.
    /// </summary>
    private static readonly HttpClient ExternalIpHttpClient = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>How long after a stale-tunnel restart the health probe leaves the session alone.</summary>
    private static readonly TimeSpan TunnelRestartCooldown = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Number of Dead results in a row from the 30-second probe before the heavier check in
    /// VerifyTunnelAsync runs. With 2, a dead tunnel is questioned after about a minute.
    /// Inconclusive results neither add to the streak nor reset it.
    /// </summary>
    private const int FailedProbesBeforeVerifying = 2;

    private readonly IBackendApiClient _api;
    private readonly ICredentialStore _credentialStore;
    private readonly AtomVpnService _vpn;
    private readonly IConfiguration _configuration;
    private readonly Action<string> _openWebsite;

    public Action? OpenLocations { get; set; }                  // opens the location picker, owned by the shell
    /// <summary>
    /// Gets an entry only when ConnectTo dials an explicitly chosen country. Fastest-server and
    /// dedicated-IP dials are not recorded here.
    /// </summary>
    public RecentLocationsStore RecentLocations { get; } = new();
    /// <summary>
    /// Ticks only while a tunnel is up. It is started by the Connected handler or by SyncWithSdk,
    /// and stopped by ApplyDisconnected or a dial error.
    /// </summary>
    private readonly DispatcherTimer _statsTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly DispatcherTimer _entitlementRefreshTimer = new() { Interval = TimeSpan.FromHours(1) };
    /// <summary>
    /// Runs for the whole session. TunnelProbeTickAsync itself skips the tick whenever the tunnel
    /// isn't steadily connected.
    /// </summary>
    private readonly DispatcherTimer _tunnelProbeTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// UTC moment the tunnel came up, or null while it is down. RefreshConnectedElapsedText derives
    /// the shown duration from it.
    /// </summary>
    private DateTimeOffset? _connectedSince;
    /// <summary>
    /// Dead probes in a row. It is reset by an Alive probe, by any tick skipped for state, and by a
    /// stale-tunnel restart.
    /// </summary>
    private int _failedTunnelProbes;
    /// <summary>
    /// Keeps the probe tick and the wake path from running VerifyTunnelAsync at the same time. It
    /// is cleared in a finally block, so an early return still releases it.
    /// </summary>
    private bool _verifyingTunnel;
    /// <summary>
    /// Set only by RestartStaleTunnel. The Disconnected handler consumes it and redials, so the
    /// restart is a disconnect followed by a fresh dial of the same target.
    /// </summary>
    private bool _redialAfterDisconnect;
    /// <summary>
    /// MinValue means the first restart of the session is never held back by the cooldown.
    /// </summary>
    private DateTimeOffset _lastTunnelRestart = DateTimeOffset.MinValue;
    /// <summary>
    /// Map position of the live connection, stored as (longitude, latitude). It is set from the
    /// target when dialling and corrected once the engine reports where it actually connected.
    /// </summary>
    private (double Longitude, double Latitude)? _connectedPin;

    /// <summary>
    /// Verdict of one probe. Alive means any HTTP response came back, even an error status. Dead
    /// means a transport failure or a timeout. Inconclusive means some other exception, which never
    /// counts against the tunnel.
    /// </summary>
    private enum TunnelProbe
    {
        Alive,
        Dead,
        Inconclusive,
    }

    [ObservableProperty]
    private string? _email;

    /// <summary>
    /// Comes from the backend's VPN status. It only feeds VpnAccountStatusText and doesn't gate
    /// connecting; HasVpnAccess does that.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VpnAccountStatusText))]
    private bool _vpnEnabled;

    // Starts optimistic so the refresh button doesn't flash up before the first account load.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowRefreshButton))]
    private bool _hasVpnAccess = true;

    [ObservableProperty]
    private string? _subscriptionLine;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSubscriptionNotice))]
    private string? _subscriptionNotice;

    /// <summary>
    /// Set by CheckForUpdateAsync unless that version was dismissed, and cleared by DismissUpdate.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUpdateNotice))]
    private string? _updateNotice;

    // Delayed past app launch and sign-in so it never competes with the resuming tunnel or the
    // first account load for the same startup moment.
    private static readonly TimeSpan FirstUpdateCheckDelay = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Daily repeat of the update check. The first check comes from CheckForUpdateAfterStartAsync
    /// after a short delay instead of waiting a full day.
    /// </summary>
    private readonly DispatcherTimer _updateCheckTimer = new() { Interval = TimeSpan.FromHours(24) };
    /// <summary>
    /// Both hold the most recent update found. DownloadUpdate opens the address and DismissUpdate
    /// stores the version so its notice is not shown again.
    /// </summary>
    private string? _updateUrl;
    private string? _updateVersionText;

    [ObservableProperty]
    private string? _statusMessage;

    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// UseFastestServer and UseDedicatedIp are kept apart by SelectFastest, SelectDedicated,
    /// SelectLocation and RefreshDedicatedIpAsync. Fastest is the starting choice until a saved
    /// location is restored.
    /// </summary>
    [ObservableProperty]
    private bool _useFastestServer = true;

    [ObservableProperty]
    private DedicatedIpInfo? _dedicatedIp;

    [ObservableProperty]
    private bool _useDedicatedIp;

    [ObservableProperty]
    private bool _isConnected;

    [ObservableProperty]
    private string? _connectedCountryName;

    [ObservableProperty]
    private string? _connectedCountryIso;

    [ObservableProperty]
    private string? _connectedCityName;

    [ObservableProperty]
    private string? _connectedIpAddress;

    [ObservableProperty]
    private string? _connectedElapsedText;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsConnectButtonEnabled))]
    private bool _canConnect;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsConnectButtonEnabled))]
    private bool _isConnecting;

    /// <summary>
    /// The connect button stays disabled during a dial so a second dial can't be started on top of
    /// one in progress.
    /// </summary>
    public bool IsConnectButtonEnabled => CanConnect && !IsConnecting;

    [ObservableProperty]
    private string _tunnelStatusMessage = "Not connected.";

    /// <summary>
    /// LoadServerListAsync replaces this collection wholesale rather than editing it, so the setter
    /// fires and FilteredCountries is re-evaluated.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FilteredCountries))]
    private ObservableCollection<Country> _countries = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FilteredCountries))]
    private string _countrySearchText = string.Empty;

    /// <summary>
    /// Setting this runs OnSelectedCountryChanged, which resets or auto-picks the city. Callers
    /// that also set a city must set the country first.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FilteredCities))]
    private Country? _selectedCountry;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FilteredCities))]
    private ObservableCollection<City> _allCities = [];

    [ObservableProperty]
    private City? _selectedCity;

    /// <summary>
    /// A dedicated IP counts only when its host is non-empty, because ConnectToDedicatedIp dials by
    /// host.
    /// </summary>
    public bool HasDedicatedIp => !string.IsNullOrEmpty(DedicatedIp?.Host);

    /// <summary>
    /// Matches the backend's country code to a catalogue country ignoring case. It is null until
    /// the server list has loaded, or when no catalogue country has that code.
    /// </summary>
    private Country? DedicatedCountry => Countries.FirstOrDefault(candidate =>
        string.Equals(candidate.ISOCode, DedicatedIp?.Country, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// A blank or whitespace search shows every country. Otherwise the text may match anywhere in
    /// the name, ignoring case.
    /// </summary>
    public IEnumerable<Country> FilteredCountries => string.IsNullOrWhiteSpace(CountrySearchText)
        ? Countries
        : Countries.Where(country => country.Name.IndexOf(CountrySearchText, StringComparison.OrdinalIgnoreCase) >= 0);

    /// <summary>
    /// Falls back from the catalogue name to the raw country code from the backend, then to an
    /// empty string, so the label never shows null.
    /// </summary>
    private string DedicatedCountryName => DedicatedCountry?.Name ?? DedicatedIp?.Country ?? string.Empty;

    /// <summary>
    /// One point per catalogue country, with X as longitude and Y as latitude, rebuilt each time
    /// the server list loads.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<System.Windows.Point> _serverPoints = Array.Empty<System.Windows.Point>();

    [ObservableProperty]
    private string? _publicIpText;
    /// <summary>
    /// Refreshes the address outside the tunnel. RefreshPublicIpAsync returns at once while a
    /// connection is live, so ticks during a session do nothing.
    /// </summary>
    private readonly DispatcherTimer _publicIpTimer = new() { Interval = TimeSpan.FromMinutes(5) };
    /// <summary>
    /// Stops a timer tick, a disconnect or a wake from starting a second retry loop while one is
    /// still waiting between attempts.
    /// </summary>
    private bool _refreshingPublicIp;

    /// <summary>
    /// Auto-connect is tried at most once per sign-in, although the server list can load again
    /// after every account refresh.
    /// </summary>
    private bool _autoConnectTried;
    /// <summary>
    /// Set before each disconnect the app requests: power off, pause, stale restart and logout. The
    /// Disconnected handler reads and clears it so a requested drop raises no tray notice.
    /// </summary>
    private bool _expectDisconnect;
    /// <summary>
    /// The last dial target, reused by RedialLast after a pause or a stale-tunnel restart. A null
    /// country means the fastest server was dialled.
    /// </summary>
    private Country? _lastDialCountry;
    private City? _lastDialCity;
    private bool _lastDialDedicated;

    /// <summary>
    /// UTC moment the pause ends. OnPauseTick compares against it every second.
    /// </summary>
    private DateTimeOffset _pausedUntil;
    private readonly DispatcherTimer _pauseTimer = new() { Interval = TimeSpan.FromSeconds(1) };

    // The engine service outlives this view model (each sign-in makes a new one), so its handlers
    // are kept to be unhooked at sign-out.
    private readonly EventHandler<VPNState> _onStateChanged;
    private readonly EventHandler _onConnected;
    private readonly EventHandler<string> _onDisconnected;
    private readonly EventHandler<Location> _onConnectedLocationChanged;
    private readonly EventHandler<string> _onDialError;
    private readonly EventHandler<string> _onDependenciesMissing;
    private readonly EventHandler<bool> _onInitialized;

    [ObservableProperty]
    private bool _isPaused;

    [ObservableProperty]
    private string? _pauseCountdownText;

    /// <summary>
    /// Trailing slashes on the configured base are trimmed before "/ip" is appended, so a base
    /// ending in "/v1/" gives ".../v1/ip". The response body, trimmed, is taken as the caller's
    /// address.
    /// </summary>
    private string PublicIpUrl =>
        (_configuration["Backend:BaseUrl"] ?? "https://api.vpn-service.example/v1/").TrimEnd('/') + "/ip";

    /// <summary>
    /// The trailing slash is trimmed because every path passed to OpenWebsite starts with "/".
    /// </summary>
    private string WebsiteBaseUrl =>
        (_configuration["Website:BaseUrl"] ?? "https://my.vpn-service.example").TrimEnd('/');

    /// <summary>
    /// Wires one session. It starts the timers, schedules the first update check, hooks the engine
    /// events (storing each delegate in a field so ReleaseForSignOut removes that same instance),
    /// listens for power events, and starts the account load without awaiting it. onLoggedOut is
    /// the shell's callback after stored credentials are cleared.
    /// </summary>
    public DashboardViewModel(
        IBackendApiClient api,
        ICredentialStore credentialStore,
        AtomVpnService vpn,
        IConfiguration configuration,
        Action onLoggedOut,
        Action<string> openWebsite)
    {
        _api = api;
        _credentialStore = credentialStore;
        _vpn = vpn;
        _openWebsite = openWebsite;
        _configuration = configuration;
        OnLoggedOut = onLoggedOut;

        _statsTimer.Tick += (_, _) => RefreshConnectedElapsedText();
        _entitlementRefreshTimer.Tick += async (_, _) => await LoadAsync();   // re-pick up a changed subscription plan
        _entitlementRefreshTimer.Start();
        // The tick handlers start async work and return without waiting for it, so overlapping
        // runs are held off by the methods' own guards (_refreshingPublicIp, _verifyingTunnel).
        _publicIpTimer.Tick += (_, _) => RefreshPublicIpAsync();
        _publicIpTimer.Start();
        _tunnelProbeTimer.Tick += (_, _) => TunnelProbeTickAsync();
        _tunnelProbeTimer.Start();
        _updateCheckTimer.Tick += (_, _) => CheckForUpdateAsync();
        _updateCheckTimer.Start();
        // Not awaited: the first check runs on its own about 20 seconds after sign-in.
        CheckForUpdateAfterStartAsync();

        // The assignment inside += stores the lambda in its field and subscribes that same
        // instance, which is what later makes -= work.
        _vpn.StateChanged += _onStateChanged = (_, state) => TunnelStatusMessage = DescribeState(state);
        // Marks the tunnel up, records its start for the elapsed counter, then fetches the
        // VPN-side address and tells the backend. Neither of those calls is awaited.
        _vpn.Connected += _onConnected = (_, _) =>
        {
            IsConnected = true;
            IsConnecting = false;
            _connectedSince = DateTimeOffset.UtcNow;
            TunnelStatusMessage = "Connected.";
            RefreshConnectedElapsedText();
            _statsTimer.Start();
            RefreshExternalIpAsync();
            ReportVpnConnectionStateAsync(isConnected: true);
        };
        _vpn.Disconnected += _onDisconnected = (_, message) =>
        {
            var lost = IsConnected;       // was up, and nobody asked it to go
            // A drop the app asked for, or any drop during a pause, is wanted. Only an unwanted
            // loss of a tunnel that was up raises the tray notice.
            var wanted = _expectDisconnect || IsPaused;
            // Cleared at once so a later, unrequested drop isn't mistaken for a wanted one.
            _expectDisconnect = false;
            if (lost && !wanted)
            {
                NotifyConnectionLostIfWindowInBackground();
            }
            // Resets state before the redial check. RedialLastAsync dials only when nothing is
            // live, which needs IsConnected to be false already.
            ApplyDisconnected(message);
            if (_redialAfterDisconnect)
            {
                // The stale-tunnel restart asked for this: dial the same location again.
                _redialAfterDisconnect = false;
                TunnelStatusMessage = "Connection stalled. Reconnecting...";
                _ = RedialLastAsync();
            }
        };
        _vpn.ConnectedLocationChanged += _onConnectedLocationChanged = (_, location) =>
        {
            ApplyConnectedLocation(location);
        };
        _vpn.DialError += _onDialError = (_, message) =>
        {
            // A failed dial only reports back through here: clear the connecting state and
            // surface it instead of leaving the app sitting on "Connecting..." forever.
            IsConnected = false;
            IsConnecting = false;
            _connectedSince = null;
            _statsTimer.Stop();
            DiagnosticLog.Write(message, "VPN dial error");
            TunnelStatusMessage = "Could not connect. Please try again.";
        };
        // Every dial was refused because the engine binaries are missing or broken: a reinstall is
        // what repairs it, so it gets said in those words rather than "could not connect".
        _vpn.DependenciesMissing += _onDependenciesMissing = (_, message) =>
        {
            DiagnosticLog.Write(message, "VPN engine dependencies missing");
            TunnelStatusMessage = "VPN engine is not set up correctly. Please reinstall the app.";
        };
        // The engine can finish starting after PrepareVpn has returned. On success this enables
        // connecting, loads the server catalogue and the idle IP, and syncs with the engine in
        // case it already has a tunnel up.
        _vpn.Initialized += _onInitialized = (_, success) =>
        {
            DiagnosticLog.Write($"Initialized event fired: success={success}", "Initialized");
            CanConnect = success;
            TunnelStatusMessage = success ? "Ready to connect." : "VPN engine failed to start.";
            if (success)
            {
                _ = LoadServerListAsync();
                _ = RefreshPublicIpAsync();
                SyncWithSdk("engine started");
            }
        };
        // Listens for wake from sleep to re-check the tunnel. SystemEvents is static, so
        // ReleaseForSignOut must remove this handler or the event keeps this instance alive.
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        // Not awaited. Its failures show up as StatusMessage, or, on an expired session, as a
        // sign-out.
        LoadAsync();
    }

    private Action OnLoggedOut { get; }

    /// <summary>
    /// Signing out ends this view model, so it lets go of the timers, the wake event and the
    /// engine's events that would otherwise keep it alive, polling and reacting.
    /// </summary>
    private void ReleaseForSignOut()
    {
        _statsTimer.Stop();
        _entitlementRefreshTimer.Stop();
        _publicIpTimer.Stop();
        _tunnelProbeTimer.Stop();
        _updateCheckTimer.Stop();
        _pauseTimer.Stop();
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        _vpn.StateChanged -= _onStateChanged;
        _vpn.Connected -= _onConnected;
        _vpn.Disconnected -= _onDisconnected;
        _vpn.ConnectedLocationChanged -= _onConnectedLocationChanged;
        _vpn.DialError -= _onDialError;
        _vpn.DependenciesMissing -= _onDependenciesMissing;
        _vpn.Initialized -= _onInitialized;
    }

    /// <summary>
    /// Runs through the application dispatcher and does nothing without a running application. The
    /// notice appears only when the main window exists and isn't active, since an active window
    /// already shows the state.
    /// </summary>
    private static void NotifyConnectionLostIfWindowInBackground()
    {
        var app = Application.Current;
        app?.Dispatcher.BeginInvoke(new Action(() =>
        {
            var window = app.MainWindow;
            if (window != null && !window.IsActive)
            {
                TrayNotifier.Show("VPN connection lost", "Your VPN connection dropped. Open JalviFen to reconnect.");
            }
        }));
    }

    /// <summary>
    /// Clears every connection field and the map pin, logs the engine's message and tells the
    /// backend. PublicIpText is emptied before a fresh lookup so an earlier address isn't shown
    /// while the retry loop runs.
    /// </summary>
    private void ApplyDisconnected(string message)
    {
        IsConnected = false;
        IsConnecting = false;
        _connectedSince = null;
        _connectedPin = null;
        _statsTimer.Stop();
        ConnectedCountryName = null;
        ConnectedCountryIso = null;
        ConnectedCityName = null;
        ConnectedIpAddress = null;
        ConnectedElapsedText = null;
        DiagnosticLog.Write(message, "VPN disconnected");
        TunnelStatusMessage = "Disconnected.";
        PublicIpText = null;
        RefreshPublicIpAsync();
        ReportVpnConnectionStateAsync(isConnected: false);
    }

    /// <summary>
    /// Takes the names and address the engine reports. The map pin is updated only when the engine
    /// names a city; otherwise the pin set at dial time stays.
    /// </summary>
    private void ApplyConnectedLocation(Location location)
    {
        ConnectedCountryName = location.Country?.Name;
        ConnectedCountryIso = location.Country?.ISOCode;
        ConnectedCityName = location.City?.Name;
        ConnectedIpAddress = location.Ip;
        var located = location.City;
        if (located != null)
        {
            // A city without coordinates takes them from the catalogue entry of the same name.
            var pinned = located.Latitude == 0 && located.Longitude == 0
                ? AllCities.FirstOrDefault(city => city.CountrySlug == located.CountrySlug && city.Name == located.Name) ?? located
                : located;
            // Map properties are raised here directly because the pin can move even when the
            // country and city names don't change.
            _connectedPin = (pinned.Longitude, pinned.Latitude);
            RaiseLocationChanged();
        }
        DiagnosticLog.Write(
            "ConnectedLocationChanged fired: Country=" + location.Country?.Name + ", ISO=" + location.Country?.ISOCode
            + ", City=" + location.City?.Name + ", Ip=" + location.Ip,
            "ConnectedLocationChanged");
    }

    /// <summary>Brings the app's connected state in line with what the engine reports.</summary>
    private void SyncWithSdk(string reason)
    {
        // Before initialization there is no engine to ask. During a pause the tunnel is down on
        // purpose and the pause state owns the display, so the sync leaves it alone.
        if (!_vpn.IsInitialized || IsPaused)
        {
            return;
        }
        VPNStatus status;
        try
        {
            status = _vpn.GetStatus();
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write(ex, "SyncWithSdk: could not ask the engine");
            return;
        }
        DiagnosticLog.Write(
            $"{reason}: engine says {status}, app says connected={IsConnected}, connecting={IsConnecting}",
            "SyncWithSdk");
        // The engine has a tunnel the app hasn't marked as up, for example one still running at
        // launch or after a wake. The app adopts it just as the Connected handler would, and a
        // missed drop is not treated as wanted.
        if (status == VPNStatus.CONNECTED && !IsConnected)
        {
            var connectedAt = _vpn.GetConnectedTime();
            IsConnected = true;
            IsConnecting = false;
            _expectDisconnect = false;
            // DateTime.MinValue means the engine gave no time, so now is used instead. An
            // Unspecified kind is read as local time, so a 10:00 value on a UTC+2 machine becomes
            // 08:00 UTC and the elapsed counter isn't shifted by the offset.
            _connectedSince = connectedAt == DateTime.MinValue
                ? DateTimeOffset.UtcNow
                : new DateTimeOffset(connectedAt.Kind == DateTimeKind.Unspecified
                    ? DateTime.SpecifyKind(connectedAt, DateTimeKind.Local)
                    : connectedAt);
            TunnelStatusMessage = "Connected.";
            RefreshConnectedElapsedText();
            _statsTimer.Start();
            RefreshExternalIpAsync();
            ReportVpnConnectionStateAsync(isConnected: true);
            // The location lookup runs on a worker thread. The continuation returns to the UI
            // context and is dropped if the tunnel went down in the meantime.
            Task.Run(() => _vpn.TryGetConnectedLocation())
                .ContinueWith(task =>
                {
                    var location = task.Result;
                    if (location != null && IsConnected)
                    {
                        ApplyConnectedLocation(location);
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());
            return;
        }
        // The opposite mismatch: the app shows a tunnel the engine no longer has, so the app is
        // brought down to match.
        if (status == VPNStatus.DISCONNECTED && IsConnected)
        {
            ApplyDisconnected("The engine reports no tunnel any more (found when checking: " + reason + ").");
        }
    }

    /// <summary>
    /// Acts only on resume, on the UI dispatcher. It waits 3 seconds for the network and engine to
    /// settle, then syncs. When idle it refreshes the public IP. When live it waits 12 more
    /// seconds, so about 15 in all, before verifying the tunnel.
    /// </summary>
    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode != PowerModes.Resume)
        {
            return;
        }
        Application.Current?.Dispatcher.InvokeAsync(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(3)).ConfigureAwait(true);
            SyncWithSdk("laptop woke up");
            if (!IsLive)
            {
                _ = RefreshPublicIpAsync();
                return;
            }
            await Task.Delay(TimeSpan.FromSeconds(12)).ConfigureAwait(true);
            await VerifyTunnelAsync().ConfigureAwait(true);
        });
    }

    /// <summary>
    /// Any response, even an error status, is Alive, since the question is whether traffic gets
    /// through rather than what the server said. The per-call token sets a shorter deadline than
    /// the client's 15-second timeout, and either timeout ends up as Dead.
    /// </summary>
    private async Task<TunnelProbe> ProbeTunnelAsync(TimeSpan timeout)
    {
        try
        {
            using var cancel = new CancellationTokenSource(timeout);
            using var request = new HttpRequestMessage(HttpMethod.Get, PublicIpUrl);
            using var response = await ExternalIpHttpClient.SendAsync(request, cancel.Token).ConfigureAwait(true);
            return TunnelProbe.Alive;
        }
        catch (HttpRequestException)
        {
            return TunnelProbe.Dead;
        }
        catch (OperationCanceledException)
        {
            return TunnelProbe.Dead;
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write(ex, "ProbeTunnelAsync: no verdict");
            return TunnelProbe.Inconclusive;
        }
    }

    /// <summary>
    /// The streak is reset whenever the state doesn't qualify, so it never carries over into a new
    /// connection. Dead, Dead reaches 2 and triggers verification; Dead, Alive, Dead leaves the
    /// count at 1.
    /// </summary>
    private async Task TunnelProbeTickAsync()
    {
        if (!IsConnected || IsConnecting || IsPaused || _verifyingTunnel)
        {
            _failedTunnelProbes = 0;
            return;
        }
        var probe = await ProbeTunnelAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(true);
        // Checked again after the probe, because the tunnel may have dropped during the 10-second
        // wait.
        if (!IsConnected)
        {
            return;
        }
        if (probe == TunnelProbe.Alive)
        {
            _failedTunnelProbes = 0;
        }
        else if (probe == TunnelProbe.Dead)
        {
            _failedTunnelProbes++;
            if (_failedTunnelProbes >= FailedProbesBeforeVerifying)
            {
                await VerifyTunnelAsync().ConfigureAwait(true);
            }
        }
    }

    /// <summary>
    /// Makes up to two 8-second probes, 3 seconds apart. Any Alive clears the streak, and an
    /// Inconclusive result gives up without acting. Only two Dead results in a row reach
    /// RestartStaleTunnel. State is re-checked before each probe because the delays leave room for
    /// a disconnect or pause.
    /// </summary>
    private async Task VerifyTunnelAsync()
    {
        if (_verifyingTunnel || !IsConnected || IsConnecting || IsPaused)
        {
            return;
        }
        _verifyingTunnel = true;
        try
        {
            for (var attempt = 0; attempt < 2; attempt++)
            {
                if (attempt > 0)
                {
                    await Task.Delay(TimeSpan.FromSeconds(3)).ConfigureAwait(true);
                }
                if (!IsConnected || IsPaused)
                {
                    return;
                }
                var probe = await ProbeTunnelAsync(TimeSpan.FromSeconds(8)).ConfigureAwait(true);
                if (probe == TunnelProbe.Alive)
                {
                    _failedTunnelProbes = 0;
                    return;
                }
                if (probe == TunnelProbe.Inconclusive)
                {
                    return;
                }
            }
            RestartStaleTunnel();
        }
        finally
        {
            _verifyingTunnel = false;
        }
    }

    /// <summary>
    /// Restarts at most once per cooldown, so a second dead verdict six minutes after a restart is
    /// ignored, while one after ten minutes acts. The redial flag is set before Disconnect so the
    /// Disconnected handler finds it.
    /// </summary>
    private void RestartStaleTunnel()
    {
        if (!IsConnected || IsConnecting || IsPaused || DateTimeOffset.UtcNow - _lastTunnelRestart < TunnelRestartCooldown)
        {
            return;
        }
        _lastTunnelRestart = DateTimeOffset.UtcNow;
        _failedTunnelProbes = 0;
        _redialAfterDisconnect = true;
        DiagnosticLog.Write("The tunnel is up but carries no traffic: restarting it on the same location", "StaleTunnel");
        _expectDisconnect = true;
        _vpn.Disconnect();
    }

    /// <summary>
    /// A dedicated dial is repeated as dedicated. Otherwise the stored country and city are used,
    /// and two nulls dial the fastest server again.
    /// </summary>
    private void RedialLast()
    {
        if (_lastDialDedicated)
        {
            ConnectToDedicatedIp();
            return;
        }
        ConnectTo(_lastDialCountry, _lastDialCity);
    }

    private async Task RedialLastAsync()
    {
        // The pause gives the engine time to settle after the disconnect. The redial is skipped if
        // a dial has started meanwhile or the user has paused.
        await Task.Delay(TimeSpan.FromSeconds(1.5)).ConfigureAwait(true);
        if (!IsLive && !IsPaused)
        {
            RedialLast();
        }
    }

    public bool HasSubscriptionNotice => !string.IsNullOrEmpty(SubscriptionNotice);

    public bool HasUpdateNotice => !string.IsNullOrEmpty(UpdateNotice);

    private async Task CheckForUpdateAfterStartAsync()
    {
        await Task.Delay(FirstUpdateCheckDelay).ConfigureAwait(true);
        await CheckForUpdateAsync().ConfigureAwait(true);
    }

    private async Task CheckForUpdateAsync()
    {
        // A null result changes nothing, including a notice that is already showing.
        var update = await new UpdateChecker(WebsiteBaseUrl).CheckAsync().ConfigureAwait(true);
        if (update == null)
        {
            return;
        }
        _updateUrl = update.Url;
        // Three components (major.minor.build) are compared, so a dismissed "2.4.1" still matches
        // whatever the fourth number is.
        _updateVersionText = update.Version.ToString(3);
        // Dismissal is stored per version, so a later, newer version shows its notice again.
        if (AppPreferences.GetString(AppPreferences.DismissedUpdate) == _updateVersionText)
        {
            return;
        }
        UpdateNotice = "A new version of JalviFen is available (" + _updateVersionText + ").";
    }

    [RelayCommand]
    private void DownloadUpdate()
    {
        if (_updateUrl == null)
        {
            return;
        }
        try
        {
            // Shell execution opens the address with the system's default handler instead of
            // trying to run it as a program.
            Process.Start(new ProcessStartInfo(_updateUrl) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write(ex, "DownloadUpdate: couldn't open the download address");
        }
    }

    [RelayCommand]
    private void DismissUpdate()
    {
        // With no update seen yet, only the notice is cleared and nothing is stored.
        if (_updateVersionText != null)
        {
            AppPreferences.SetString(AppPreferences.DismissedUpdate, _updateVersionText);
        }
        UpdateNotice = null;
    }

    public bool ShowRefreshButton => !HasVpnAccess;

    /// <summary>
    /// A dial in progress counts as live, so the location card and map already show the target
    /// being dialled.
    /// </summary>
    private bool IsLive => IsConnected || IsConnecting;

    /// <summary>
    /// Order matters: connected wins over connecting, and paused shows only while neither is true.
    /// </summary>
    public string PowerStatusText
    {
        get
        {
            if (IsConnected)
            {
                return "Protected | " + (ConnectedElapsedText ?? "00:00:00");
            }
            if (IsConnecting)
            {
                return "Connecting...";
            }
            return IsPaused ? "Paused" : "Not protected";
        }
    }

    public string LocationLabel => IsLive ? "Connected to" : "Selected location";

    /// <summary>
    /// While live it shows the connected names. A null country name while live means the tunnel was
    /// adopted by SyncWithSdk before the engine reported a location. When idle, dedicated IP comes
    /// first, then fastest, then the picked country and city, then a prompt.
    /// </summary>
    public string LocationTitle
    {
        get
        {
            if (IsLive)
            {
                if (ConnectedCountryName == null)
                {
                    return "Connecting...";
                }
                return ConnectedCityName != null
                    ? ConnectedCountryName + " – " + ConnectedCityName
                    : ConnectedCountryName;
            }
            if (UseDedicatedIp)
            {
                return "My dedicated IP – " + DedicatedCountryName;
            }
            if (UseFastestServer)
            {
                return "Fastest location";
            }
            if (SelectedCountry != null)
            {
                return SelectedCity != null
                    ? SelectedCountry.Name + " – " + SelectedCity.Name
                    : SelectedCountry.Name;
            }
            return "Choose a location";
        }
    }

    /// <summary>
    /// The fastest server has no country until dialled, so it shows no flag.
    /// </summary>
    public string? LocationIso
    {
        get
        {
            if (IsLive)
            {
                return ConnectedCountryIso;
            }
            if (UseDedicatedIp)
            {
                return DedicatedIp?.Country;
            }
            return UseFastestServer ? null : SelectedCountry?.ISOCode;
        }
    }

    public bool ShowFlag => LocationIso != null;

    /// <summary>
    /// Uses the same order as LocationTitle. The fastest server has no pin, and a picked city wins
    /// over its country.
    /// </summary>
    private (double Longitude, double Latitude)? PinTarget
    {
        get
        {
            if (IsLive)
            {
                return _connectedPin;
            }
            if (UseDedicatedIp)
            {
                var dedicated = DedicatedCountry;
                return dedicated != null ? (dedicated.Longitude, dedicated.Latitude) : null;
            }
            if (UseFastestServer)
            {
                return null;
            }
            if (SelectedCity != null)
            {
                return (SelectedCity.Longitude, SelectedCity.Latitude);
            }
            if (SelectedCountry != null)
            {
                return (SelectedCountry.Longitude, SelectedCountry.Latitude);
            }
            return null;
        }
    }

    /// <summary>
    /// NaN is how the map is told to draw no pin.
    /// </summary>
    public double MapPinLongitude => PinTarget?.Longitude ?? double.NaN;

    public double MapPinLatitude => PinTarget?.Latitude ?? double.NaN;

    /// <summary>
    /// Without a pin the map centres on longitude 10 and latitude 22 and spans 300 degrees. With a
    /// pin it centres on the pin and spans 40 degrees.
    /// </summary>
    public double MapCenterLongitude => PinTarget?.Longitude ?? 10;

    public double MapCenterLatitude => PinTarget?.Latitude ?? 22;

    public double MapSpanLongitude => PinTarget.HasValue ? 40 : 300;

    /// <summary>
    /// While live it shows the city, falling back to the country; when idle it reuses
    /// LocationTitle.
    /// </summary>
    public string MapChipTitle => IsLive ? ConnectedCityName ?? ConnectedCountryName ?? string.Empty : LocationTitle;

    /// <summary>
    /// Shown only once connected, not while dialling, since the address is known only after the
    /// tunnel is up.
    /// </summary>
    public string? MapChipIp => IsConnected && !string.IsNullOrEmpty(ConnectedIpAddress)
        ? "VPN IP: " + ConnectedIpAddress
        : null;

    /// <summary>
    /// Hidden while live, because PublicIpText is the address outside the tunnel.
    /// </summary>
    public string? IdleIpText => IsLive ? null : PublicIpText;

    /// <summary>
    /// Makes up to four attempts, waiting 0, 3, 8 and then 20 seconds before each (31 seconds of
    /// waiting at most). It stops at the first success or as soon as a connection starts.
    /// </summary>
    private async Task RefreshPublicIpAsync()
    {
        if (_refreshingPublicIp || IsLive)
        {
            return;
        }
        _refreshingPublicIp = true;
        try
        {
            foreach (var delaySeconds in new[] { 0, 3, 8, 20 })
            {
                if (delaySeconds > 0)
                {
                    await Task.Delay(TimeSpan.FromSeconds(delaySeconds)).ConfigureAwait(true);
                }
                if (IsLive)
                {
                    return;
                }
                if (await TryRefreshPublicIpOnceAsync().ConfigureAwait(true))
                {
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write(ex, "RefreshPublicIpAsync failed");
        }
        finally
        {
            _refreshingPublicIp = false;
        }
    }

    /// <summary>
    /// The backend's answer is preferred. The engine's current location fills in the address only
    /// if the backend gave none, and it also supplies the place, joining the non-blank city and
    /// country names with ", ". It returns false, so the caller retries, when no address was found.
    /// </summary>
    private async Task<bool> TryRefreshPublicIpOnceAsync()
    {
        string? ip = null;
        string? place = null;
        try
        {
            using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            using var request = new HttpRequestMessage(HttpMethod.Get, PublicIpUrl);
            using var response = await ExternalIpHttpClient.SendAsync(request, cancel.Token).ConfigureAwait(true);
            // An error page is no address: it fails the lookup like no answer does.
            response.EnsureSuccessStatusCode();
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(true);
            ip = body.Trim();
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write(ex.Message, "RefreshPublicIpAsync: ip lookup failed (will retry)");
        }

        if (_vpn.IsInitialized)
        {
            try
            {
                // The engine call is moved off the UI thread; the continuation comes back to it.
                var current = await Task.Run(() => _vpn.GetCurrentLocation()).ConfigureAwait(true);
                ip = !string.IsNullOrEmpty(ip) ? ip : current?.Ip;
                place = string.Join(", ",
                    new[] { current?.City?.Name, current?.Country?.Name }.Where(part => !string.IsNullOrWhiteSpace(part)));
            }
            catch (Exception ex)
            {
                DiagnosticLog.Write(ex.Message, "RefreshPublicIpAsync: location lookup failed");
            }
        }

        // Checked again after the awaits: if a dial started meanwhile, the outside address must
        // not be shown.
        if (IsLive || string.IsNullOrEmpty(ip))
        {
            return false;
        }
        PublicIpText = string.IsNullOrEmpty(place) ? "Your IP: " + ip : "Your IP: " + ip + " · " + place;
        return true;
    }

    /// <summary>
    /// Stays enabled while connected or dialling, so the user can always stop even when CanConnect
    /// is false.
    /// </summary>
    public bool IsPowerButtonEnabled => CanConnect || IsConnected || IsConnecting;

    /// <summary>
    /// The computed display properties depend on many fields at once, so any relevant change
    /// notifies all of them together rather than working out which ones moved.
    /// </summary>
    private void RaiseLocationChanged()
    {
        foreach (var name in new[]
                 {
                     nameof(PowerStatusText), nameof(LocationLabel), nameof(LocationTitle), nameof(LocationIso),
                     nameof(ShowFlag), nameof(MapPinLongitude), nameof(MapPinLatitude), nameof(MapCenterLongitude),
                     nameof(MapCenterLatitude), nameof(MapSpanLongitude), nameof(MapChipTitle), nameof(MapChipIp),
                     nameof(IsPowerButtonEnabled), nameof(IdleIpText),
                 })
        {
            OnPropertyChanged(name);
        }
    }

    /// <summary>
    /// Order matters. Paused resumes, connected disconnects (marked as wanted), and dialling
    /// cancels. Otherwise it syncs first so a tunnel the engine already has is adopted rather than
    /// dialled again.
    /// </summary>
    [RelayCommand]
    private void TogglePower()
    {
        if (IsPaused)
        {
            ResumeNow();
            return;
        }
        if (IsConnected)
        {
            _expectDisconnect = true;
            _vpn.Disconnect();
            return;
        }
        if (IsConnecting)
        {
            _vpn.Cancel();
            return;
        }
        SyncWithSdk("connect pressed");
        if (!IsConnected)
        {
            Connect();
        }
    }

    [RelayCommand]
    private void ChangeLocation()
    {
        OpenLocations?.Invoke();
    }

    /// <summary>
    /// Fires when the language the account asked for differs from the one in use.
    /// </summary>
    public event EventHandler? AccountLanguageChanged;

    // An empty stored value is not something the user asked for.
    private void ApplyAccountLanguage(string? code)
    {
        if (string.IsNullOrEmpty(code))
        {
            return;
        }
        // The event fires only when Set actually changed the current language; a code equal to the
        // current one does nothing.
        var previous = AppLanguage.Current;
        AppLanguage.Set(code);
        if (AppLanguage.Current != previous)
        {
            AccountLanguageChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Re-reads the account and takes over a language changed since this session started.
    /// Silent on failure: the launch load has already reported anything wrong the backend can say.</summary>
    public async Task RefreshAccountLanguageAsync()
    {
        try
        {
            var profile = await _api.GetProfileAsync().ConfigureAwait(true);
            Email = profile.Email;
            var subscription = SubscriptionSummary.Describe(profile.Subscription, DateTimeOffset.Now);
            SubscriptionLine = subscription.Line;
            SubscriptionNotice = subscription.Notice;
            ApplyAccountLanguage(profile.PreferredLanguage);

            // Only reloads when VPN access changed, so the common refresh stays a single read.
            if ((profile.Subscription?.GrantsVpnAccess ?? false) != HasVpnAccess)
            {
                await LoadAsync().ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write(ex, "RefreshAccountLanguageAsync failed");
        }
    }

    /// <summary>
    /// Minutes arrive as the command parameter text; a non-numeric value or no connection makes
    /// this do nothing. IsPaused and _expectDisconnect are set before Disconnect so the
    /// Disconnected handler treats the drop as wanted. The tick handler is removed before being
    /// added so repeated pauses never attach it twice.
    /// </summary>
    [RelayCommand]
    private void Pause(string? minutes)
    {
        if (!IsConnected || !int.TryParse(minutes, out var pauseMinutes))
        {
            return;
        }
        _pausedUntil = DateTimeOffset.UtcNow.AddMinutes(pauseMinutes);
        IsPaused = true;
        UpdatePauseCountdown();
        _pauseTimer.Tick -= OnPauseTick;
        _pauseTimer.Tick += OnPauseTick;
        _pauseTimer.Start();
        DiagnosticLog.Write($"Pausing the VPN for {pauseMinutes} minutes", "Pause");
        _expectDisconnect = true;
        _vpn.Disconnect();
    }

    /// <summary>
    /// Used both when the countdown runs out and from the power button. It clears the pause before
    /// redialling, because RedialLastAsync and SyncWithSdk both stand back while paused.
    /// </summary>
    [RelayCommand]
    private void ResumeNow()
    {
        if (!IsPaused)
        {
            return;
        }
        _pauseTimer.Stop();
        IsPaused = false;
        PauseCountdownText = null;
        RedialLast();
    }

    private void OnPauseTick(object? sender, EventArgs e)
    {
        if (DateTimeOffset.UtcNow >= _pausedUntil)
        {
            ResumeNow();
            return;
        }
        UpdatePauseCountdown();
    }

    /// <summary>
    /// Minutes are total minutes, so 1 hour 5 minutes 7 seconds left shows "65:07". A time already
    /// past is clamped to "00:00".
    /// </summary>
    private void UpdatePauseCountdown()
    {
        var remaining = _pausedUntil - DateTimeOffset.UtcNow;
        if (remaining < TimeSpan.Zero)
        {
            remaining = TimeSpan.Zero;
        }
        PauseCountdownText = $"Resumes in {(int)remaining.TotalMinutes:00}:{remaining.Seconds:00}";
    }

    /// <summary>
    /// The preference defaults to off. The flag is set even when the conditions fail, so a later
    /// catalogue reload never auto-connects. It runs after RestoreLastLocation, so it dials the
    /// restored choice.
    /// </summary>
    private void TryAutoConnect()
    {
        if (_autoConnectTried || !AppPreferences.GetBool(AppPreferences.AutoConnectOnStart, false))
        {
            return;
        }
        _autoConnectTried = true;
        if (CanConnect && HasVpnAccess && !IsLive)
        {
            DiagnosticLog.Write("Auto-connecting at start-up (setting is on)", "AutoConnect");
            Connect();
        }
    }

    /// <summary>
    /// Stored as "fastest", which RestoreLastLocation treats as nothing to restore.
    /// </summary>
    public void SelectFastest()
    {
        UseDedicatedIp = false;
        UseFastestServer = true;
        AppPreferences.SetString(AppPreferences.LastLocation, "fastest");
    }

    /// <summary>
    /// Ignored when the account has no dedicated IP, so the dedicated choice can't be stored
    /// without one.
    /// </summary>
    public void SelectDedicated()
    {
        if (!HasDedicatedIp)
        {
            return;
        }
        UseFastestServer = false;
        UseDedicatedIp = true;
        AppPreferences.SetString(AppPreferences.LastLocation, "dedicated");
    }

    /// <summary>
    /// On a failed request the previous value is kept. If the account no longer has a dedicated IP,
    /// a dedicated selection falls back to fastest. If it has one, the app is idle and "dedicated"
    /// was the last saved choice, that choice is restored here.
    /// </summary>
    public async Task RefreshDedicatedIpAsync()
    {
        try
        {
            DedicatedIp = await _api.GetDedicatedIpAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write(ex, "RefreshDedicatedIpAsync failed");
            return;
        }
        if (!HasDedicatedIp)
        {
            if (UseDedicatedIp)
            {
                UseDedicatedIp = false;
                UseFastestServer = true;
            }
            return;
        }
        if (!UseDedicatedIp && !IsLive && AppPreferences.GetString(AppPreferences.LastLocation) == "dedicated")
        {
            UseFastestServer = false;
            UseDedicatedIp = true;
        }
    }

    /// <summary>
    /// Prefers the catalogue instances so the selection matches the list items, falling back to the
    /// objects passed in. The country is set first because its change handler resets the city. The
    /// choice is stored as "ISO|city", with an empty city part for a whole country.
    /// </summary>
    public void SelectLocation(Country country, City? city)
    {
        UseDedicatedIp = false;
        UseFastestServer = false;
        SelectedCountry = Countries.FirstOrDefault(candidate => candidate.ISOCode == country.ISOCode) ?? country;
        SelectedCity = city == null
            ? null
            : FilteredCities.FirstOrDefault(candidate => candidate.Name == city.Name) ?? city;
        AppPreferences.SetString(AppPreferences.LastLocation, country.ISOCode + "|" + SelectedCity?.Name);
    }

    /// <summary>
    /// Reverses SelectLocation's format. "FR|Paris" selects that country and, if listed, that city;
    /// "FR|" selects the country and clears any auto-picked city. An unknown code leaves the
    /// fastest choice in place.
    /// </summary>
    private void RestoreLastLocation()
    {
        var stored = AppPreferences.GetString(AppPreferences.LastLocation);
        if (stored == null || stored == "fastest")
        {
            return;
        }
        var parts = stored.Split('|');
        var country = Countries.FirstOrDefault(candidate => candidate.ISOCode == parts[0]);
        if (country == null)
        {
            return;
        }
        UseFastestServer = false;
        SelectedCountry = country;
        SelectedCity = parts.Length > 1 && parts[1].Length > 0
            ? FilteredCities.FirstOrDefault(city => city.Name == parts[1])
            : null;
    }

    public string VpnAccountStatusText => VpnEnabled ? "Active" : "Inactive";

    /// <summary>
    /// Cities are tied to a country by slug, not by ISO code.
    /// </summary>
    public IEnumerable<City> FilteredCities => SelectedCountry == null
        ? Array.Empty<City>()
        : AllCities.Where(city => city.CountrySlug == SelectedCountry.CountrySlug);

    /// <summary>
    /// Reads the profile, then the VPN status. Only with access does it fetch and store the
    /// credentials, prepare the engine and refresh the dedicated IP. Without access it clears the
    /// dedicated choice and drops any live tunnel. An unauthorized answer signs out; any other API
    /// error is shown as StatusMessage.
    /// </summary>
    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        StatusMessage = null;
        try
        {
            var profile = await _api.GetProfileAsync().ConfigureAwait(true);
            Email = profile.Email;
            ApplyAccountLanguage(profile.PreferredLanguage);
            var status = await _api.GetVpnStatusAsync().ConfigureAwait(true);
            VpnEnabled = status.Enabled;
            HasVpnAccess = profile.Subscription?.GrantsVpnAccess ?? false;
            var subscription = SubscriptionSummary.Describe(profile.Subscription, DateTimeOffset.Now);
            SubscriptionLine = subscription.Line;
            SubscriptionNotice = subscription.Notice;
            if (HasVpnAccess)
            {
                // Credentials are fetched and stored on every load, so a changed username or
                // password reaches the engine at the next hourly refresh.
                var credentials = await _api.GetVpnCredentialsAsync().ConfigureAwait(true);
                await _credentialStore.SaveVpnCredentialsAsync(credentials).ConfigureAwait(true);
                PrepareVpn(credentials);
                await RefreshDedicatedIpAsync().ConfigureAwait(true);
            }
            else
            {
                DedicatedIp = null;
                UseDedicatedIp = false;
                TunnelStatusMessage = "No active subscription — manage it on the website to start connecting.";
                if (IsConnected)
                {
                    DiagnosticLog.Write("Subscription no longer grants VPN access while connected — disconnecting.", "LoadAsync");
                    _vpn.Disconnect();
                }
            }
        }
        catch (ApiException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
        {
            // Released first so no timer or engine handler reacts to the disconnect and sign-out
            // that follow.
            ReleaseForSignOut();
            if (IsConnected)
            {
                DiagnosticLog.Write("Access token revoked server-side while connected — disconnecting.", "LoadAsync");
                _vpn.Disconnect();
                // Said here, as the Disconnected handler is released and won't see this unwanted drop.
                NotifyConnectionLostIfWindowInBackground();
            }
            await _credentialStore.ClearAsync().ConfigureAwait(true);
            OnLoggedOut();
        }
        catch (ApiException ex)
        {
            StatusMessage = ex.Error.Message ?? "Could not load your account.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Initialize may finish later than this call. In that case the Initialized event enables
    /// connecting and loads the catalogue. An exception leaves connecting disabled until the next
    /// successful load.
    /// </summary>
    private void PrepareVpn(VpnCredentials credentials)
    {
        try
        {
            _vpn.Initialize(
                _configuration["Atom:SecretKey"] ?? string.Empty,
                _configuration["Atom:ServiceName"] ?? "JalviFenService",
                _configuration["Atom:InstalledDirectoryFolderName"] ?? "JalviFen",
                _configuration["Atom:VpnInterfaceName"] ?? "JalviFen");
            _vpn.SetCredentials(credentials.VpnUsername, credentials.VpnPassword);
            if (_vpn.IsInitialized)
            {
                CanConnect = true;
                TunnelStatusMessage = "Ready to connect.";
                LoadServerListAsync();
            }
            else
            {
                TunnelStatusMessage = "Starting the VPN engine...";
            }
        }
        catch (Exception ex)
        {
            CanConnect = false;
            DiagnosticLog.Write(ex, "PrepareVpn failed");
            TunnelStatusMessage = "VPN is currently unavailable.";
        }
    }

    /// <summary>
    /// The current selection is remembered by ISO code and city name, because the new catalogue
    /// replaces the old objects. It is re-applied afterwards against the new lists. Countries are
    /// sorted by name before the map points are built.
    /// </summary>
    private async Task LoadServerListAsync()
    {
        try
        {
            var countries = await Task.Run(() => _vpn.GetCountries()).ConfigureAwait(true);
            var cities = await Task.Run(() => _vpn.GetCities()).ConfigureAwait(true);
            var previousCountryIso = SelectedCountry?.ISOCode;
            var previousCityName = SelectedCity?.Name;

            Countries = new ObservableCollection<Country>(countries.OrderBy(country => country.Name));
            ServerPoints = Countries.Select(country => new System.Windows.Point(country.Longitude, country.Latitude)).ToList();
            AllCities = new ObservableCollection<City>(cities);

            if (SelectedCountry == null && UseFastestServer)
            {
                RestoreLastLocation();
            }
            // Auto-connect runs before the earlier selection is re-applied. On the first load that
            // earlier selection is empty anyway.
            TryAutoConnect();

            if (previousCountryIso != null)
            {
                SelectedCountry = Countries.FirstOrDefault(country => country.ISOCode == previousCountryIso);
            }
            if (previousCityName != null)
            {
                SelectedCity = FilteredCities.FirstOrDefault(city => city.Name == previousCityName);
            }
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write(ex, "LoadServerList failed");
        }
    }

    /// <summary>
    /// The dedicated choice is dialled only if a dedicated IP still exists; otherwise the fastest
    /// choice passes nulls and the engine picks the country.
    /// </summary>
    [RelayCommand]
    private void Connect()
    {
        if (UseDedicatedIp && HasDedicatedIp)
        {
            ConnectToDedicatedIp();
            return;
        }
        ConnectTo(UseFastestServer ? null : SelectedCountry, UseFastestServer ? null : SelectedCity);
    }

    /// <summary>
    /// The card and pin are filled before dialling so the target shows at once. A dial that fails
    /// later reports through the DialError handler; this catch covers only failures raised while
    /// starting the dial.
    /// </summary>
    private void ConnectToDedicatedIp()
    {
        var dedicated = DedicatedIp;
        var host = dedicated?.Host;
        if (dedicated == null || string.IsNullOrEmpty(host))
        {
            return;
        }
        _lastDialDedicated = true;
        IsConnecting = true;
        try
        {
            var country = DedicatedCountry;
            _connectedPin = country != null ? (country.Longitude, country.Latitude) : null;
            ConnectedCountryName = DedicatedCountryName;
            ConnectedCountryIso = dedicated.Country;
            ConnectedCityName = null;
            TunnelStatusMessage = "Connecting to your dedicated IP in " + DedicatedCountryName + "...";
            DiagnosticLog.Write(
                "ConnectToDedicatedIp() invoked: host=" + host + ", ip=" + dedicated.Ip
                + ", offered=[" + string.Join(", ", dedicated.Protocols ?? Array.Empty<string>()) + "]",
                "Connect");
            var dialed = _vpn.ConnectDedicated(host, dedicated.Ip, dedicated.Protocols);
            DiagnosticLog.Write("ConnectToDedicatedIp() dialing with protocols [" + dialed + "]", "Connect");
        }
        catch (Exception ex)
        {
            IsConnecting = false;
            DiagnosticLog.Write(ex, "Connect to the dedicated IP failed");
            TunnelStatusMessage = "Could not start connecting to your dedicated IP. Please try again.";
        }
    }

    /// <summary>
    /// The target is remembered before anything can fail, so a redial repeats it. A null country
    /// falls back to the engine's best country. The protocol comes from the city, then the country,
    /// then the engine's first protocol, and with none at all nothing is dialled.
    /// </summary>
    private void ConnectTo(Country? country, City? city)
    {
        _lastDialDedicated = false;
        _lastDialCountry = country;
        _lastDialCity = city;
        IsConnecting = true;
        try
        {
            DiagnosticLog.Write(
                "ConnectTo() invoked: country=" + (country?.Name ?? "null") + ", city=" + (city?.Name ?? "null"),
                "Connect");
            var target = country ?? _vpn.GetBestAvailableCountry();
            var protocol = city?.RecommendedProtocol ?? target.RecommendedProtocol ?? _vpn.GetProtocols().FirstOrDefault();
            DiagnosticLog.Write(
                string.Format(
                    "ConnectTo() resolved: country={0} ({1}), protocol={2}, usedFallbackCountry={3}",
                    target.Name, target.ISOCode, protocol?.ToString() ?? "null", country == null),
                "Connect");
            if (protocol == null)
            {
                IsConnecting = false;
                TunnelStatusMessage = "No servers are available to connect to right now.";
                return;
            }

            _connectedPin = city != null ? (city.Longitude, city.Latitude) : (target.Longitude, target.Latitude);
            ConnectedCountryName = target.Name;
            ConnectedCountryIso = target.ISOCode;
            ConnectedCityName = city?.Name;
            // Only explicit picks go into recents; a fastest dial doesn't.
            if (country != null)
            {
                RecentLocations.Add(target.ISOCode, city?.Name);
            }

            if (city != null)
            {
                TunnelStatusMessage = "Connecting to " + city.Name + ", " + target.Name + "...";
                _vpn.Connect(city, protocol);
            }
            else
            {
                TunnelStatusMessage = "Connecting to " + target.Name + "...";
                _vpn.Connect(target, protocol);
            }
        }
        catch (Exception ex)
        {
            IsConnecting = false;
            DiagnosticLog.Write(ex, "Connect failed");
            TunnelStatusMessage = "Could not start connecting. Please try again.";
        }
    }

    /// <summary>
    /// Hours are total hours, so a tunnel up for 26 hours, 3 minutes and 9 seconds shows "26:03:09"
    /// rather than wrapping at a day.
    /// </summary>
    private void RefreshConnectedElapsedText()
    {
        if (_connectedSince is not { } since)
        {
            ConnectedElapsedText = null;
            return;
        }
        var elapsed = DateTimeOffset.UtcNow - since;
        ConnectedElapsedText = ((int)elapsed.TotalHours).ToString("00") + ":" + elapsed.ToString("mm\\:ss");
    }

    /// <summary>
    /// Waits 1.5 seconds for routing to settle. The same endpoint now answers through the tunnel,
    /// and its answer replaces any address the engine reported.
    /// </summary>
    private async Task RefreshExternalIpAsync()
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(1.5)).ConfigureAwait(true);
            var ip = await ExternalIpHttpClient.GetStringAsync(PublicIpUrl).ConfigureAwait(true);
            ConnectedIpAddress = ip.Trim();
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write(ex, "RefreshExternalIpAsync failed");
        }
    }

    /// <summary>
    /// Best effort: a failed report is logged and the connection itself is not affected.
    /// </summary>
    private async Task ReportVpnConnectionStateAsync(bool isConnected)
    {
        try
        {
            await _api.ReportVpnConnectionStateAsync(isConnected).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write(ex, "ReportVpnConnectionStateAsync failed");
        }
    }

    [RelayCommand]
    private void Disconnect()
    {
        _vpn.Disconnect();
    }

    [RelayCommand]
    private async Task ManageSubscriptionAsync()
    {
        await OpenWebsiteWithHandoffAsync("plans", "/plans", "manage your subscription").ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task ManageAccountAsync()
    {
        await OpenWebsiteWithHandoffAsync("my-vpn", "/my-vpn", "manage your account").ConfigureAwait(true);
    }

    private async Task OpenWebsiteWithHandoffAsync(string redirectKey, string fallbackPath, string reason)
    {
        var path = await HandoffPathAsync(redirectKey, fallbackPath).ConfigureAwait(true);
        OpenWebsite(path, reason);
    }

    /// <summary>
    /// The token is escaped, but the redirect key is appended as given, so keys must already be
    /// safe in a URL. If the request fails, the plain fallback path is returned and the site opens
    /// without a handoff token.
    /// </summary>
    public async Task<string> HandoffPathAsync(string redirectKey, string fallbackPath)
    {
        try
        {
            var token = await _api.RequestWebviewHandoffAsync().ConfigureAwait(true);
            return "/session-handoff?token=" + Uri.EscapeDataString(token) + "&redirect=" + redirectKey;
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write(ex, "RequestWebviewHandoffAsync failed, opening " + fallbackPath + " without a handoff token");
            return fallbackPath;
        }
    }

    /// <summary>
    /// If the opener throws, the message names the base address so the user can still go there by
    /// hand.
    /// </summary>
    private void OpenWebsite(string path, string reason)
    {
        try
        {
            _openWebsite(WebsiteBaseUrl + path);
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write(ex, "OpenWebsite failed for " + path);
            TunnelStatusMessage = "Couldn't open " + reason + ". Visit " + WebsiteBaseUrl + " instead.";
        }
    }

    /// <summary>
    /// A failed server logout is logged only; the local sign-out always goes ahead. Releasing comes
    /// before Disconnect so no handler reacts, and the pause flag is cleared before the credentials
    /// are removed.
    /// </summary>
    [RelayCommand]
    private async Task LogoutAsync()
    {
        try
        {
            await _api.LogoutAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write(ex, "LogoutAsync: server-side logout call failed, logging out locally anyway");
        }
        ReleaseForSignOut();
        IsPaused = false;
        _expectDisconnect = true;
        _vpn.Disconnect();
        await _credentialStore.ClearAsync().ConfigureAwait(true);
        OnLoggedOut();
    }

    /// <summary>
    /// States without a message show their enum name rather than nothing.
    /// </summary>
    private static string DescribeState(VPNState state) => state switch
    {
        VPNState.CONNECTING => "Connecting...",
        VPNState.AUTHENTICATING => "Authenticating...",
        VPNState.AUTHENTICATED => "Authenticated.",
        VPNState.ASSIGNING_IP => "Assigning IP address...",
        VPNState.GETTING_FASTEST_SERVER => "Finding the fastest server...",
        VPNState.VALIDATING => "Validating connection parameters...",
        VPNState.BUILDING_CONFIGURATION => "Building configuration...",
        VPNState.INSTALLING_ADAPTER => "Setting up the VPN adapter...",
        VPNState.GENERATING_CREDENTIALS => "Generating VPN credentials...",
        VPNState.STARTING_OPENVPN => "Starting OpenVPN...",
        VPNState.STARTING_STEALTH_CONTROLLER => "Starting stealth controller...",
        VPNState.OPENING_PORT => "Opening port...",
        VPNState.SETTING_CREDENTIALS => "Setting VPN credentials...",
        VPNState.VERIFYING => "Verifying...",
        VPNState.CONNECTED => "Connected.",
        VPNState.DISCONNECTING => "Disconnecting...",
        VPNState.DISCONNECTED => "Disconnected.",
        VPNState.CANCELLING => "Cancelling...",
        VPNState.RECONNECTING => "Reconnecting...",
        VPNState.WAITING_FOR_NETWORK => "Waiting for a usable network...",
        _ => state.ToString(),
    };

    /// <summary>
    /// The generated property setters call these hooks, which pass the change on to the computed
    /// properties that depend on that field.
    /// </summary>
    partial void OnIsConnectedChanged(bool value) => RaiseLocationChanged();

    partial void OnConnectedCountryNameChanged(string? value) => RaiseLocationChanged();

    partial void OnConnectedCityNameChanged(string? value) => RaiseLocationChanged();

    /// <summary>
    /// Only the map chip reads the connected address, so only it is notified.
    /// </summary>
    partial void OnConnectedIpAddressChanged(string? value) => OnPropertyChanged(nameof(MapChipIp));

    partial void OnConnectedElapsedTextChanged(string? value) => OnPropertyChanged(nameof(PowerStatusText));

    partial void OnCanConnectChanged(bool value) => OnPropertyChanged(nameof(IsPowerButtonEnabled));

    partial void OnIsConnectingChanged(bool value) => RaiseLocationChanged();

    partial void OnUseFastestServerChanged(bool value) => RaiseLocationChanged();

    partial void OnDedicatedIpChanged(DedicatedIpInfo? value)
    {
        OnPropertyChanged(nameof(HasDedicatedIp));
        RaiseLocationChanged();
    }

    partial void OnUseDedicatedIpChanged(bool value) => RaiseLocationChanged();

    /// <summary>
    /// A country with exactly one city selects it automatically; with several or none, the city is
    /// cleared.
    /// </summary>
    partial void OnSelectedCountryChanged(Country? value)
    {
        DiagnosticLog.Write("SelectedCountry changed to: " + (value?.Name ?? "null"), "OnSelectedCountryChanged");
        var cities = FilteredCities.ToList();
        SelectedCity = cities.Count == 1 ? cities[0] : null;
        RaiseLocationChanged();
    }

    partial void OnSelectedCityChanged(City? value) => RaiseLocationChanged();

    partial void OnPublicIpTextChanged(string? value) => OnPropertyChanged(nameof(IdleIpText));

    /// <summary>
    /// Pausing changes PowerStatusText, which RaiseLocationChanged includes.
    /// </summary>
    partial void OnIsPausedChanged(bool value) => RaiseLocationChanged();
}
