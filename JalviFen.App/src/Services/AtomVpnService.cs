using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Atom.Core.Models;
using Atom.SDK;
using Atom.SDK.Core.Enumerations;

namespace JalviFen.App.Services;

/// <summary>
/// The app's one door to the VPN engine. The engine reports from its own threads; every event is
/// handed on to the thread that created this service, so view models can bind to what they set.
/// </summary>
public sealed class AtomVpnService
{
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private readonly VpnEngine _engine = new();
    private bool _starting;

    public AtomVpnService()
    {
        _engine.Started += (_, success) =>
        {
            IsInitialized = success;
            Raise(() => Initialized?.Invoke(this, success));
        };
        _engine.StateChanged += (_, state) => Raise(() => StateChanged?.Invoke(this, state));
        _engine.Connected += (_, _) => Raise(() => Connected?.Invoke(this, EventArgs.Empty));
        _engine.LocationChanged += (_, location) => Raise(() => ConnectedLocationChanged?.Invoke(this, location));
        _engine.Disconnected += (_, reason) => Raise(() => Disconnected?.Invoke(this, reason));
        _engine.DialFailed += (_, message) => Raise(() => DialError?.Invoke(this, message));
    }

    public event EventHandler<VPNState>? StateChanged;
    public event EventHandler? Connected;
    public event EventHandler<string>? Disconnected;
    public event EventHandler<Location>? ConnectedLocationChanged;
    public event EventHandler<string>? DialError;
    /// <summary>For an engine whose binaries are missing; the stand-in engine has none to miss.</summary>
    public event EventHandler<string>? DependenciesMissing;
    public event EventHandler<bool>? Initialized;

    public bool IsInitialized { get; private set; }

    internal VpnEngine Engine => _engine;

    /// <summary>Runs on every account load; the engine is started only the first time.</summary>
    public void Initialize(string secretKey, string serviceName, string installedDirectoryFolderName, string vpnInterfaceName)
    {
        if (_starting)
        {
            return;
        }
        _starting = true;
        _engine.Start(new EngineSettings(secretKey, serviceName, installedDirectoryFolderName, vpnInterfaceName));
    }

    public void SetCredentials(string username, string password) => _engine.SetCredentials(username, password);

    public VPNStatus GetStatus() => _engine.Status;

    /// <summary>DateTime.MinValue when the engine can't say.</summary>
    public DateTime GetConnectedTime() => _engine.ConnectedTime;

    /// <summary>Null while not connected: the engine holds a location only then.</summary>
    public Location? TryGetConnectedLocation() => _engine.CurrentLocation;

    public Location? GetCurrentLocation() => _engine.CurrentLocation;

    public IReadOnlyList<Country> GetCountries() => _engine.GetCountries();

    public IReadOnlyList<City> GetCities() => _engine.GetCities();

    public IReadOnlyList<Country> GetOptimizedCountries() => _engine.GetOptimizedCountries();

    public Country GetBestAvailableCountry() =>
        GetOptimizedCountries().FirstOrDefault() ?? throw new InvalidOperationException("The engine offers no country.");

    public IReadOnlyList<Protocol> GetProtocols() => _engine.GetProtocols();

    public void Connect(Country country, Protocol protocol) => _engine.Connect(country, protocol, CurrentOptions());

    public void Connect(City city, Protocol protocol) => _engine.Connect(city, protocol, CurrentOptions());

    /// <summary>Dials with the offered protocols the engine knows, in the offered order, and returns their names.</summary>
    public string ConnectDedicated(string host, string ip, IReadOnlyList<string> protocols)
    {
        var known = _engine.GetProtocols();
        var dialed = protocols
            .Select(name => known.FirstOrDefault(protocol => string.Equals(protocol.Name, name, StringComparison.OrdinalIgnoreCase)))
            .OfType<Protocol>()
            .ToList();
        _engine.ConnectDedicated(host, ip, dialed, CurrentOptions());
        return string.Join(", ", dialed);
    }

    public void Disconnect() => _engine.Disconnect();

    public void Cancel() => _engine.Cancel();

    // Settings says both apply the next time you connect: they are read at each dial.
    private static ConnectionOptions CurrentOptions() => new(
        KillSwitchPreference.Enabled,
        AppPreferences.GetBool(AppPreferences.AllowLocalNetwork, false));

    private void Raise(Action raise)
    {
        if (_context is null)
        {
            raise();
        }
        else
        {
            _context.Post(_ => raise(), null);
        }
    }
}
