/*
 * Drives the login and password-reset view models against a canned network response and an
 * in-memory credential store. The tests check what reaches the store, which callbacks fire and
 * what the screen shows. Each test awaits the commands directly, so every assertion sees the state
 * after the request has finished.
 */
using System.Net;
using System.Threading.Tasks;
using JalviFen.App.ViewModels;
using JalviFen.Core.Models;
using JalviFen.Core.Tests;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace JalviFen.App.Tests;

public sealed class AccountScreensTests
{
    private static readonly IConfiguration Configuration = new ConfigurationBuilder().Build();

    /// <summary>
    /// The configuration is empty, onLoggedIn is the hook under test, and the other two callbacks
    /// are no-ops.
    /// </summary>
    private static LoginViewModel Login(TestNetwork network, MemoryCredentialStore store, System.Action onLoggedIn) =>
        new(network.Client(store), store, Configuration, onLoggedIn, () => { }, _ => { });

    [Fact]
    public async Task Login_StoresTokensAndEmail_TellsTheShell_AndPrefillsTheEmailNextTime()
    {
        // A 200 response with a token body, served to every request this network sees.
        var network = new TestNetwork(HttpStatusCode.OK, """{"accessToken":"a","refreshToken":"r","expiresIn":60}""");
        var store = new MemoryCredentialStore();
        var loggedIn = false;
        var login = Login(network, store, () => loggedIn = true);
        login.Email = "ann@example.test";
        login.Password = "secret";

        await login.LoginCommand.ExecuteAsync(null);

        Assert.True(loggedIn);
        Assert.Equal(new AuthTokens("a", "r", 60), store.Tokens);
        Assert.Equal("ann@example.test", store.LastEmail);
        // The typed password is cleared once the login succeeds.
        Assert.Equal(string.Empty, login.Password);
        // A second view model built on the same store starts with the saved email, with no command
        // run.
        Assert.Equal("ann@example.test", Login(network, store, () => { }).Email);
    }

    [Fact]
    public async Task Login_ApiError_ShowsItsMessageAndStoresNothing()
    {
        // A 401 with the API's error envelope; the view model should show the envelope's message.
        var network = new TestNetwork(HttpStatusCode.Unauthorized,
            """{"code":"invalid_credentials","message":"Wrong email or password."}""");
        var store = new MemoryCredentialStore();
        var loggedIn = false;
        var login = Login(network, store, () => loggedIn = true);

        await login.LoginCommand.ExecuteAsync(null);

        Assert.False(loggedIn);
        Assert.Null(store.Tokens);
        Assert.Equal("Wrong email or password.", login.ErrorMessage);
        // The busy flag must be reset after a failure, or the screen would stay locked.
        Assert.False(login.IsBusy);
    }

    [Fact]
    public async Task ForgotPassword_RequestsCode_RefusesMismatchLocally_ThenConfirms()
    {
        // A 204 with an empty body answers both the code request and the confirmation.
        var network = new TestNetwork(HttpStatusCode.NoContent, string.Empty);
        var reset = new ForgotPasswordViewModel(network.Client(new MemoryCredentialStore()), () => { })
        {
            Email = "ann@example.test",
        };

        await reset.RequestCodeCommand.ExecuteAsync(null);
        Assert.Equal("Code", reset.Step);
        // Step "Code" moves the screen to code entry; the path shows which endpoint was called.
        Assert.EndsWith("/auth/password-reset/request", network.Request!.RequestUri!.AbsolutePath);

        reset.Code = " 123456 ";
        reset.NewPassword = "new-secret";
        reset.ConfirmNewPassword = "typo";
        var before = network.Request;
        await reset.ConfirmCommand.ExecuteAsync(null);
        Assert.Equal("Passwords do not match.", reset.ErrorMessage);
        // The same request object as before shows the mismatch was caught locally and nothing was
        // sent.
        Assert.Same(before, network.Request);

        reset.ConfirmNewPassword = "new-secret";
        await reset.ConfirmCommand.ExecuteAsync(null);
        Assert.Equal("Done", reset.Step);
        // The code was typed with spaces around it; the body carries it trimmed, as "123456".
        Assert.Contains("\"token\":\"123456\"", network.RequestBody);
    }
}
