/*
 * Backs the login screen. The login command sends the email, password, machine name and the
 * platform "windows" to the API. On success it stores the returned tokens and the email, clears
 * the password, then calls the onLoggedIn callback. Screen changes (dashboard, forgot password,
 * website) all go through callbacks from the owner, so this class never switches views itself. The
 * constructor starts an unawaited prefill of the last used email.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Configuration;
using JalviFen.App.Services;
using JalviFen.Core.Contracts;
using JalviFen.Core.Http;

namespace JalviFen.App.ViewModels
{
    public sealed partial class LoginViewModel : ObservableObject
    {
        private readonly IBackendApiClient _api;
        private readonly ICredentialStore _credentialStore;
        private readonly IConfiguration _configuration;
        private readonly Action<string> _openWebsite;

        public LoginViewModel(IBackendApiClient api, ICredentialStore credentialStore, IConfiguration configuration, Action onLoggedIn, Action onForgotPassword, Action<string> openWebsite)
        {
            _api = api;
            _credentialStore = credentialStore;
            _configuration = configuration;
            _openWebsite = openWebsite;
            OnLoggedIn = onLoggedIn;
            OnForgotPassword = onForgotPassword;
            // Not awaited, so the prefill finishes after construction. If a saved email exists, it
            // replaces whatever Email holds at that moment, including text the user already typed.
            _ = PrefillLastUsedEmailAsync();
        }

        private Action OnLoggedIn { get; }
        private Action OnForgotPassword { get; }

        /// <summary>
        /// Falls back to the built-in address when the configuration has no Website:BaseUrl. The
        /// trailing slash is trimmed so that "base/" + "/signup" becomes "base/signup" rather than
        /// a double slash.
        /// </summary>
        private string WebsiteBaseUrl => (_configuration["Website:BaseUrl"] ?? "https://my.vpnaccount.example").TrimEnd('/');

        // Remember just the email, if it was saved earlier - the password is never stored.
        private async Task PrefillLastUsedEmailAsync()
        {
            var lastEmail = await _credentialStore.LoadLastUsedEmailAsync();
            if (!string.IsNullOrEmpty(lastEmail))
            {
                Email = lastEmail;
            }
        }

        /// <summary>
        /// [ObservableProperty] generates a public Email property with change notification from
        /// this field; the fields below work the same way.
        /// </summary>
        [ObservableProperty]
        private string _email = string.Empty;

        [ObservableProperty]
        private string _password = string.Empty;

        [ObservableProperty]
        private bool _isPasswordVisible;

        [ObservableProperty]
        private string? _errorMessage;

        [ObservableProperty]
        private bool _isBusy;

        [RelayCommand]
        private async Task LoginAsync()
        {
            // Clears the previous attempt's error so a stale message doesn't linger over a new
            // try.
            ErrorMessage = null;
            // Stays true for the whole call; the finally block resets it on success and on failure
            // alike.
            IsBusy = true;

            try
            {
                var deviceName = Environment.MachineName;
                var response = await _api.LoginAsync(Email, Password, deviceName, "windows");
                // Tokens are stored before OnLoggedIn, so the screen that follows can load them.
                // The email is saved only after a successful login.
                await _credentialStore.SaveAuthTokensAsync(response);
                await _credentialStore.SaveLastUsedEmailAsync(Email);
                // The password is cleared only on success; after a failed attempt it stays in the
                // box for correction.
                Password = string.Empty;
                OnLoggedIn();
            }
            catch (ApiException ex)
            {
                // Only ApiException is turned into a message, with a generic text when the server
                // sent none. Other exceptions leave the command, with IsBusy still reset by
                // finally.
                ErrorMessage = ex.Error.Message ?? "Login failed.";
            }
            finally
            {
                IsBusy = false;
            }
        }

        // Opens the website's signup page.
        [RelayCommand]
        private void CreateAccount()
        {
            try
            {
                _openWebsite(WebsiteBaseUrl + "/signup");
            }
            catch (Exception ex)
            {
                DiagnosticLog.Write(ex, "OpenWebsite failed for /signup");
                // Shows the full address so the user can open it by hand when the callback throws.
                ErrorMessage = "Couldn't open signup. Visit " + WebsiteBaseUrl + "/signup instead.";
            }
        }

        [RelayCommand]
        private void GoToForgotPassword()
        {
            OnForgotPassword();
        }
    }
}
