// Stand-in for the Atom VPN SDK's engine. The real engine drives a network adapter through a
// Windows service; this one opens no tunnel. It reads its servers from servers.json beside it,
// walks each dial through its states on a worker thread and then reports the place as connected.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Atom.Core.Models;
using Atom.SDK.Core.Enumerations;

namespace Atom.SDK;

public sealed record EngineSettings(string SecretKey, string ServiceName, string InstalledDirectoryFolderName,
    string VpnInterfaceName);

/// <summary>What one connection applies; fixed when its dial starts.</summary>
public sealed record ConnectionOptions(bool KillSwitch, bool AllowLocalNetwork);

public sealed class VpnEngine
{
    private static readonly VPNState[] DialSteps =
    {
        VPNState.CONNECTING, VPNState.VALIDATING, VPNState.BUILDING_CONFIGURATION, VPNState.SETTING_CREDENTIALS,
        VPNState.AUTHENTICATING, VPNState.AUTHENTICATED, VPNState.ASSIGNING_IP, VPNState.VERIFYING,
    };

    private static readonly TimeSpan StepDelay = TimeSpan.FromMilliseconds(100);

    private readonly object _gate = new();
    private readonly Lazy<ServerList> _servers = new(ServerList.Load);
    // Every dial, disconnect and cancel takes a new number, so a dial that was overtaken stops.
    private int _dialId;
    private bool _active;
    private Location? _connectedTo;
    private DateTime _connectedAt = DateTime.MinValue;
    private string? _username;

    public event EventHandler<bool>? Started;
    public event EventHandler<VPNState>? StateChanged;
    public event EventHandler? Connected;
    /// <summary>Raised after Connected when the engine knows the place it reached.</summary>
    public event EventHandler<Location>? LocationChanged;
    public event EventHandler<string>? Disconnected;
    public event EventHandler<string>? DialFailed;

    public EngineSettings? Settings { get; private set; }

    /// <summary>The options of the latest dial.</summary>
    public ConnectionOptions? Options { get; private set; }

    /// <summary>Reports started once the server list has been read.</summary>
    public void Start(EngineSettings settings)
    {
        Settings = settings;
        Task.Run(() =>
        {
            bool ok;
            try
            {
                ok = _servers.Value.Countries.Count > 0;
            }
            catch (Exception)
            {
                ok = false;
            }
            Started?.Invoke(this, ok);
        });
    }

    public void SetCredentials(string username, string password) => _username = username;

    public IReadOnlyList<Country> GetCountries() => _servers.Value.Countries;

    public IReadOnlyList<City> GetCities() => _servers.Value.Cities;

    public IReadOnlyList<Protocol> GetProtocols() => _servers.Value.Protocols;

    /// <summary>The ranked countries, best first; the stand-in measures no latency.</summary>
    public IReadOnlyList<Country> GetOptimizedCountries() =>
        _servers.Value.Countries.Where(country => country.Rank is not null).OrderBy(country => country.Rank).ToList();

    public VPNStatus Status
    {
        get
        {
            lock (_gate)
            {
                return _connectedTo is null ? VPNStatus.DISCONNECTED : VPNStatus.CONNECTED;
            }
        }
    }

    /// <summary>DateTime.MinValue while not connected.</summary>
    public DateTime ConnectedTime
    {
        get
        {
            lock (_gate)
            {
                return _connectedAt;
            }
        }
    }

    /// <summary>The connected place; null while not connected, since the stand-in can't locate the user.</summary>
    public Location? CurrentLocation
    {
        get
        {
            lock (_gate)
            {
                return _connectedTo;
            }
        }
    }

    public void Connect(Country country, Protocol protocol, ConnectionOptions options) =>
        Dial(new Location { Country = country }, _servers.Value.ProtocolsOf(country.CountrySlug), protocol, options);

    public void Connect(City city, Protocol protocol, ConnectionOptions options) =>
        Dial(new Location
            {
                Country = _servers.Value.Countries.FirstOrDefault(country => country.CountrySlug == city.CountrySlug),
                City = city,
            },
            _servers.Value.ProtocolsOf(city.CountrySlug), protocol, options);

    /// <summary>Dials the host with the first of the protocols; a dedicated host is a place the engine can't name.</summary>
    public void ConnectDedicated(string host, string ip, IReadOnlyList<Protocol> protocols, ConnectionOptions options)
    {
        if (protocols.Count == 0)
        {
            throw new ArgumentException("No protocol to dial " + host + " with.", nameof(protocols));
        }
        Dial(new Location { Ip = ip }, protocols.Select(protocol => protocol.Name).ToList(), protocols[0], options);
    }

    public void Disconnect() => Stop(VPNState.DISCONNECTING, "Disconnected on request.");

    public void Cancel() => Stop(VPNState.CANCELLING, "The dial was cancelled.");

    private void Dial(Location target, IReadOnlyList<string> offered, Protocol protocol, ConnectionOptions options)
    {
        int id;
        lock (_gate)
        {
            id = ++_dialId;
            _active = true;
            _connectedTo = null;
            _connectedAt = DateTime.MinValue;
            Options = options;
        }

        Task.Run(async () =>
        {
            if (_username is null || !offered.Contains(protocol.Name))
            {
                Fail(id, _username is null
                    ? "No VPN credentials were set."
                    : (target.Country?.Name ?? "The server") + " is not offered over " + protocol + ".");
                return;
            }
            foreach (var step in DialSteps)
            {
                if (!IsCurrent(id))
                {
                    return;
                }
                StateChanged?.Invoke(this, step);
                await Task.Delay(StepDelay).ConfigureAwait(false);
            }
            lock (_gate)
            {
                if (id != _dialId)
                {
                    return;
                }
                _connectedTo = target;
                _connectedAt = DateTime.Now;
            }
            StateChanged?.Invoke(this, VPNState.CONNECTED);
            Connected?.Invoke(this, EventArgs.Empty);
            if (target.Country is not null)
            {
                LocationChanged?.Invoke(this, target);
            }
        });
    }

    private bool IsCurrent(int id)
    {
        lock (_gate)
        {
            return id == _dialId;
        }
    }

    private void Fail(int id, string message)
    {
        lock (_gate)
        {
            if (id != _dialId)
            {
                return;
            }
            _active = false;
        }
        DialFailed?.Invoke(this, message);
    }

    // Nothing is reported when nothing was up or dialing.
    private void Stop(VPNState step, string reason)
    {
        lock (_gate)
        {
            if (!_active)
            {
                return;
            }
            _dialId++;
            _active = false;
            _connectedTo = null;
            _connectedAt = DateTime.MinValue;
        }
        Task.Run(() =>
        {
            StateChanged?.Invoke(this, step);
            StateChanged?.Invoke(this, VPNState.DISCONNECTED);
            Disconnected?.Invoke(this, reason);
        });
    }

    /// <summary>servers.json, read once into the engine's own models.</summary>
    private sealed class ServerList
    {
        private Dictionary<string, IReadOnlyList<string>> _protocolsBySlug = new();

        public IReadOnlyList<Country> Countries { get; private set; } = Array.Empty<Country>();
        public IReadOnlyList<City> Cities { get; private set; } = Array.Empty<City>();
        public IReadOnlyList<Protocol> Protocols { get; private set; } = Array.Empty<Protocol>();

        public IReadOnlyList<string> ProtocolsOf(string slug) =>
            _protocolsBySlug.TryGetValue(slug, out var names) ? names : Array.Empty<string>();

        public static ServerList Load()
        {
            using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "servers.json")));
            var root = document.RootElement;
            var list = new ServerList
            {
                Protocols = root.GetProperty("protocols").EnumerateArray()
                    .Select(protocol => new Protocol(protocol.GetProperty("name").GetString()!)).ToList(),
            };
            var countries = new List<Country>();
            var cities = new List<City>();
            foreach (var entry in root.GetProperty("countries").EnumerateArray())
            {
                var slug = entry.GetProperty("slug").GetString()!;
                var names = entry.GetProperty("protocols").EnumerateArray().Select(name => name.GetString()!).ToList();
                list._protocolsBySlug[slug] = names;
                var recommended = list.Protocols.FirstOrDefault(protocol => protocol.Name == names.FirstOrDefault());
                countries.Add(new Country
                {
                    Name = entry.GetProperty("name").GetString()!,
                    ISOCode = entry.GetProperty("iso").GetString()!,
                    CountrySlug = slug,
                    Rank = entry.GetProperty("rank").ValueKind == JsonValueKind.Number ? entry.GetProperty("rank").GetInt32() : null,
                    Latitude = entry.GetProperty("latitude").GetDouble(),
                    Longitude = entry.GetProperty("longitude").GetDouble(),
                    RecommendedProtocol = recommended,
                });
                cities.AddRange(entry.GetProperty("cities").EnumerateArray().Select(city => new City
                {
                    Name = city.GetProperty("name").GetString()!,
                    CountrySlug = slug,
                    Latitude = city.GetProperty("latitude").GetDouble(),
                    Longitude = city.GetProperty("longitude").GetDouble(),
                    RecommendedProtocol = recommended,
                }));
            }
            list.Countries = countries;
            list.Cities = cities;
            return list;
        }
    }
}
