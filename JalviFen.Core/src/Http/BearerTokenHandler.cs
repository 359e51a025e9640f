using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using JalviFen.Core.Contracts;

namespace JalviFen.Core.Http;

// Reads the access token at attempt time, not at chain-build time: after a refresh
// rotates the access token, a retried request carries the new one.
public sealed class BearerTokenHandler : DelegatingHandler
{
    private readonly ICredentialStore _credentialStore;

    public BearerTokenHandler(ICredentialStore credentialStore)
    {
        _credentialStore = credentialStore;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
        CancellationToken ct)
    {
        // The store is queried on every send, including retries, so a rotated token is picked up
        // without rebuilding the handler chain.
        var tokens = await _credentialStore.LoadAuthTokensAsync(ct).ConfigureAwait(false);
        // With no stored tokens the request goes out without an Authorization header, as login and
        // signup need.
        if (tokens is not null)
        {
            // Overwrites any Authorization header the caller set on the request.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokens.AccessToken);
        }
        return await base.SendAsync(request, ct).ConfigureAwait(false);
    }
}
