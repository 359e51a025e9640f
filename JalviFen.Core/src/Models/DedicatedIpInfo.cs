using System.Collections.Generic;

namespace JalviFen.Core.Models;

/// <summary>The user's dedicated server entry point on a given network.</summary>
public sealed record DedicatedIpInfo(string Country, string Ip, string Host, IReadOnlyList<string> Protocols);
