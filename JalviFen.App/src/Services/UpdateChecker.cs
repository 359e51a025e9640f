using System;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;

namespace JalviFen.App.Services;

/// <summary>
/// What the website says is the newest Windows build.
/// </summary>
public sealed class AvailableUpdate
{
    /// <param name="url">Site relative (<c>/downloads/...</c>) or an absolute https address. Never
    /// anything else — see <see cref="UpdateChecker"/> for why it is checked before we keep it.</param>
    public AvailableUpdate(Version version, string url)
    {
        Version = version;
        Url = url;
    }

    public Version Version { get; }
    public string Url { get; }
}

/// <summary>
/// Works out whether the running Windows client is out of date.
///
/// <para>Reads the <b>website's</b> manifest, <c>/downloads/releases.json</c>, and compares its
/// <c>windows.version</c> with <see cref="Current"/>.</para>
/// </summary>
public sealed class UpdateChecker
{
    // Ten seconds on a screen that is asking the person to sign in: one that never returns reads as
    // a hung app, which is worse than an answer that says nothing.
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(10) };
    private const string ManifestPath = "/downloads/releases.json";

    /// <summary>
    /// Trimming here means the manifest path's leading slash never doubles up.
    /// </summary>
    public UpdateChecker(string websiteBaseUrl) => _origin = websiteBaseUrl.TrimEnd('/');

    /// <summary>The website's origin, without a trailing slash.</summary>
    private readonly string _origin;

    /// <summary>
    /// The newer build on offer, or null for every other answer — <b>including a failure to get one</b>.
    /// </summary>
    public async Task<AvailableUpdate?> CheckAsync()
    {
        try
        {
            // Ask any cache in front of the site for a fresh copy: the caller asks because someone
            // is waiting on the answer.
            using var request = new HttpRequestMessage(HttpMethod.Get, _origin + ManifestPath);
            request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };

            using var response = await Client.SendAsync(request).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }
            return Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false), _origin, Current);
        }
        catch (Exception e)
        {
            DiagnosticLog.Write(e, "UpdateChecker: no answer from the website");
            return null;
        }
    }

    internal static AvailableUpdate? Parse(string json, string origin, Version current)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            // Any missing or wrongly typed field yields null rather than an exception.
            if (!document.RootElement.TryGetProperty("windows", out var windows) || windows.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            if (!windows.TryGetProperty("version", out var versionElement)
                || versionElement.ValueKind != JsonValueKind.String
                || !Version.TryParse(versionElement.GetString(), out var version))
            {
                return null;
            }
            if (!windows.TryGetProperty("url", out var urlElement) || urlElement.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            // Nothing is carried out of the file until the link has one of the two accepted shapes.
            var url = SafeUrl(urlElement.GetString(), origin);
            if (url is null)
            {
                return null;
            }

            // Both sides are compared without their revision part, so a fourth version digit cannot
            // make an equal build look newer.
            var available = Normalize(version);
            return available > Normalize(current) ? new AvailableUpdate(available, url) : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The link to offer, made safe to hold, or null if it should not be offered at all.
    /// Site-relative addresses only resolve what we host; absolute ones must be https and carry no
    /// whitespace.
    /// </summary>
    private static string? SafeUrl(string? value, string origin)
    {
        // Any whitespace anywhere rejects the link, not only at its ends.
        if (string.IsNullOrWhiteSpace(value) || value.Any(char.IsWhiteSpace))
        {
            return null;
        }
        // A leading "//" is a scheme-relative address that would point at another host, so only a
        // single leading slash counts as site relative.
        if (value.StartsWith("/", StringComparison.Ordinal) && !value.StartsWith("//", StringComparison.Ordinal))
        {
            return origin.TrimEnd('/') + value;
        }
        // Any scheme other than https, and plain http, is refused; the prefix test ignores case.
        if (!value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        return value;
    }

    /// <summary>
    /// A comparable version of major, minor and build; an unspecified build (-1) counts as 0 and
    /// the revision is dropped.
    /// </summary>
    private static Version Normalize(Version version) =>
        new(version.Major, Math.Max(version.Minor, 0), Math.Max(version.Build, 0));

    /// <summary>
    /// The running client's version, normalised the same way as the manifest's.
    /// </summary>
    public static Version Current { get; } = Normalize(
        Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0));
}
