// Stand-in for the Atom VPN SDK's models: only the members the App reads.
namespace Atom.Core.Models;

/// <summary>A transport the engine can dial with; ToString gives its name.</summary>
public sealed class Protocol
{
    public Protocol(string name) => Name = name;

    public string Name { get; }

    public override string ToString() => Name;
}

public sealed class Country
{
    public string Name { get; init; } = string.Empty;
    public string ISOCode { get; init; } = string.Empty;
    public string CountrySlug { get; init; } = string.Empty;
    /// <summary>Null when the server list gives the country no rank.</summary>
    public int? Rank { get; init; }
    /// <summary>Milliseconds; 0 when not measured (the stand-in measures nothing).</summary>
    public long Latency { get; init; }
    public double Latitude { get; init; }
    public double Longitude { get; init; }
    public Protocol? RecommendedProtocol { get; init; }
}

public sealed class City
{
    public string Name { get; init; } = string.Empty;
    public string CountrySlug { get; init; } = string.Empty;
    public long Latency { get; init; }
    public double Latitude { get; init; }
    public double Longitude { get; init; }
    public Protocol? RecommendedProtocol { get; init; }
}

/// <summary>Where the engine is connected, as far as it knows.</summary>
public sealed class Location
{
    public Country? Country { get; init; }
    public City? City { get; init; }
    public string? Ip { get; init; }
}
