/*
 * Declares immutable records that System.Text.Json fills from API responses. Each property's JSON
 * key is set by its JsonPropertyName attribute, so renaming a C# property does not change the JSON
 * it reads or writes.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace JalviFen.Core.Models;

/// <summary>
/// Username/password presented to OpenVPN by the desktop app.
/// </summary>
public sealed record VpnCredentials(
    [property: JsonPropertyName("vpn_username")] string VpnUsername,
    [property: JsonPropertyName("vpn_password")] string VpnPassword,
    [property: JsonPropertyName("expiry_date")] DateTime? ExpiryDate);

/// <summary>
/// ExpiresAt is a DateTimeOffset, while VpnCredentials.ExpiryDate is a DateTime; a null value in
/// the JSON leaves either one null.
/// </summary>
public sealed record VpnStatus(
    [property: JsonPropertyName("enabled")] bool Enabled,
    [property: JsonPropertyName("expires_at")] DateTimeOffset? ExpiresAt);

/// <summary>
/// The keys country_code and country_name map to IsoCode and Name, so the C# names here differ from
/// the JSON names.
/// </summary>
public sealed record Country(
    [property: JsonPropertyName("country_code")] string IsoCode,
    [property: JsonPropertyName("country_name")] string Name,
    [property: JsonPropertyName("is_freemium")] bool IsFreemium,
    [property: JsonPropertyName("cities")] IReadOnlyList<string> Cities,
    [property: JsonPropertyName("protocols")] IReadOnlyList<string> Protocols);

/// <summary>
/// PortNumber is read from port_number as an int.
/// </summary>
public sealed record ServerSelection(
    [property: JsonPropertyName("host")] string Host,
    [property: JsonPropertyName("port_number")] int PortNumber,
    [property: JsonPropertyName("protocol")] string Protocol,
    [property: JsonPropertyName("destination_country")] string DestinationCountry,
    [property: JsonPropertyName("configuration")] string Configuration);
