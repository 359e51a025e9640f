/*
 * Replaces the network in tests. TestNetwork is the innermost HttpMessageHandler: it records the
 * latest request and its body, then answers with a fixed status and body. Client puts
 * BearerTokenHandler in front of it, so the recorded request is the one after that handler has
 * seen it. MemoryCredentialStore is the store the handler is given, and tests can seed or inspect
 * its tokens directly.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using JalviFen.Core.Contracts;
using JalviFen.Core.Http;
using JalviFen.Core.Models;

namespace JalviFen.Core.Tests;

/// <summary>Stands for the network: records each request and answers with a fixed status and body.</summary>
public sealed class TestNetwork : HttpMessageHandler
{
    private readonly HttpStatusCode _status;
    private readonly string _body;
    private readonly string _mediaType;

    public TestNetwork(HttpStatusCode status, string body, string mediaType = "application/json")
    {
        _status = status;
        _body = body;
        _mediaType = mediaType;
    }

    /// <summary>
    /// Each call overwrites these, so they hold only the most recent request.
    /// </summary>
    public HttpRequestMessage? Request { get; private set; }
    public string? RequestBody { get; private set; }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Request = request;
        // The body is read here as text so tests can check it after the call returns. It is null
        // for requests with no content, such as GET.
        RequestBody = request.Content is null ? null : await request.Content.ReadAsStringAsync(ct);
        // A new response is built for every call, so repeated requests each get their own content.
        // Error statuses are returned as they are and never thrown here.
        return new HttpResponseMessage(_status) { Content = new StringContent(_body, Encoding.UTF8, _mediaType) };
    }

    /// <summary>The client as the App wires it: BearerTokenHandler in front, a BaseAddress ending in '/'.</summary>
    public BackendApiClient Client(ICredentialStore store) =>
        new(new HttpClient(new BearerTokenHandler(store) { InnerHandler = this })
        {
            BaseAddress = new Uri("http://backend.test/v1/"),
        });
}

/// <summary>An in-memory credential store holding tokens and the last used email.</summary>
public sealed class MemoryCredentialStore : ICredentialStore
{
    /// <summary>
    /// The setter is public so a test can start from a signed-in state without going through a
    /// login.
    /// </summary>
    public AuthTokens? Tokens { get; set; }
    public string? LastEmail { get; private set; }

    public Task SaveAuthTokensAsync(AuthTokens tokens, CancellationToken ct = default)
    {
        Tokens = tokens;
        return Task.CompletedTask;
    }

    public Task<AuthTokens?> LoadAuthTokensAsync(CancellationToken ct = default) => Task.FromResult(Tokens);

    /// <summary>
    /// VPN credentials are discarded, so loading them below always gives null.
    /// </summary>
    public Task SaveVpnCredentialsAsync(VpnCredentials credentials, CancellationToken ct = default) => Task.CompletedTask;

    public Task<VpnCredentials?> LoadVpnCredentialsAsync(CancellationToken ct = default) =>
        Task.FromResult<VpnCredentials?>(null);

    public Task ClearAsync(CancellationToken ct = default)
    {
        // Only the tokens are cleared; the last used email stays.
        Tokens = null;
        return Task.CompletedTask;
    }

    public Task SaveLastUsedEmailAsync(string email, CancellationToken ct = default)
    {
        LastEmail = email;
        return Task.CompletedTask;
    }

    public Task<string?> LoadLastUsedEmailAsync(CancellationToken ct = default) => Task.FromResult(LastEmail);
}
