/*
 * Holds the one view model the main window displays in CurrentViewModel and swaps it between the
 * login, dashboard, forgot-password and website screens. Private Show methods are handed to each
 * child as callbacks. Each switch builds a fresh view model, so screen state is dropped, except
 * that the website view returns to the instance it replaced. Startup shows login first, then
 * switches to the dashboard if stored tokens load.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Configuration;
using JalviFen.App.Services;
using JalviFen.Core.Contracts;

namespace JalviFen.App.ViewModels
{
    public sealed partial class ShellViewModel : ObservableObject
    {
        private readonly IBackendApiClient _api;
        private readonly ICredentialStore _credentialStore;
        private readonly AtomVpnService _vpn;
        private readonly IConfiguration _configuration;
        private readonly ThemeManager _theme;

        public ShellViewModel(IBackendApiClient api, ICredentialStore credentialStore, AtomVpnService vpn, IConfiguration configuration, ThemeManager theme)
        {
            _api = api;
            _credentialStore = credentialStore;
            _vpn = vpn;
            _configuration = configuration;
            _theme = theme;

            // Login is shown immediately; the session restore below may replace it once tokens
            // load.
            CurrentViewModel = new LoginViewModel(_api, _credentialStore, _configuration, ShowDashboard, ShowForgotPassword, ShowWebsite);

            // Restore the session from the previous visit, if a login is still stored.
            _ = TryRestoreSessionAsync();
        }

        private async Task TryRestoreSessionAsync()
        {
            var tokens = await _credentialStore.LoadAuthTokensAsync();
            // Any stored tokens are enough to skip login; they are not checked against the backend
            // here.
            if (tokens is not null)
            {
                ShowDashboard();
            }
        }

        private void ShowDashboard()
        {
            // ShowLogin is passed in so the dashboard can send the user back to the login screen.
            CurrentViewModel = new AppShellViewModel(_api, _credentialStore, _vpn, _configuration, _theme, ShowLogin);
        }

        private void ShowLogin()
        {
            CurrentViewModel = new LoginViewModel(_api, _credentialStore, _configuration, ShowDashboard, ShowForgotPassword, ShowWebsite);
        }

        private void ShowForgotPassword()
        {
            CurrentViewModel = new ForgotPasswordViewModel(_api, ShowLogin);
        }

        private void ShowWebsite(string url)
        {
            // Keeps the same instance rather than a new one, so the screen the website was opened
            // from keeps its state on return.
            _previousViewModel = CurrentViewModel;
            CurrentViewModel = new WebsiteViewModel(EmbedUrl.WithEmbedParam(url), () => CurrentViewModel = _previousViewModel);
        }

        [ObservableProperty]
        private object _currentViewModel = default!;

        /// <summary>
        /// Only one level is kept; a second ShowWebsite call overwrites it.
        /// </summary>
        private object? _previousViewModel;
    }
}
