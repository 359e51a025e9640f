/*
 * Declares the backend calls the app makes: sign-up, login, password reset and token refresh,
 * profile and VPN data, server lookup, subscription checkout and portal sessions, and reporting
 * the device's connection state. BackendApiClient implements it over HttpClient, and every method
 * takes an optional cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JalviFen.Core.Models;

namespace JalviFen.Core.Contracts;

public interface IBackendApiClient
{
    /// <summary>
    /// Yields only a user id; AuthTokens come from LoginAsync or RefreshAsync.
    /// </summary>
    Task<string> SignupAsync(string email, string password, bool acceptTerms,
        CancellationToken ct = default);

    Task<AuthTokens> LoginAsync(string email, string password, string? deviceName = null,
        string? platform = null, CancellationToken ct = default);

    Task RequestPasswordResetAsync(string email, CancellationToken ct = default);

    Task ConfirmPasswordResetAsync(string token, string newPassword, CancellationToken ct = default);

    Task<AuthTokens> RefreshAsync(string refreshToken, CancellationToken ct = default);

    Task LogoutAsync(CancellationToken ct = default);

    Task<UserProfile> GetProfileAsync(CancellationToken ct = default);

    Task<VpnCredentials> GetVpnCredentialsAsync(CancellationToken ct = default);

    Task<VpnStatus> GetVpnStatusAsync(CancellationToken ct = default);

    Task<DedicatedIpInfo?> GetDedicatedIpAsync(CancellationToken ct = default);

    /// <summary>
    /// deviceType defaults to "windows" here and in GetOptimizedServerAsync; the implementation
    /// sends it as a query parameter here and in the JSON body there.
    /// </summary>
    Task<IReadOnlyList<Country>> GetServersAsync(string deviceType = "windows",
        CancellationToken ct = default);

    Task<ServerSelection> GetOptimizedServerAsync(string countrySlug, int? cityId,
        IReadOnlyList<string> protocols, string deviceType = "windows",
        CancellationToken ct = default);

    Task<CheckoutSession> CreateCheckoutSessionAsync(string planId, Uri successUrl, Uri cancelUrl,
        CancellationToken ct = default);

    Task<PortalSession> CreatePortalSessionAsync(CancellationToken ct = default);

    Task ReportVpnConnectionStateAsync(bool isConnected, CancellationToken ct = default);

    Task<string> RequestWebviewHandoffAsync(CancellationToken ct = default);
}
