using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using JalviFen.Core.Contracts;
using JalviFen.Core.Models;

namespace JalviFen.App.Services;

/// <summary>
/// Keeps tokens, VPN credentials and the last used email in files beside the preferences, each
/// protected with DPAPI for the current Windows user.
/// </summary>
public sealed class DpapiCredentialStore : ICredentialStore
{
    private static readonly string TokensPath = Path.Combine(AppPreferences.Folder, "tokens.dat");
    private static readonly string VpnCredentialsPath = Path.Combine(AppPreferences.Folder, "vpn.dat");
    private static readonly string LastEmailPath = Path.Combine(AppPreferences.Folder, "email.dat");

    public Task SaveAuthTokensAsync(AuthTokens tokens, CancellationToken ct = default) => SaveAsync(TokensPath, tokens, ct);

    public Task<AuthTokens?> LoadAuthTokensAsync(CancellationToken ct = default) => LoadAsync<AuthTokens>(TokensPath, ct);

    public Task SaveVpnCredentialsAsync(VpnCredentials credentials, CancellationToken ct = default) =>
        SaveAsync(VpnCredentialsPath, credentials, ct);

    public Task<VpnCredentials?> LoadVpnCredentialsAsync(CancellationToken ct = default) =>
        LoadAsync<VpnCredentials>(VpnCredentialsPath, ct);

    /// <summary>Signs out: the last used email stays, so the login screen can prefill it.</summary>
    public Task ClearAsync(CancellationToken ct = default)
    {
        File.Delete(TokensPath);
        File.Delete(VpnCredentialsPath);
        return Task.CompletedTask;
    }

    public Task SaveLastUsedEmailAsync(string email, CancellationToken ct = default) => SaveAsync(LastEmailPath, email, ct);

    public Task<string?> LoadLastUsedEmailAsync(CancellationToken ct = default) => LoadAsync<string>(LastEmailPath, ct);

    private static async Task SaveAsync<T>(string path, T value, CancellationToken ct)
    {
        Directory.CreateDirectory(AppPreferences.Folder);
        var protectedBytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(value), null,
            DataProtectionScope.CurrentUser);
        await File.WriteAllBytesAsync(path, protectedBytes, ct).ConfigureAwait(false);
    }

    // A missing file means nothing was stored; one that can't be read back is treated the same.
    private static async Task<T?> LoadAsync<T>(string path, CancellationToken ct) where T : class
    {
        if (!File.Exists(path))
        {
            return null;
        }
        try
        {
            var protectedBytes = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
            return JsonSerializer.Deserialize<T>(
                ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or IOException)
        {
            DiagnosticLog.Write(ex, "DpapiCredentialStore: couldn't read " + Path.GetFileName(path));
            return null;
        }
    }
}
