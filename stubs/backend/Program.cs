// Stand-in for the JalviFen backend and website, which can't be reached from here. A minimal API
// with its state in memory: accounts are made through signup, sign-in is a plain password check,
// and billing answers unpaid (every subscription is "none"; nothing turns one on). The website's
// pages that the App opens are plain server-rendered HTML on the same origin.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using JalviFen.Core.Models;
using JalviFen.Stubs.Backend;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

var app = WebApplication.CreateBuilder(args).Build();
var store = new Store();
var servers = ServerList.Load(Path.Combine(AppContext.BaseDirectory, "servers.json"));
var v1 = app.MapGroup("/v1");

v1.MapPost("/auth/signup", (SignupBody body) =>
{
    if (!body.AcceptTerms)
    {
        return Api.Error(400, "terms_not_accepted", "Please accept the terms to create an account.");
    }
    if (string.IsNullOrWhiteSpace(body.Email) || string.IsNullOrEmpty(body.Password))
    {
        return Api.Error(400, "invalid_request", "Email and password are required.");
    }
    var userId = store.CreateAccount(body.Email.Trim(), body.Password);
    return userId is null
        ? Api.Error(409, "email_taken", "That email already has an account.")
        : Results.Json(new { userId }, statusCode: 201);
});

v1.MapPost("/auth/login", (LoginBody body) =>
    store.Login(body.Email ?? string.Empty, body.Password ?? string.Empty, body.DeviceName) is { } tokens
        ? Results.Json(tokens)
        : Api.Error(401, "invalid_credentials", "Wrong email or password."));

v1.MapPost("/auth/refresh", (RefreshBody body) =>
    store.Refresh(body.RefreshToken ?? string.Empty) is { } tokens
        ? Results.Json(tokens)
        : Api.Error(401, "invalid_refresh_token", "Please log in again."));

v1.MapPost("/auth/password-reset/request", (ResetRequestBody body) =>
{
    // The answer is the same whether or not the account exists; the code goes to the console in
    // place of an email.
    if (store.StartPasswordReset(body.Email ?? string.Empty) is { } code)
    {
        Console.WriteLine($"Password reset code for {body.Email}: {code}");
    }
    return Results.NoContent();
});

v1.MapPost("/auth/password-reset/confirm", (ResetConfirmBody body) =>
    store.ConfirmPasswordReset(body.Token ?? string.Empty, body.NewPassword ?? string.Empty)
        ? Results.NoContent()
        : Api.Error(400, "invalid_reset_code", "The code is wrong or has been used."));

// The caller's address, as the dashboard's public-IP display and tunnel probe read it.
v1.MapGet("/ip", (HttpContext context) => Results.Text(context.Connection.RemoteIpAddress?.ToString() ?? string.Empty));

// Every route below needs a valid bearer token.
var signedIn = v1.MapGroup("/").AddEndpointFilter(async (context, next) =>
    store.SessionOf(context.HttpContext.Request.Headers.Authorization.ToString()) is null
        ? Api.Error(401, "unauthorized", "Please log in.")
        : await next(context));

Session Caller(HttpContext context) => store.SessionOf(context.Request.Headers.Authorization.ToString())!;

signedIn.MapPost("/auth/logout", (HttpContext context) =>
{
    store.EndSession(Caller(context));
    return Results.NoContent();
});

signedIn.MapGet("/me", (HttpContext context) =>
{
    var account = Caller(context).Account;
    return Results.Json(new UserProfile(account.UserId, account.Email, false, account.Subscription, account.PreferredLanguage));
});

signedIn.MapGet("/vpn/status", () => Results.Json(new VpnStatus(false, null)));

signedIn.MapPost("/vpn/credentials", (HttpContext context) =>
{
    var account = Caller(context).Account;
    return account.Subscription.GrantsVpnAccess
        ? Results.Json(new VpnCredentials(account.UserId, Api.NewToken(), null))
        : Api.Error(403, "subscription_required", "An active subscription is needed to use the VPN.");
});

signedIn.MapGet("/dedicated-ip", () => Results.Json(new { current = (DedicatedIpInfo?)null }));

signedIn.MapGet("/vpn/servers", (string? deviceType) => Results.Json(new { countries = servers.Countries }));

signedIn.MapPost("/vpn/servers/optimized", (OptimizedBody body) =>
{
    var country = servers.Find(body.CountrySlug);
    if (country is null)
    {
        return Api.Error(404, "country_not_found", "No servers in that country.");
    }
    var city = body.CityId is { } cityId ? country.Cities.FirstOrDefault(candidate => candidate.Id == cityId) : country.Cities.FirstOrDefault();
    var protocol = (body.Protocols ?? Array.Empty<string>()).FirstOrDefault(asked => country.Protocols.Contains(asked, StringComparer.OrdinalIgnoreCase));
    if (city is null || protocol is null)
    {
        return Api.Error(404, "server_not_found", "No server there offers the asked protocols.");
    }
    var port = servers.PortOf(protocol);
    return Results.Json(new ServerSelection(city.Host, port, protocol, country.Iso,
        $"remote {city.Host} {port}\nproto {protocol.ToLowerInvariant()}\n"));
});

signedIn.MapPost("/subscriptions/checkout", () => Api.PaymentsUnavailable());

signedIn.MapPost("/subscriptions/portal", () => Api.PaymentsUnavailable());

signedIn.MapMethods("/devices/current", new[] { "PATCH" }, (HttpContext context, DeviceBody body) =>
{
    Caller(context).DeviceConnected = body.IsConnected;
    return Results.NoContent();
});

signedIn.MapPost("/auth/webview-handoff", (HttpContext context) =>
    Results.Json(new { handoffToken = store.IssueHandoff(Caller(context).Account) }));

// The website's part that the App reads: its release manifest.
app.MapGet("/downloads/releases.json", () =>
    Results.File(Path.Combine(AppContext.BaseDirectory, "releases.json"), "application/json"));

// The website's pages that the App opens in its WebView2. Each arrives with the embed=app&lang=..
// query that the App adds; the pages ignore it.
app.MapGet("/signup", () => Site.Page("Create account", """
    <form id="signup">
      <p><label>Email <input name="email" type="email"></label></p>
      <p><label>Password <input name="password" type="password"></label></p>
      <p><label><input name="acceptTerms" type="checkbox"> I accept the terms</label></p>
      <p><button>Create account</button></p>
    </form>
    <p id="answer"></p>
    <script>
      document.getElementById("signup").onsubmit = async event => {
        event.preventDefault();
        const form = event.target;
        const response = await fetch("/v1/auth/signup", {
          method: "POST",
          headers: { "Content-Type": "application/json" },
          body: JSON.stringify({ email: form.email.value, password: form.password.value, acceptTerms: form.acceptTerms.checked })
        });
        document.getElementById("answer").textContent = response.ok
          ? "Your account was made. Go back and log in."
          : (await response.json()).message;
      };
    </script>
    """));

// A handoff token is redeemed once. Whatever the token, the website's earlier sign-in ends, so a
// failed handoff never leaves another account signed in.
app.MapGet("/session-handoff", (HttpContext context, string? token, string? redirect) =>
{
    var account = store.RedeemHandoff(token ?? string.Empty);
    store.EndWebsiteSession(context.Request.Cookies[Site.SessionCookie]);
    if (account is not null)
    {
        context.Response.Cookies.Append(Site.SessionCookie, store.StartWebsiteSession(account),
            new CookieOptions { HttpOnly = true, SameSite = SameSiteMode.Lax });
    }
    // Escaped, so the key stays a path on this site.
    return Results.Redirect("/" + Uri.EscapeDataString(redirect ?? string.Empty));
});

app.MapGet("/my-vpn", (HttpContext context) =>
{
    var account = store.WebsiteAccount(context.Request.Cookies[Site.SessionCookie]);
    if (account is null)
    {
        return Site.Page("My VPN", "<p>You are signed out of the website.</p>");
    }
    return Site.Page("My VPN", $$"""
        <p>Email: {{WebUtility.HtmlEncode(account.Email)}}</p>
        <p>Subscription: {{account.Subscription.Status}}</p>
        <form method="post" action="/my-vpn/language">
          <label>Language <input name="language" value="{{WebUtility.HtmlEncode(account.PreferredLanguage ?? string.Empty)}}" placeholder="en"></label>
          <button>Save</button>
        </form>
        <p><button id="logout">Log out</button></p>
        <script>
          document.getElementById("logout").onclick = async () => {
            await fetch("/logout", { method: "POST" });
            if (window.chrome && window.chrome.webview) {
              window.chrome.webview.postMessage("logout");
            }
            location.reload();
          };
        </script>
        """);
});

app.MapPost("/my-vpn/language", async (HttpContext context) =>
{
    var form = await context.Request.ReadFormAsync();
    store.SetLanguage(context.Request.Cookies[Site.SessionCookie], form["language"].ToString().Trim());
    return Results.Redirect("/my-vpn");
});

app.MapPost("/logout", (HttpContext context) =>
{
    store.EndWebsiteSession(context.Request.Cookies[Site.SessionCookie]);
    context.Response.Cookies.Delete(Site.SessionCookie);
    return Results.NoContent();
});

app.MapGet("/plans", () => Site.Page("Plans",
    "<p>Payments are not available on this stand-in, so no plan can be bought here.</p>"));
app.MapGet("/add-ons", () => Site.Page("Add-ons", "<p>This is the backend stand-in's add-ons page.</p>"));
app.MapGet("/speedtest", () => Site.Page("Speed test", "<p>This is the backend stand-in's speed test page.</p>"));
app.MapGet("/", () => Site.Page("Help", "<p>This is the backend stand-in's help page.</p>"));

app.Run();

namespace JalviFen.Stubs.Backend
{
    internal sealed record SignupBody(string? Email, string? Password, bool AcceptTerms);
    internal sealed record LoginBody(string? Email, string? Password, string? DeviceName, string? Platform);
    internal sealed record RefreshBody(string? RefreshToken);
    internal sealed record ResetRequestBody(string? Email);
    internal sealed record ResetConfirmBody(string? Token, string? NewPassword);
    internal sealed record OptimizedBody(string? CountrySlug, int? CityId, IReadOnlyList<string>? Protocols, string? DeviceType);
    internal sealed record DeviceBody(bool IsConnected);

    internal static class Api
    {
        public static IResult Error(int status, string code, string message) =>
            Results.Json(new ApiError(code, message), statusCode: status);

        // No payment can be made here.
        public static IResult PaymentsUnavailable() =>
            Error(503, "payments_unavailable", "Payments are not available on this server.");

        public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    }

    internal static class Site
    {
        public const string SessionCookie = "site_session";

        public static IResult Page(string title, string body) => Results.Content(
            $"<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>{title}</title></head>\n<body><h1>{title}</h1>\n{body}</body></html>\n",
            "text/html; charset=utf-8");
    }

    internal sealed class Account
    {
        public Account(string email, string password)
        {
            Email = email;
            Password = password;
        }

        public string UserId { get; } = Guid.NewGuid().ToString();
        public string Email { get; }
        public string Password { get; set; }
        public string? PreferredLanguage { get; set; }
        // Billing answers unpaid: no subscription, and nothing here changes that.
        public Subscription Subscription { get; } = new("none", SubscriptionStatus.None, null);
    }

    internal sealed class Session
    {
        public Session(Account account, string? deviceName)
        {
            Account = account;
            DeviceName = deviceName;
        }

        public Account Account { get; }
        public string? DeviceName { get; }
        public AuthTokens Tokens { get; set; } = new(Api.NewToken(), Api.NewToken(), null);
        public bool DeviceConnected { get; set; }
    }

    /// <summary>Accounts, sessions, reset codes, handoff tokens and website sign-ins, kept in memory
    /// behind one lock.</summary>
    internal sealed class Store
    {
        private readonly object _gate = new();
        private readonly Dictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<Session> _sessions = new();
        private readonly Dictionary<string, Account> _resetCodes = new();
        // A handoff token is removed when it is redeemed, so a used one is unknown from then on.
        private readonly Dictionary<string, Account> _handoffTokens = new();
        private readonly Dictionary<string, Account> _websiteSessions = new();

        /// <summary>The new user's id, or null when the email is taken.</summary>
        public string? CreateAccount(string email, string password)
        {
            lock (_gate)
            {
                if (_accounts.ContainsKey(email))
                {
                    return null;
                }
                var account = new Account(email, password);
                _accounts[email] = account;
                return account.UserId;
            }
        }

        public AuthTokens? Login(string email, string password, string? deviceName)
        {
            lock (_gate)
            {
                if (!_accounts.TryGetValue(email.Trim(), out var account) || account.Password != password)
                {
                    return null;
                }
                var session = new Session(account, deviceName);
                _sessions.Add(session);
                return session.Tokens;
            }
        }

        /// <summary>Rotates the pair: the old access and refresh tokens stop working.</summary>
        public AuthTokens? Refresh(string refreshToken)
        {
            lock (_gate)
            {
                var session = _sessions.FirstOrDefault(candidate => candidate.Tokens.RefreshToken == refreshToken);
                if (session is null)
                {
                    return null;
                }
                session.Tokens = new AuthTokens(Api.NewToken(), Api.NewToken(), null);
                return session.Tokens;
            }
        }

        public Session? SessionOf(string authorization)
        {
            const string scheme = "Bearer ";
            if (!authorization.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            var token = authorization.Substring(scheme.Length).Trim();
            lock (_gate)
            {
                return _sessions.FirstOrDefault(session => session.Tokens.AccessToken == token);
            }
        }

        public void EndSession(Session session)
        {
            lock (_gate)
            {
                _sessions.Remove(session);
            }
        }

        /// <summary>A fresh one-time code, or null when no account has that email.</summary>
        public string? StartPasswordReset(string email)
        {
            lock (_gate)
            {
                if (!_accounts.TryGetValue(email.Trim(), out var account))
                {
                    return null;
                }
                var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
                _resetCodes[code] = account;
                return code;
            }
        }

        public bool ConfirmPasswordReset(string code, string newPassword)
        {
            lock (_gate)
            {
                if (string.IsNullOrEmpty(newPassword) || !_resetCodes.Remove(code.Trim(), out var account))
                {
                    return false;
                }
                account.Password = newPassword;
                return true;
            }
        }

        public string IssueHandoff(Account account)
        {
            lock (_gate)
            {
                var token = Api.NewToken();
                _handoffTokens[token] = account;
                return token;
            }
        }

        public Account? RedeemHandoff(string token)
        {
            lock (_gate)
            {
                return _handoffTokens.Remove(token, out var account) ? account : null;
            }
        }

        /// <summary>The id the website's sign-in cookie names.</summary>
        public string StartWebsiteSession(Account account)
        {
            lock (_gate)
            {
                var id = Api.NewToken();
                _websiteSessions[id] = account;
                return id;
            }
        }

        public Account? WebsiteAccount(string? sessionId)
        {
            lock (_gate)
            {
                return sessionId is not null && _websiteSessions.TryGetValue(sessionId, out var account) ? account : null;
            }
        }

        public void EndWebsiteSession(string? sessionId)
        {
            lock (_gate)
            {
                if (sessionId is not null)
                {
                    _websiteSessions.Remove(sessionId);
                }
            }
        }

        /// <summary>Sets the preferred language of the website's signed-in account; an empty value
        /// clears it.</summary>
        public void SetLanguage(string? sessionId, string language)
        {
            lock (_gate)
            {
                if (WebsiteAccount(sessionId) is { } account)
                {
                    account.PreferredLanguage = language.Length == 0 ? null : language;
                }
            }
        }
    }

    internal sealed record CityEntry(int Id, string Name, string Host);

    internal sealed record CountryEntry(string Iso, string Slug, IReadOnlyList<string> Protocols, IReadOnlyList<CityEntry> Cities);

    /// <summary>stubs/servers.json, the list the Atom SDK stand-in reads too.</summary>
    internal sealed class ServerList
    {
        private readonly List<CountryEntry> _entries = new();
        private readonly Dictionary<string, int> _ports = new(StringComparer.OrdinalIgnoreCase);

        public List<Country> Countries { get; } = new();

        public CountryEntry? Find(string? slug) =>
            _entries.FirstOrDefault(entry => string.Equals(entry.Slug, slug, StringComparison.OrdinalIgnoreCase));

        public int PortOf(string protocol) => _ports[protocol];

        public static ServerList Load(string path)
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            var list = new ServerList();
            foreach (var protocol in document.RootElement.GetProperty("protocols").EnumerateArray())
            {
                list._ports[protocol.GetProperty("name").GetString()!] = protocol.GetProperty("port").GetInt32();
            }
            foreach (var country in document.RootElement.GetProperty("countries").EnumerateArray())
            {
                var protocols = country.GetProperty("protocols").EnumerateArray().Select(name => name.GetString()!).ToList();
                var cities = country.GetProperty("cities").EnumerateArray()
                    .Select(city => new CityEntry(city.GetProperty("id").GetInt32(), city.GetProperty("name").GetString()!,
                        city.GetProperty("host").GetString()!))
                    .ToList();
                var iso = country.GetProperty("iso").GetString()!;
                list._entries.Add(new CountryEntry(iso, country.GetProperty("slug").GetString()!, protocols, cities));
                list.Countries.Add(new Country(iso, country.GetProperty("name").GetString()!,
                    country.GetProperty("freemium").GetBoolean(), cities.Select(city => city.Name).ToList(), protocols));
            }
            return list;
        }
    }
}
