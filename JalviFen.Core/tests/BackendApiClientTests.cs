/*
 * Exercises the backend client over a canned network that records the last request and its body.
 * The tests check URLs, methods, the Authorization header and JSON fields on the way out. On the
 * way back they check tokens, unwrapped envelopes and nulls, and how each kind of error body
 * becomes an ApiException carrying the status code.
 */
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using JalviFen.Core.Http;
using JalviFen.Core.Models;
using Xunit;

namespace JalviFen.Core.Tests;

public sealed class BackendApiClientTests
{
    [Fact]
    public async Task Login_SendsCredentialsWithoutBearerAndReadsTokens()
    {
        var network = new TestNetwork(HttpStatusCode.OK,
            """{"accessToken":"access-1","refreshToken":"refresh-1","expiresIn":900}""");

        var tokens = await network.Client(new MemoryCredentialStore())
            .LoginAsync("ann@example.test", "secret", "PC-1", "windows");

        Assert.Equal(new AuthTokens("access-1", "refresh-1", 900), tokens);
        // Login goes out as a POST to the versioned auth path.
        Assert.Equal("POST", network.Request!.Method.Method);
        Assert.Equal("http://backend.test/v1/auth/login", network.Request.RequestUri!.ToString());
        // Login runs before any token exists, so it must not carry a bearer header.
        Assert.Null(network.Request.Headers.Authorization);
        using var body = JsonDocument.Parse(network.RequestBody!);
        Assert.Equal("ann@example.test", body.RootElement.GetProperty("email").GetString());
        Assert.Equal("secret", body.RootElement.GetProperty("password").GetString());
        Assert.Equal("PC-1", body.RootElement.GetProperty("deviceName").GetString());
        Assert.Equal("windows", body.RootElement.GetProperty("platform").GetString());
    }

    [Fact]
    public async Task AuthenticatedCall_CarriesTheStoredAccessToken()
    {
        var network = new TestNetwork(HttpStatusCode.OK, """{"handoffToken":"one-time"}""");
        // Only the stored access token is sent; the refresh token and the null expiry play no part
        // in this call.
        var store = new MemoryCredentialStore { Tokens = new AuthTokens("access-2", "refresh-2", null) };

        var token = await network.Client(store).RequestWebviewHandoffAsync();

        Assert.Equal("one-time", token);
        // The header's scheme and parameter are checked apart, so a wrong scheme can't pass with
        // the right token.
        Assert.Equal("Bearer", network.Request!.Headers.Authorization!.Scheme);
        Assert.Equal("access-2", network.Request.Headers.Authorization.Parameter);
    }

    [Fact]
    public async Task ErrorEnvelope_BecomesApiExceptionWithCodeAndMessage()
    {
        var network = new TestNetwork(HttpStatusCode.Conflict,
            """{"code":"email_taken","message":"That email already has an account."}""");

        var ex = await Assert.ThrowsAsync<ApiException>(() =>
            network.Client(new MemoryCredentialStore()).SignupAsync("ann@example.test", "secret", true));

        Assert.Equal(HttpStatusCode.Conflict, ex.StatusCode);
        // The code and message come from the envelope, and the exception's own Message repeats the
        // envelope's message.
        Assert.Equal("email_taken", ex.Error!.Code);
        Assert.Equal("That email already has an account.", ex.Error.Message);
        Assert.Equal("That email already has an account.", ex.Message);
    }

    [Fact]
    public async Task NonJsonErrorBody_GivesFallbackMessageAndSnippet()
    {
        var network = new TestNetwork(HttpStatusCode.BadGateway,
            "<html><body>502 Bad Gateway</body></html>", "text/html");

        var ex = await Assert.ThrowsAsync<ApiException>(() =>
            network.Client(new MemoryCredentialStore()).GetProfileAsync());

        // With a non-JSON body there is no code; the message is built from the status number (502
        // here), and the raw body is kept as the snippet.
        Assert.Null(ex.Error!.Code);
        Assert.Equal("Request failed with status 502.", ex.Error.Message);
        Assert.Equal("<html><body>502 Bad Gateway</body></html>", ex.BodySnippet);
    }

    [Theory]
    [InlineData("""{"code":42,"message":"numeric code"}""")]
    [InlineData("""["not","an","object"]""")]
    public async Task JsonErrorBodyOfAnotherShape_StillBecomesApiException(string body)
    {
        var network = new TestNetwork(HttpStatusCode.BadRequest, body);

        var ex = await Assert.ThrowsAsync<ApiException>(() =>
            network.Client(new MemoryCredentialStore()).RequestPasswordResetAsync("ann@example.test"));

        Assert.Equal(HttpStatusCode.BadRequest, ex.StatusCode);
        Assert.Equal("Request failed with status 400.", ex.Error!.Message);
    }

    [Fact]
    public async Task DedicatedIp_WithoutCurrent_IsNull()
    {
        var network = new TestNetwork(HttpStatusCode.OK, """{"current":null}""");

        // A null current entry makes the call return null.
        Assert.Null(await network.Client(new MemoryCredentialStore()).GetDedicatedIpAsync());
    }

    [Fact]
    public async Task Servers_AreUnwrappedFromTheirEnvelope()
    {
        // The countries sit inside a wrapper object and use snake_case names; the client maps them
        // to IsoCode and Cities.
        var network = new TestNetwork(HttpStatusCode.OK,
            """{"countries":[{"country_code":"DE","country_name":"Germany","is_freemium":false,"cities":["Berlin","Frankfurt"],"protocols":["UDP","TCP"]}]}""");

        var countries = await network.Client(new MemoryCredentialStore()).GetServersAsync("windows");

        var germany = Assert.Single(countries);
        Assert.Equal("DE", germany.IsoCode);
        Assert.Equal(new[] { "Berlin", "Frankfurt" }, germany.Cities);
        // The device type travels as a query parameter on the versioned servers path.
        Assert.Equal("http://backend.test/v1/vpn/servers?deviceType=windows", network.Request!.RequestUri!.ToString());
    }
}
