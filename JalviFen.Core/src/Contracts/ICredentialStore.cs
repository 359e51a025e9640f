/*
 * Declares storage for auth tokens, VPN credentials and the last-used email, plus ClearAsync.
 * Loads may return null; BearerTokenHandler reads tokens on each request and omits the
 * Authorization header when null.
 */
using System.Threading;
using System.Threading.Tasks;
using JalviFen.Core.Models;

namespace JalviFen.Core.Contracts;

public interface ICredentialStore
{
    Task SaveAuthTokensAsync(AuthTokens tokens, CancellationToken ct = default);

    Task<AuthTokens?> LoadAuthTokensAsync(CancellationToken ct = default);

    Task SaveVpnCredentialsAsync(VpnCredentials credentials, CancellationToken ct = default);

    Task<VpnCredentials?> LoadVpnCredentialsAsync(CancellationToken ct = default);

    Task ClearAsync(CancellationToken ct = default);

    Task SaveLastUsedEmailAsync(string email, CancellationToken ct = default);

    Task<string?> LoadLastUsedEmailAsync(CancellationToken ct = default);
}
