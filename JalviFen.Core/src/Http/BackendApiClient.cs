/*
 * Implements the backend contract as JSON requests over an injected HttpClient, with relative
 * paths such as "auth/login" resolved against its base address. Each public method sends through
 * PostAsync, PatchAsync or the client directly. It then hands the response to ReadAsync for a
 * typed body, or to EnsureSuccessAsync when no body is needed. A non-success status becomes an
 * ApiException carrying a parsed ApiError and a trimmed body snippet. Payloads are anonymous
 * objects serialized with web defaults, so their property names go out in camelCase.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using JalviFen.Core.Contracts;
using JalviFen.Core.Models;

namespace JalviFen.Core.Http;

public sealed class BackendApiClient : IBackendApiClient
{
    /// <summary>
    /// Web defaults give camelCase names on write and case-insensitive matching on read; every
    /// request and response in this class uses them.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;

    public BackendApiClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    // The sign-up endpoint returns only the user id, never tokens.
    public async Task<string> SignupAsync(string email, string password, bool acceptTerms,
        CancellationToken ct = default)
    {
        // Reads the body as a raw JsonElement and takes "userId"; if that property is missing,
        // GetProperty throws KeyNotFoundException rather than ApiException.
        using var response = await PostAsync("auth/signup",
                new { email, password, acceptTerms }, ct)
            .ConfigureAwait(false);
        var doc = await ReadAsync<JsonElement>(response, ct).ConfigureAwait(false);
        return doc.GetProperty("userId").GetString()!;
    }

    public async Task<AuthTokens> LoginAsync(string email, string password,
        string? deviceName = null, string? platform = null, CancellationToken ct = default)
    {
        // A null deviceName or platform is still sent, as a JSON null, because web defaults do not
        // skip null properties.
        using var response = await PostAsync("auth/login",
                new { email, password, deviceName, platform }, ct)
            .ConfigureAwait(false);
        return await ReadAsync<AuthTokens>(response, ct).ConfigureAwait(false);
    }

    public async Task RequestPasswordResetAsync(string email, CancellationToken ct = default)
    {
        using var response = await PostAsync("auth/password-reset/request", new { email }, ct)
            .ConfigureAwait(false);
        await EnsureSuccessAsync(response, ct).ConfigureAwait(false);
    }

    public async Task ConfirmPasswordResetAsync(string token, string newPassword, CancellationToken ct = default)
    {
        using var response = await PostAsync("auth/password-reset/confirm",
                new { token, newPassword }, ct)
            .ConfigureAwait(false);
        await EnsureSuccessAsync(response, ct).ConfigureAwait(false);
    }

    public async Task<AuthTokens> RefreshAsync(string refreshToken, CancellationToken ct = default)
    {
        using var response = await PostAsync("auth/refresh", new { refreshToken }, ct)
            .ConfigureAwait(false);
        return await ReadAsync<AuthTokens>(response, ct).ConfigureAwait(false);
    }

    public async Task LogoutAsync(CancellationToken ct = default)
    {
        // Posts with no body and no token of its own, unlike RefreshAsync, which carries the
        // refresh token in its JSON body.
        using var response = await _httpClient.PostAsync("auth/logout", content: null, ct)
            .ConfigureAwait(false);
        await EnsureSuccessAsync(response, ct).ConfigureAwait(false);
    }

    public async Task<UserProfile> GetProfileAsync(CancellationToken ct = default)
    {
        using var response = await _httpClient.GetAsync("me", ct).ConfigureAwait(false);
        return await ReadAsync<UserProfile>(response, ct).ConfigureAwait(false);
    }

    public async Task<VpnCredentials> GetVpnCredentialsAsync(CancellationToken ct = default)
    {
        // A null payload makes PostAsync send no content at all, not an empty JSON object.
        using var response = await PostAsync("vpn/credentials", payload: null, ct).ConfigureAwait(false);
        return await ReadAsync<VpnCredentials>(response, ct).ConfigureAwait(false);
    }

    public async Task<VpnStatus> GetVpnStatusAsync(CancellationToken ct = default)
    {
        using var response = await _httpClient.GetAsync("vpn/status", ct).ConfigureAwait(false);
        return await ReadAsync<VpnStatus>(response, ct).ConfigureAwait(false);
    }

    public async Task<DedicatedIpInfo?> GetDedicatedIpAsync(CancellationToken ct = default)
    {
        using var response = await _httpClient.GetAsync("dedicated-ip", ct).ConfigureAwait(false);
        var doc = await ReadAsync<JsonElement>(response, ct).ConfigureAwait(false);
        // Returns null when "current" is absent and also when it is JSON null or any non-object;
        // only an object is deserialized.
        if (!doc.TryGetProperty("current", out var current) || current.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        return JsonSerializer.Deserialize<DedicatedIpInfo>(current, JsonOptions);
    }

    public async Task<IReadOnlyList<Country>> GetServersAsync(string deviceType = "windows",
        CancellationToken ct = default)
    {
        // The escaping keeps characters such as spaces or "&" from breaking the query string;
        // "windows" passes through unchanged.
        using var response = await _httpClient.GetAsync($"vpn/servers?deviceType={Uri.EscapeDataString(deviceType)}", ct)
            .ConfigureAwait(false);
        // The response is an object wrapping a countries array, and only that list is returned.
        var body = await ReadAsync<ServersResponse>(response, ct).ConfigureAwait(false);
        return body.Countries;
    }

    public async Task<ServerSelection> GetOptimizedServerAsync(string countrySlug, int? cityId,
        IReadOnlyList<string> protocols, string deviceType = "windows", CancellationToken ct = default)
    {
        // A null cityId is sent as a JSON null, and protocols is written as an array in the given
        // order.
        using var response = await PostAsync("vpn/servers/optimized",
                new { countrySlug, cityId, protocols, deviceType }, ct)
            .ConfigureAwait(false);
        return await ReadAsync<ServerSelection>(response, ct).ConfigureAwait(false);
    }

    public async Task<CheckoutSession> CreateCheckoutSessionAsync(string planId, Uri successUrl, Uri cancelUrl,
        CancellationToken ct = default)
    {
        using var response = await PostAsync("subscriptions/checkout",
                new { planId, successUrl, cancelUrl }, ct)
            .ConfigureAwait(false);
        return await ReadAsync<CheckoutSession>(response, ct).ConfigureAwait(false);
    }

    public async Task<PortalSession> CreatePortalSessionAsync(CancellationToken ct = default)
    {
        using var response = await PostAsync("subscriptions/portal", payload: null, ct).ConfigureAwait(false);
        return await ReadAsync<PortalSession>(response, ct).ConfigureAwait(false);
    }

    public async Task ReportVpnConnectionStateAsync(bool isConnected, CancellationToken ct = default)
    {
        // Only the status is checked; any response body is ignored.
        using var response = await PatchAsync("devices/current", new { isConnected }, ct)
            .ConfigureAwait(false);
        await EnsureSuccessAsync(response, ct).ConfigureAwait(false);
    }

    public async Task<string> RequestWebviewHandoffAsync(CancellationToken ct = default)
    {
        // As in SignupAsync, a missing "handoffToken" throws KeyNotFoundException.
        using var response = await PostAsync("auth/webview-handoff", payload: null, ct).ConfigureAwait(false);
        var doc = await ReadAsync<JsonElement>(response, ct).ConfigureAwait(false);
        return doc.GetProperty("handoffToken").GetString()!;
    }

    /// <summary>
    /// The content is disposed whether the send succeeds or throws. The response is returned
    /// undisposed, so each caller owns it and wraps it in using.
    /// </summary>
    private async Task<HttpResponseMessage> PostAsync(string path, object? payload, CancellationToken ct)
    {
        var content = payload is null ? null : JsonContent.Create(payload, options: JsonOptions);
        try
        {
            return await _httpClient.PostAsync(path, content, ct).ConfigureAwait(false);
        }
        finally
        {
            content?.Dispose();
        }
    }

    // PATCH is not an HttpMethod static member, so build the request explicitly.
    private async Task<HttpResponseMessage> PatchAsync(string path, object? payload, CancellationToken ct)
    {
        // Disposing the request after the await also disposes its content; the response outlives
        // it and belongs to the caller.
        using var request = new HttpRequestMessage(new HttpMethod("PATCH"), path);
        if (payload is not null)
        {
            request.Content = JsonContent.Create(payload, options: JsonOptions);
        }
        return await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Checks the status before reading, so an error body is never deserialized as T. A body that
    /// deserializes to null, such as a literal null, throws ApiException with code empty_response.
    /// Malformed JSON surfaces as the serializer's own exception instead.
    /// </summary>
    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken ct)
    {
        await EnsureSuccessAsync(response, ct).ConfigureAwait(false);
        var value = await response.Content.ReadFromJsonAsync<T>(JsonOptions, ct).ConfigureAwait(false);
        return value ?? throw new ApiException(response.StatusCode,
            new ApiError("empty_response", "Backend returned an empty response body."));
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // A non-JSON body (e.g. a gateway HTML 502 page) degrades gracefully instead
        // of throwing a parse exception out of an error path.
        var raw = await ReadBodyAsync(response, ct).ConfigureAwait(false);
        // The exception carries the status code, a code and message parsed from the body when
        // possible, and the trimmed start of the raw body.
        throw new ApiException(response.StatusCode, ParseError(response, raw)) { BodySnippet = Snippet(raw) };
    }

    /// <summary>
    /// A failure while reading the error body yields an empty string, so the HTTP status still
    /// reaches the caller as an ApiException.
    /// </summary>
    private static async Task<string> ReadBodyAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    private static string Snippet(string raw)
    {
        // An empty or whitespace-only body becomes "(empty)". Otherwise the trimmed text is cut to
        // at most 400 characters: a 1,000-character page keeps its first 400, while a 50-character
        // body stays whole.
        return string.IsNullOrWhiteSpace(raw) ? "(empty)" : raw.Trim().Substring(0, Math.Min(400, raw.Trim().Length));
    }

    private static ApiError ParseError(HttpResponseMessage response, string raw)
    {
        try
        {
            var doc = JsonSerializer.Deserialize<JsonElement>(raw, JsonOptions);
            var code = doc.TryGetProperty("code", out var c) ? c.GetString() : null;
            var message = doc.TryGetProperty("message", out var m) ? m.GetString() : null;
            // Either field may be absent or null. A missing code stays null, and a missing message
            // becomes generic text with the numeric status, for example "Request failed with
            // status 503."
            return new ApiError(code, message ?? $"Request failed with status {(int)response.StatusCode}.");
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            // A valid JSON body whose root is not an object, or whose code is not a string, throws
            // InvalidOperationException; it takes the same fallback as a body that is not JSON.
            return new ApiError(null, $"Request failed with status {(int)response.StatusCode}.");
        }
    }

    /// <summary>
    /// Matches the servers response shape; case-insensitive reading lets a "countries" field fill
    /// Countries.
    /// </summary>
    private sealed record ServersResponse(IReadOnlyList<Country> Countries);
}
