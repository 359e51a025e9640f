namespace JalviFen.Core.Models;

/// <summary>The token pair returned by login / signup / refresh.</summary>
/// <param name="AccessToken">JWT for the `Authorization: Bearer` header.</param>
/// <param name="RefreshToken">Opaque string for obtaining a new access token.</param>
/// <param name="ExpiresIn">Access-token lifetime in seconds, if the backend returned one.</param>
public sealed record AuthTokens(string AccessToken, string RefreshToken, int? ExpiresIn);
